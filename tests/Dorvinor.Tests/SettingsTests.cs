/*
 * Checks two things. First, settings written through RegistryNodeCollection land in the Mono
 * registry folder that Stack sets for this process and read back with defaults filled in and the
 * password in plain text. Second, LocalizationManager finds strings by section and key and throws
 * for a missing one.
 */
using System;
using Dorvinor.Provisioning.Resources;
using Microsoft.Win32;
using Xunit;

namespace Dorvinor.Tests
{
    /// <summary>002: settings from PMRegistry.xml through Mono's registry, and the string resources.</summary>
    [Collection("Stack")]
    public class SettingsTests
    {
        public SettingsTests()
        {
            // The service's token manager is what loads PMRegistry.xml.
            new UPWebService.PMUsernameTokenManager();
        }

        [Fact]
        public void SettingsAreWrittenAndReadBackWithDefaultsAndProtectedPassword()
        {
            var oColl = RegistryNodeCollection.Instance;
            var values = new RegistryValueCollection();
            values.Add(new RegistryValue(@"Storage\StorageType", "IBMTivoli"));
            values.Add(new RegistryValue(@"Storage\IBMTivoli\Server", "127.0.0.1:389"));
            values.Add(new RegistryValue(@"Storage\IBMTivoli\UserPass", "Secret1"));
            values.Add(new RegistryValue(@"EventLog\Initialize", "1"));
            // All four values are written in one call; the Initialize value is checked below to
            // make sure it is not stored.
            oColl.SetMachineValues(values);

            // UserPrePend was never written, so its value can only come from a default.
            RegistryValueCollection read = oColl.GetMachineValues(true);
            Assert.Equal("IBMTivoli", read.FindByPath(@"Storage\StorageType").Value);
            Assert.Equal("127.0.0.1:389", read.FindByPath(@"Storage\IBMTivoli\Server").Value);
            Assert.Equal("Secret1", read.FindByPath(@"Storage\IBMTivoli\UserPass").Value);
            Assert.Equal("UID", read.FindByPath(@"Storage\IBMTivoli\UserPrePend").Value);

            // Opens the raw registry key to see what is actually stored, bypassing the collection.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Dorvinor\PM\Server\Storage\IBMTivoli"))
            {
                string stored = (string)key.GetValue("UserPass");
                // The stored password is not the plain text; it is base64 of DataProtector output
                // from the user store, which decrypts to the ASCII password.
                Assert.NotEqual("Secret1", stored);
                Assert.Equal("Secret1", System.Text.Encoding.ASCII.GetString(
                    new DataProtector(DataProtector.Store.USE_USER_STORE).Decrypt(Convert.FromBase64String(stored), null)));
            }
            // Initialize must not persist, so either the key is missing or it holds no such value.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Dorvinor\PM\Server\EventLog"))
                Assert.True(key == null || key.GetValue("Initialize") == null);
        }

        [Fact]
        public void StringIsLookedUpBySectionAndKey()
        {
            Assert.Equal("No valid storage is configured.", LocalizationManager.GetString(LocalizedStrings.WebService.Error_InvalidStorage));
            // Only the $NAME token is checked, not the full message text.
            Assert.Contains("$NAME", LocalizationManager.GetString(LocalizedStrings.AddLogon.SuccessfulAdd));
        }

        [Fact]
        public void MissingKeyThrowsWithTheKey()
        {
            // Keys take a section~entry form; an unknown key throws MissingFieldException with the
            // key in its message.
            var e = Assert.Throws<MissingFieldException>(() => LocalizationManager.GetString("Logon~NoSuchEntry"));
            Assert.Contains("Logon~NoSuchEntry", e.Message);
        }
    }
}
