/*
 * Tests the management console's client side: a WebServiceProxy logged on through a ConsoleLogon
 * calls the running service, and each call returns a WebResult whose Object the tests cast to the
 * collection they expect. The settings-form parsing, page validation and logon-name rules are
 * tested directly, without the service. All tests share the "Stack" collection, so they run one at
 * a time against the same service state. Any test that adds a user deletes it again in a finally
 * block.
 */
using System;
using System.Linq;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Xunit;
using ConsoleUtils = Dorvinor.Provisioning.Utils;

namespace Dorvinor.Tests
{
    /// <summary>004: the console's proxy against the running service, and its own rules.</summary>
    [Collection("Stack")]
    public class ConsoleTests
    {
        /// <summary>
        /// The defaults are the administrator credentials the service accepts, and each call logs
        /// on anew with them, so tests never share a proxy.
        /// </summary>
        static WebServiceProxy Proxy(string user = "uid=admin", string password = "AdminPass1")
        {
            return new WebServiceProxy(new ConsoleLogon(user, password));
        }

        [Fact]
        public void ProxyReadsApplicationsUsersStatusAndEventLog()
        {
            // Points the event log at the SQL server on the stack's port and asks for
            // initialization, so the GetEventLog call below has a store to read. This goes through
            // the raw SOAP call because the proxy is not used for settings here.
            Stack.Call("SetSettings", ServiceTests.Settings(@"EventLog\DBType", "SQL", @"EventLog\Server", "127.0.0.1," + Stack.SqlPort, @"EventLog\Initialize", "1"));
            WebServiceProxy proxy = Proxy();
            var apps = ((ApplicationCollection)proxy.GetApplicationList().Object).Cast<Application>().ToArray();
            Assert.True(apps.Single(a => a.Name == "Intranet").HasThirdField);
            Assert.False(apps.Single(a => a.Name == "Payroll").HasThirdField);

            // One timestamp is reused for every request, so the event-log window of one minute on
            // either side of it holds the AddLogon event written by the add.
            DateTime now = DateTime.UtcNow;
            // Queues an add for Payroll; the two null arguments leave the third and fourth fields
            // unset.
            Assert.True(proxy.AddCredential("jdoe", "Payroll", "first", "jdoe01", "Pw1!", null, null, now).Success);
            try
            {
                User jdoe = ((UserCollection)proxy.GetUsers("jdoe", false, null, true, true).Object)[0];
                Assert.Equal(1, jdoe.Instructions.Count);
                string guid = jdoe.Instructions[0].Guid.ToString();
                // A freshly queued instruction reports PENDING; once CancelRequest succeeds, a
                // status request for the same guid fails, because the instruction is gone.
                Assert.Equal("PENDING", ((Status)proxy.StatusRequest("jdoe", guid, now).Object).InstructionState);
                Assert.True(proxy.CancelRequest("jdoe", guid, now).Success);
                Assert.False(proxy.StatusRequest("jdoe", guid, now).Success);

                var log = (LogItemCollection)proxy.GetEventLog(now.AddMinutes(-1), now.AddMinutes(1), Dorvinor.Provisioning.EventLog.EventType.AddLogon).Object;
                bool found = false;
                // Any matching item is enough: the flag is ORed over every AddLogon item in the
                // window, so unrelated entries do not matter.
                foreach (LogItem item in log)
                    found |= item.User == "jdoe" && item.Application == "Payroll";
                Assert.True(found);
            }
            finally
            {
                // Runs even when an assertion fails, so the user and its queued instructions never
                // outlive the test.
                Assert.True(proxy.DeleteUser("jdoe", now).Success);
            }
            // A substring search for "smi" with logons preloaded finds the pre-existing user,
            // whose first logon is for Payroll.
            User jsmith = ((UserCollection)proxy.GetUsers("smi", true, null, true, false).Object)[0];
            Assert.Equal("Payroll", jsmith.Logons[0].AppName);
        }

        [Fact]
        public void ProxyReturnsTheErrorOfAReply()
        {
            // An unknown application makes the service refuse the add; the proxy reports this as
            // Success false with the reply's error text, which names the application.
            WebResult result = Proxy().AddCredential("jsmith", "Nowhere", "", "x", "y", null, null, DateTime.UtcNow);
            Assert.False(result.Success);
            Assert.Contains("Nowhere", result.ErrorMessage);
        }

        [Fact]
        public void PostedSettingsKeepTheirPathAndPassValidation()
        {
            // Builds a one-entry schema in memory, so the form parsing below needs no service.
            var nodes = new RegistryNodeCollection();
            nodes.LoadXml(@"<RegistryTree><RegistryNode><Path>Storage\Sun_One</Path><RegistryEntries><Entry><RegPath>Storage\Sun_One</RegPath>"
                + "<RegName>Bind_DN</RegName><RegType>string</RegType><RegDefault></RegDefault><DisplayName>Bind DN</DisplayName>"
                + "<DisplayDesc></DisplayDesc><DataType>string</DataType></Entry></RegistryEntries></RegistryNode></RegistryTree>");
            RegistryEntry entry = nodes.FindEntry(@"Storage\Sun_One\Bind_DN");
            // The form key is the page's control prefix plus the id RegistryUI derives from the
            // entry, and GetRegistryValues must map that id back to the entry's full path.
            var form = new System.Collections.Specialized.NameValueCollection { { "AdminFrame1$ctl00$" + RegistryUI.GetIDFromRegEntry(entry), "cn=x" } };
            string error;
            RegistryValueCollection values = RegistryUI.GetRegistryValues(form, null, out error);
            Assert.Equal(@"Storage\Sun_One\Bind_DN", values.Cast<RegistryValue>().Single().Path);
            // ValidatePage returns an empty string when there is no error, and a value whose path
            // has no schema entry still passes.
            Assert.Equal("", RegistryUI.ValidatePage(nodes, values));
            values.Add(new RegistryValue(@"Storage\Sun_One\Other", "1"));
            Assert.Equal("", RegistryUI.ValidatePage(nodes, values));
        }

        [Fact]
        public void LogonNamesAreDomainUserOrDirectoryNames()
        {
            new ConsoleLogon(@" CORP\jsmith ", "pw");
            new ConsoleLogon("uid=admin,ou=Users,dc=dorvinor,dc=test", "pw");
            Assert.Throws<ArgumentException>(() => new ConsoleLogon("jsmith", "pw"));
            Assert.Throws<ArgumentException>(() => new ConsoleLogon(@"CORP\js|mith", "pw"));
            Assert.Throws<ArgumentException>(() => new ConsoleLogon(@"a\b\c", "pw"));
            // IsValidName rejects a name made only of dots and spaces, and a name containing a
            // semicolon.
            Assert.False(User.IsValidName(". ."));
            Assert.False(User.IsValidName("a;b"));
            Assert.True(User.IsValidName("jdoe"));
            // GetMessage keeps only the text before the first line break, dropping the stack-trace
            // lines.
            Assert.Equal("Invalid user name or password.", ConsoleUtils.GetMessage(new Exception("Invalid user name or password.\n  at X.Y ()")));
        }
    }
}
