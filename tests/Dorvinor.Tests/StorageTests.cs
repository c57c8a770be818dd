/*
 * Opens the LDAP storage the same way the service does, through BaseStorage.GetStorage after
 * writing the settings it reads, then checks users, queued instructions, searches, applications
 * and rights against the directory. Instruction builds the SSOData objects to queue. Ldap reads
 * raw attributes with the ldapsearch tool, so the checks do not depend on the storage's own
 * reading code. Decrypt repeats the client-side decryption, proving the stored fields are
 * encrypted for the user's key. The encryption test runs once per algorithm in a new AppDomain,
 * because the algorithm is read from appSettings.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;
using Xunit;

namespace Dorvinor.Tests
{
    /// <summary>003: the LDAP storage as the service opens it, against the stand-in directory.</summary>
    [Collection("Stack")]
    public class StorageTests
    {
        const string Base = "dc=dorvinor,dc=test";

        /// <summary>
        /// Writes every setting under Storage\&lt;type&gt;\ and then opens the storage, so the most
        /// recent Open decides the configuration for all later calls. roleGroup sets both RoleGroup
        /// and UseCO, so passing "1" turns on group and rights checks.
        /// </summary>
        public static IStorage Open(string roleGroup = "0", string user = "uid=admin", string password = "AdminPass1", string type = "SunOne")
        {
            string s = @"Storage\" + type + @"\";
            Stack.Settings(@"Storage\StorageType", type, s + "Server", "127.0.0.1:" + Stack.LdapPort, s + "Root", Base,
                s + "UserPath", "ou=Users," + Base, s + "RootCO", "ou=Credentials," + Base, s + "GroupDN", "cn=PMAdmins,ou=Groups," + Base,
                s + "RoleGroup", roleGroup, s + "UseCO", roleGroup);
            return BaseStorage.GetStorage(new ConnectAsId { usrName = user, usrPass = password });
        }

        /// <summary>
        /// Every instruction gets a fresh guid, the same agent and Intranet as its CONFIG_KEY; the
        /// extra fields come in key, value pairs.
        /// </summary>
        static SSOData Instruction(string type, params string[] fields)
        {
            var data = new SSOData(Guid.NewGuid());
            data.Add(KEYS.PROVISIONING_AGENT, "HR Feed");
            data.Add(KEYS.CONFIG_KEY, "Intranet");
            data.Add(KEYS.INSTRUCTION_TYPE, type);
            for (int i = 0; i < fields.Length; i += 2)
                data.Add(fields[i], fields[i + 1]);
            return data;
        }

        /// <summary>Reads one attribute of the entries a filter finds, with the directory's own client.</summary>
        static string[] Ldap(string baseDn, string filter, string attribute)
        {
            // Uses a simple bind as the administrator, whatever user the storage was opened with.
            // -LLL gives bare LDIF, and ldif-wrap=no keeps each long value on one line, so
            // splitting on newlines sees whole values.
            var psi = new ProcessStartInfo("ldapsearch", "-x -LLL -o ldif-wrap=no -H ldap://127.0.0.1:" + Stack.LdapPort
                + " -D uid=admin,ou=Users," + Base + " -w AdminPass1 -b \"" + baseDn + "\" \"" + filter + "\" " + attribute)
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
                return p.StandardOutput.ReadToEnd().Split('\n').Where(l => l.StartsWith(attribute + ":"))
                    .Select(l => l.StartsWith(attribute + "::") ? Encoding.UTF8.GetString(Convert.FromBase64String(l.Substring(attribute.Length + 3)))
                        : l.Substring(attribute.Length + 2)).ToArray();
        }

        /// <summary>Decrypts a field as the SSO client does: the instruction key with the user's private key, then the field with the derived key.</summary>
        static string Decrypt(string user, SSOData instruction, string field)
        {
            // The user's KEYS configuration entry must hold exactly one vGOConfigData value, and
            // that value is parsed as SSOData to get the private key blob.
            string keys = Ldap("cn=SSOProvisioning,cn=" + user + ",ou=People," + Base, "(vGOConfigType=KEYS)", "vGOConfigData").Single();
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(new SSOData(Guid.Empty, keys).GetBytes(KEYS.PRIVATE_KEY));
            byte[] sealedKey = instruction.GetBytes(KEYS.INSTRUCTION_KEY);
            // The sealed key is a run of RSA blocks, each the length of the key. Each block is
            // reversed, because CryptoAPI writes ciphertext little-endian, and then decrypted with
            // PKCS#1 v1.5 padding rather than OAEP. For example, a 1024-bit key gives n = 128, so
            // a 256-byte sealed key holds two blocks.
            int n = rsa.KeySize / 8;
            byte[] plain = Enumerable.Range(0, sealedKey.Length / n)
                .SelectMany(i => rsa.Decrypt(sealedKey.Skip(i * n).Take(n).Reverse().ToArray(), false)).ToArray();
            // An INSTRUCTION_CSP of "3" selects AES; any other value means 3DES.
            bool aes = instruction.GetString(KEYS.INSTRUCTION_CSP) == "3";
            int ivSize = aes ? 16 : 8, keySize = aes ? 256 : 128;
            // The plaintext is a two-byte header, then the IV, the key material and an 8-byte
            // salt. For AES, the IV is bytes 2–17, the material 18–273 and the salt 274–281; for
            // 3DES, the IV is bytes 2–9, the material 10–137 and the salt 138–145.
            Assert.Equal(new byte[] { 1, 1 }, plain.Take(2));
            byte[] iv = plain.Skip(2).Take(ivSize).ToArray();
            byte[] material = plain.Skip(2 + ivSize).Take(keySize).ToArray();
            byte[] salt = plain.Skip(2 + ivSize + keySize).Take(8).ToArray();
            // CryptDeriveKey from a SHA-1 hash: SHA-1 of the hash XOR-padded with 0x36, then with 0x5C.
            var sha = SHA1.Create();
            // The key material is hashed with the salt appended.
            byte[] hash = sha.ComputeHash(material.Concat(salt).ToArray());
            // Each pad is a 64-byte block: the first 20 bytes are the hash XORed with b, and the
            // remaining 44 equal b itself.
            Func<byte, byte[]> pad = b => Enumerable.Range(0, 64).Select(i => (byte)(b ^ (i < hash.Length ? hash[i] : 0))).ToArray();
            // The two 20-byte digests join into 40 bytes, of which the first 32 form the AES-256
            // key or the first 24 form the 3DES key.
            byte[] key = sha.ComputeHash(pad(0x36)).Concat(sha.ComputeHash(pad(0x5C))).Take(aes ? 32 : 24).ToArray();
            SymmetricAlgorithm alg = aes ? (SymmetricAlgorithm)new RijndaelManaged() : TripleDES.Create();
            alg.Mode = CipherMode.CBC; alg.Padding = PaddingMode.PKCS7;
            byte[] cipher = instruction.GetBytes(field);
            byte[] text = alg.CreateDecryptor(key, iv).TransformFinalBlock(cipher, 0, cipher.Length);
            // Trailing NUL characters are trimmed after decoding, so an empty field comes back as
            // "".
            return Encoding.Default.GetString(text).TrimEnd('\0');
        }

        [Theory]
        [InlineData("3DES")]
        [InlineData("AES_256")]
        public void InstructionsAreStoredEncryptedForTheUser(string algorithm)
        {
            // EncryptionAlgorithm is an appSetting: run with a configuration that names the algorithm.
            string config = System.IO.Path.Combine(Stack.State, algorithm + ".config");
            // The file sets CONFIG_ENCRYPTION to the theory's algorithm name, and the domain gets
            // that same name, so the callback can tell which algorithm to expect.
            System.IO.File.WriteAllText(config, "<configuration><appSettings><add key=\"" + VALUE.CONFIG_ENCRYPTION + "\" value=\"" + algorithm + "\" /></appSettings></configuration>");
            // The domain stays loaded: unloading it can crash Mono 6.8.
            AppDomain.CreateDomain(algorithm, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config })
                .DoCallBack(AddReadCancelAndDelete);
        }

        /// <summary>
        /// Runs inside the new domain. The method is static, so the delegate needs no test-class
        /// instance there.
        /// </summary>
        static void AddReadCancelAndDelete()
        {
            // Confirms that the new domain really read the written configuration file.
            Assert.Equal(AppDomain.CurrentDomain.FriendlyName, ConfigurationManager.AppSettings[VALUE.CONFIG_ENCRYPTION]);
            bool aes = AppDomain.CurrentDomain.FriendlyName == VALUE.CONFIG_AES_256;
            IStorage storage = Open();
            IUser user = storage.GetUser("jdoe");
            // The user must not exist yet, or CreateUser below would not start from a clean state.
            Assert.False(user.Exists);
            user = storage.CreateUser("jdoe");
            try
            {
                Assert.True(storage.GetUser("jdoe").Exists);
                // The operator may only read: the directory refuses the instruction, and the caller is told.
                Assert.Throws<LDAPException>(() => Open(user: "uid=operator", password: "OperatorPass1").GetUser("jdoe").AddInstruction(Instruction(VALUE.INSTR_TYPE_DEL)));
                // The add carries all four fields, including an empty fourth; the modify carries
                // only the password and the third field.
                SSOData add = Instruction(VALUE.INSTR_TYPE_ADD, KEYS.USERID, "jdoe01", KEYS.PASSWORD, "Pw1!", KEYS.THIRD_FIELD, "Sales", KEYS.FOURTH_FIELD, "");
                SSOData modify = Instruction(VALUE.INSTR_TYPE_MOD, KEYS.PASSWORD, "Pw2!", KEYS.THIRD_FIELD, "ab");
                SSOData delete = Instruction(VALUE.INSTR_TYPE_DEL);
                foreach (SSOData data in new[] { add, modify, delete })
                    user.AddInstruction(data);

                SSOData read = user.ReadInstruction(add.Guid);
                // AES is recorded as CSP "3" and 3DES as "0".
                Assert.Equal(aes ? "3" : "0", read.GetString(KEYS.INSTRUCTION_CSP));
                Assert.Equal("jdoe01", Decrypt("jdoe", read, KEYS.USERID));
                Assert.Equal("Pw1!", Decrypt("jdoe", read, KEYS.PASSWORD));
                Assert.Equal("Sales", Decrypt("jdoe", read, KEYS.THIRD_FIELD));
                Assert.Equal("", Decrypt("jdoe", read, KEYS.FOURTH_FIELD));
                Assert.Equal("Pw2!", Decrypt("jdoe", user.ReadInstruction(modify.Guid), KEYS.PASSWORD));
                Assert.Equal("ab", Decrypt("jdoe", user.ReadInstruction(modify.Guid), KEYS.THIRD_FIELD));
                // The types are sorted before comparing, so the order in which Instructions
                // returns them does not matter.
                Assert.Equal(new[] { "ADD", "DELETE", "MODIFY" },
                    user.Instructions.Cast<SSOData>().Select(d => d.GetString(KEYS.INSTRUCTION_TYPE)).OrderBy(t => t));

                user.CancelInstruction(delete.Guid);
                // A fresh read from storage, not the cached user, shows that the cancel removed
                // exactly one instruction.
                Assert.Equal(2, storage.GetUser("jdoe").Instructions.Count);
            }
            finally
            {
                // Delete also removes the user's entry under ou=People, which holds the keys that
                // Decrypt reads, as the ldapsearch check after the block shows.
                user.Delete();
            }
            Assert.False(storage.GetUser("jdoe").Exists);
            Assert.Empty(Ldap("ou=People," + Base, "(cn=jdoe)", "cn"));
        }

        [Fact]
        public void InstructionDataIsReplacedSortedAndConverted()
        {
            // A second chunked value for a key replaces the first one.
            SSOData data = new SSOData(Guid.NewGuid());
            // 300 bytes stored with a chunk size of 150 span two chunks. The 3-byte value added
            // next must replace both chunks, not just the first.
            data.Add(KEYS.INSTRUCTION_KEY, new byte[300], 150);
            data.Add(KEYS.INSTRUCTION_KEY, new byte[] { 1, 2, 3 }, 150);
            Assert.Equal(new byte[] { 1, 2, 3 }, data.GetBytes(KEYS.INSTRUCTION_KEY));

            // An entry without the sort key comes first.
            var list = new SSODataCollection();
            list.Add(data);
            list.Add(Instruction(VALUE.INSTR_TYPE_ADD));
            // data has no instruction type, so the sort places it first.
            list.Sort(KEYS.INSTRUCTION_TYPE);
            Assert.Same(data, list.Cast<SSOData>().First());

            // Text goes to and from the converter's code page, UTF-8 included.
            foreach (uint codePage in new uint[] { 1252, 65001 })
            {
                // Round-trips "Café" through each code page; é needs one byte in 1252 and two in
                // UTF-8.
                var converter = new TextConverter(codePage);
                Assert.Equal("Caf\u00e9", converter.UnicodeConvert(converter.MultibyteConvert("Caf\u00e9")));
            }
        }

        [Fact]
        public void UsersAreFoundByIdAndByLogon()
        {
            IStorage storage = Open();
            // With SubstringMatch, "smi" matches inside the user id. The same id without it
            // matches nothing, as the next search shows.
            var byId = new SearchByUserId { UserId = "smi", SubstringMatch = true };
            IUserCollection found = storage.Search(new SearchCriteria[] { byId }, SearchOptions.PreloadLogons);
            Assert.Equal("jsmith", Assert.Single(found.Cast<IUser>()).UserId);
            // The stored UID carries trailing NUL characters, which are trimmed before comparing.
            Assert.Equal("jsmith01", found[0].Logons.Cast<SSOData>().Single().GetString(KEYS.UID).TrimEnd('\0'));

            Assert.Empty(storage.Search(new SearchCriteria[] { new SearchByUserId { UserId = "smi" } }, SearchOptions.None).Cast<IUser>());
            // A logon search finds the one user with a Payroll logon, and no user with an Intranet
            // logon.
            Assert.Single(storage.Search(new SearchCriteria[] { new SearchByLogons { Applications = new[] { "Payroll" } } }, SearchOptions.None).Cast<IUser>());
            Assert.Empty(storage.Search(new SearchCriteria[] { new SearchByLogons { Applications = new[] { "Intranet" } } }, SearchOptions.None).Cast<IUser>());
        }

        [Fact]
        public void ApplicationsComeWithTheirFields()
        {
            IStorage storage = Open();
            Assert.Equal(new[] { "Intranet", "Payroll" }, storage.GetApplicationList().Cast<Application>().Select(a => a.Name).OrderBy(n => n));
            // GetApplication takes a user's path after AdjustUserPath, together with the
            // application name.
            Application intranet = storage.GetApplication(BaseStorage.AdjustUserPath(storage.GetUser("jsmith").UserPath), "Intranet");
            Application payroll = storage.GetApplication(BaseStorage.AdjustUserPath(storage.GetUser("jsmith").UserPath), "Payroll");
            Assert.True(intranet.HasThirdField);
            Assert.False(payroll.HasThirdField);
            Assert.True(payroll.HasUserId && payroll.HasPassword);
            // No PassKeyType, and Section1 names a section that is not there.
            var apps = new ApplicationCollection("[*Other Apps]\nSection1=Mail\n[Mail]\nIDCtrl=1\nSection1=Missing\n");
            // The text is INI-style: the starred section lists application sections by SectionN
            // keys. Parsing still yields exactly one application, with a PassKeyType of 0.
            Assert.Equal(0, Assert.Single(apps.Cast<Application>()).PassKeyType);
        }

        [Fact]
        public void UsersAreCheckedByPasswordAndRights()
        {
            IStorage storage = Open();
            // A valid password gives a non-null result, while a wrong one throws; the exact
            // exception type is not asserted.
            Assert.NotNull(storage.IsValidUser("uid=operator", "OperatorPass1"));
            Assert.ThrowsAny<Exception>(() => storage.IsValidUser("uid=operator", "wrong"));
            // The other LDAP types on the same directory: a name that merely holds the Novell root's name
            // is still looked up, and a user entry the directory refuses to the operator is not reported as made.
            Assert.NotNull(Open(user: "uid=admin,ou=Users," + Base, type: "NovellED").IsValidUser("uid=sysadmin", "SysadminPass1"));
            foreach (string type in new[] { "NovellED", "IBMTivoli", "OracleID" })
                Assert.Throws<LDAPException>(() => Open(user: "uid=operator", password: "OperatorPass1", type: type).CreateUser("uid=jdoe"));

            // Reopens the storage with RoleGroup and UseCO on, so the rights and group checks
            // below apply.
            storage = Open("1");
            // Bits of AT_RightsGranted: 0x10000 add, 0x40000 delete.
            Assert.Contains(Rights(storage, "Payroll"), r => (r & 0x40000) != 0);
            Assert.Contains(Rights(storage, "Intranet"), r => (r & 0x10000) != 0);
            Assert.DoesNotContain(Rights(storage, "Intranet"), r => (r & 0x40000) != 0);
            // IsValidGroup returns true for a member, but for a non-member it throws
            // RepositoryConfigurationException instead of returning false.
            Assert.True(storage.GetDeleteUserRight());
            Assert.True(storage.IsValidGroup("uid=admin", "cn=PMAdmins,ou=Groups," + Base));
            Assert.Throws<RepositoryConfigurationException>(() => storage.IsValidGroup("uid=operator", "cn=PMAdmins,ou=Groups," + Base));
        }

        /// <summary>
        /// Returns each right as a uint, so the tests can check single bits.
        /// </summary>
        static uint[] Rights(IStorage storage, string application)
        {
            return storage.GetRightsCollection(application).Cast<uint>().ToArray();
        }
    }
}
