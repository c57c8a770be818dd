/*
 * Exercises the SQL event logger directly and through the web service, against the database that
 * the shared Stack fixture starts. xUnit builds a new instance for each test, so the constructor
 * writes the SQL settings into this process's registry before every test, and EventLogger.Create
 * then returns the SQL logger. The first test adds three items built by Item. It searches them by
 * date range, then by date range and type together, and compares the sorted user names that Users
 * returns. The second test sends the settings over SOAP, runs four operations on one user, and
 * reads their log entries back through ExtSearch filters.
 */
using System;
using Dorvinor.Provisioning.EventLog;
using System.Linq;
using System.Xml;
using Xunit;

namespace Dorvinor.Tests
{
    /// <summary>001: the SQL Server event log, on the stand-in started by the fixture.</summary>
    [Collection("Stack")]
    public class EventLogTests
    {
        public EventLogTests()
        {
            // The connection string keeps its %SERVER% and %CATALOG% tokens exactly as written;
            // only the server path is given a value here.
            Stack.Settings(@"EventLog\DBType", "SQL", @"EventLog\Server", "127.0.0.1," + Stack.SqlPort,
                @"EventLog\ConnectionString", "Data Source=%SERVER%;Initial Catalog=%CATALOG%;User ID=sa;Password=SqlPass1");
        }

        static LogItem Item(DateTime time, EventType type, string user)
        {
            // Each item gets a new GUID, while application and agent are fixed, so only time, type
            // and user tell the test items apart.
            var info = new LogItemInfo { User = user, Application = "Payroll", ProvisioningAgent = "HR Feed", CommandGuid = Guid.NewGuid().ToString() };
            return new LogItem { TimeStamp = time, EventType = type, Info = info };
        }

        [Fact]
        public void EventsAreAddedAndFoundByDateRangeAndType()
        {
            IEventLogger log = EventLogger.Create();
            Assert.IsType<MsSqlEventLogger>(log);
            log.InitializeDB();
            // A second InitializeDB on a database that already exists must not throw.
            log.InitializeDB();
            var day = new DateTime(2031, 5, 4, 10, 0, 0);
            log.AddEvent(Item(day, EventType.AddLogon, "ann"));
            log.AddEvent(Item(day.AddMinutes(1), EventType.DeleteUser, "bob"));
            // Two days later, this item lies outside the one-hour window searched below and must
            // not be found.
            log.AddEvent(Item(day.AddDays(2), EventType.AddLogon, "cid"));

            var criteria = new SearchEventCriteriaCollection();
            // The window runs from one hour before to one hour after the first item, so it covers
            // the items at +0 and +1 minute.
            criteria.Add(new SearchEventByDateRange(day.AddHours(-1), day.AddHours(1)));
            LogItemCollection found = log.Search(criteria);
            Assert.Equal(new[] { "ann", "bob" }, Users(found));

            var types = new SearchEventByType();
            types.Add(EventType.DeleteUser);
            // The type criterion is added to the same collection, so an item must match both the
            // date range and the type, which leaves only bob's item.
            criteria.Add(types);
            found = log.Search(criteria);
            Assert.Equal(new[] { "bob" }, Users(found));
            Assert.Equal(EventType.DeleteUser, found[0].EventType);
            Assert.Equal("Payroll", found[0].Info.Application);
        }

        [Fact]
        public void ServiceLogsEachOperationAndFindsThemByDateAndType()
        {
            // Initialize is sent as 1 together with the SQL settings, and the reply must carry the
            // success result code.
            string reply = Stack.Call("SetSettings", ServiceTests.Settings(@"EventLog\DBType", "SQL", @"EventLog\Server", "127.0.0.1," + Stack.SqlPort, @"EventLog\Initialize", "1"));
            Assert.Equal("urn:oasis:names:tc:SPML:1:0#success", ServiceTests.Result(reply));
            // All four requests share one timestamp, so they all fall inside the one-day range
            // filter below.
            const string time = "2031-02-03 10:00:00.000Z";
            string guid = ServiceTests.Add("jdoe", time);
            Stack.Call("ModifyCredential", ServiceTests.Credential("modifyRequest", "jdoe", "Payroll", time, "password", "Pw2!"));
            // Cancels the request whose GUID was returned by Add.
            Stack.Call("CancelRequest", ServiceTests.Operation("cancelRequest", "cancelRequest", "jdoe", guid, time));
            Stack.Call("DeleteUser", ServiceTests.Operation("extendedRequest", "delete", "jdoe", null, time));

            // Both date filters use operator equal, and together they span that whole day down to
            // its last millisecond.
            string range = "<filter criteria=\"startDate\" operator=\"equal\">2031-02-03 00:00:00.000Z</filter><filter criteria=\"endDate\" operator=\"equal\">2031-02-03 23:59:59.999Z</filter>";
            var events = ServiceTests.Reply(Stack.Call("ExtSearch", ServiceTests.Search("EventLog", range))).SelectNodes("//resultEntry/attributes");
            // The types are sorted numerically before comparing, so the order in which search
            // returns entries does not matter; four operations must give four distinct types.
            Assert.Equal(new[] { "1", "2", "8", "16" }, events.Cast<XmlNode>().Select(e => e.SelectSingleNode("attribute[@name='eventType']").InnerText).OrderBy(t => int.Parse(t)));
            Assert.All(events.Cast<XmlNode>(), e => Assert.Equal("jdoe", e.SelectSingleNode("attribute[@name='provisionedUser']").InnerText));

            // Adding one type filter to the same range must leave exactly one entry.
            string deleteUser = range + "<filter criteria=\"eventType\" operator=\"equal\">8</filter>";
            events = ServiceTests.Reply(Stack.Call("ExtSearch", ServiceTests.Search("EventLog", deleteUser))).SelectNodes("//resultEntry");
            Assert.Equal(1, events.Count);
        }

        /// <summary>
        /// Sorts the names so that the assertions do not depend on the order in which Search
        /// returns items.
        /// </summary>
        static string[] Users(LogItemCollection items)
        {
            var users = new System.Collections.Generic.List<string>();
            foreach (LogItem item in items) users.Add(item.Info.User);
            users.Sort();
            return users.ToArray();
        }
    }
}
