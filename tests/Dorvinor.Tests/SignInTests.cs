/*
 * Covers sign-in before any storage is configured. ConsoleLogon is checked against the accounts
 * file that Stack names. The service is then restarted empty to show that only that Windows
 * account gets in until SetSettings configures SunOne storage. The finally block restarts the
 * stack normally, so later tests in the collection find storage again.
 */
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Xunit;

namespace Dorvinor.Tests
{
    /// <summary>First-time setup: with no storage, a Windows administrator (the stand-in accounts) signs in and sets it.</summary>
    [Collection("Stack")]
    public class SignInTests
    {
        const string Windows = @"DORVINOR\admin", Password = "AdminPass1";

        [Fact]
        public void ConsoleLogonChecksTheWindowsAccount()
        {
            Assert.True(new ConsoleLogon(Windows, Password).Authenticate());
            Assert.False(new ConsoleLogon(Windows, "wrong").Authenticate());
            // The same name and password under another domain must be rejected.
            Assert.False(new ConsoleLogon(@"OTHER\admin", Password).Authenticate());
        }

        [Fact]
        public void WithoutStorageAWindowsAdministratorSetsItUp()
        {
            Stack.Run("start", "--empty");
            try
            {
                // With no storage, both the default directory credentials and a wrong Windows
                // password end in a fault.
                Assert.Throws<SoapFault>(() => Stack.Call("GetStatus", ""));
                Assert.Throws<SoapFault>(() => Stack.Call("GetStatus", "", Windows, "wrong"));
                // The Windows account gets through, but the status it receives carries the
                // invalid-storage message.
                string status = Stack.Call("GetStatus", "", Windows, Password);
                Assert.Contains(LocalizationManager.GetString(LocalizedStrings.WebService.Error_InvalidStorage), status);

                const string s = @"Storage\SunOne\", root = "dc=dorvinor,dc=test";
                // Points SunOne storage at the stack's LDAP port and reuses the Windows account's
                // password for the directory admin.
                string reply = Stack.Call("SetSettings", ServiceTests.Settings(@"Storage\StorageType", "SunOne",
                    s + "Server", "127.0.0.1:" + Stack.LdapPort, s + "Root", root, s + "UserPath", "ou=Users," + root,
                    s + "UserName", "uid=admin,ou=Users," + root, s + "UserPass", Password), Windows, Password);
                Assert.Equal("urn:oasis:names:tc:SPML:1:0#success", ServiceTests.Result(reply));
                // Once storage is set up, GetStatus succeeds again with the default credentials.
                Assert.Equal("urn:oasis:names:tc:SPML:1:0#success", ServiceTests.Result(Stack.Call("GetStatus", "")));
            }
            finally
            {
                Stack.Run("start");
            }
        }
    }
}
