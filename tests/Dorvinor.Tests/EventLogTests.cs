using System;
using Dorvinor.Provisioning.EventLog;
using Xunit;

namespace Dorvinor.Tests
{
    /// <summary>001: the SQL Server event log, on the stand-in started by the fixture.</summary>
    [Collection("Stack")]
    public class EventLogTests
    {
        public EventLogTests()
        {
            Stack.Settings(@"EventLog\DBType", "SQL", @"EventLog\Server", "127.0.0.1," + Stack.SqlPort,
                @"EventLog\ConnectionString", "Data Source=%SERVER%;Initial Catalog=%CATALOG%;User ID=sa;Password=SqlPass1");
        }

        static LogItem Item(DateTime time, EventType type, string user)
        {
            var info = new LogItemInfo { User = user, Application = "Payroll", ProvisioningAgent = "HR Feed", CommandGuid = Guid.NewGuid().ToString() };
            return new LogItem { TimeStamp = time, EventType = type, Info = info };
        }

        [Fact]
        public void EventsAreAddedAndFoundByDateRangeAndType()
        {
            IEventLogger log = EventLogger.Create();
            Assert.IsType<MsSqlEventLogger>(log);
            log.InitializeDB();
            log.InitializeDB();
            var day = new DateTime(2031, 5, 4, 10, 0, 0);
            log.AddEvent(Item(day, EventType.AddLogon, "ann"));
            log.AddEvent(Item(day.AddMinutes(1), EventType.DeleteUser, "bob"));
            log.AddEvent(Item(day.AddDays(2), EventType.AddLogon, "cid"));

            var criteria = new SearchEventCriteriaCollection();
            criteria.Add(new SearchEventByDateRange(day.AddHours(-1), day.AddHours(1)));
            LogItemCollection found = log.Search(criteria);
            Assert.Equal(new[] { "ann", "bob" }, Users(found));

            var types = new SearchEventByType();
            types.Add(EventType.DeleteUser);
            criteria.Add(types);
            found = log.Search(criteria);
            Assert.Equal(new[] { "bob" }, Users(found));
            Assert.Equal(EventType.DeleteUser, found[0].EventType);
            Assert.Equal("Payroll", found[0].Info.Application);
        }

        static string[] Users(LogItemCollection items)
        {
            var users = new System.Collections.Generic.List<string>();
            foreach (LogItem item in items) users.Add(item.Info.User);
            users.Sort();
            return users.ToArray();
        }
    }
}
