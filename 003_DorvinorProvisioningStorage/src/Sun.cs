/*
 * Supplies an LDAP storage class for the directory type set in its constructor, and SunOneUser,
 * the base of both LDAP user types. The storage follows its sibling's construct, create, look-up
 * and name-completion flow, but uses a fixed "CN" prefix and gives new user entries no access
 * values. SunOneUser works beneath a user DN. AddInstruction encrypts credentials with a key from
 * GetPublicKey and writes a pending entry under "CN=SSOProvisioning". Other members list, read,
 * cancel or delete entries there. Each operation connects through the owning storage and
 * disconnects before returning.
 */
using Dorvinor.Provisioning.Resources;
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Security.Cryptography;

namespace Dorvinor.Provisioning.Storage
{
    #region NovellLdapStorage [public]
    public class NovellLdapStorage : BaseLdapStorage, IStorage
    {
        private string strStoragePath;

        /// <summary>
        /// Registry values (machine values when none are passed) go through InitStorage and
        /// InitLocalValues before m_strAdUser and m_strRootDN are read, so this order must be kept.
        /// </summary>
        public NovellLdapStorage(RegistryValueCollection oValues, ConnectAsId asId)
        {
            this.m_DirectoryType = DirectoryType.eDirectory;
            m_chSpecial = InvalidChars.ToCharArray();
            m_chInvalid = new char[] { '=', '\\' };

            // Static on BaseStorage, so the most recently constructed storage class decides this
            // value for every instance.
            BaseStorage.m_DirName = "NovellED";
            strStoragePath = @"Storage\NovellED\";

            if (oValues == null)
            {
                oValues = RegistryNodeCollection.Instance.GetMachineValues();
            }
            BaseLdapStorage.LdapValues val = new BaseLdapStorage.LdapValues();
            InitStorage(oValues, strStoragePath, ref val);
            this.InitLocalValues(val);

            // Without a configured bind account, the caller's credentials are used, the name
            // completed with the users directory unless it names the root account.
            if (string.IsNullOrEmpty(this.m_strAdUser))
            {
                this.m_strAdUser = GetFullUserName(asId.usrName, true);
                this.m_strAdPass = asId.usrPass;
            }
            // User containers are created and looked up under this DN, e.g. root "o=corp" gives
            // "ou=People,o=corp".
            this.m_strPeopleDN = "ou=People," + this.m_strRootDN;
        }

        const string NOVACI_ENTRY_ALLOWME = "47#subtree#{0}#[Entry Rights]";
        const string NOVACI_ATTR_ALLOWME = "47#subtree#{0}#[All Attributes Rights]";
        const string NOVACI_ENTRY_ALLOWGROUP = "47#subtree#{0}#[Entry Rights]";
        const string NOVACI_ATTR_ALLOWGROUP = "47#subtree#{0}#[All Attributes Rights]";
        const string NOVACI_ENTRY_DENYALL = "0#subtree#[Public]#[Entry Rights]";
        const string NOVACI_ATTR_DENYALL = "0#subtree[Public]#[All Attributes Rights]";
        /// <summary>
        /// Compared case-insensitively, so "admin" or "ADMIN" also counts as the root account.
        /// </summary>
        string NOVELL_ROOT = "Admin";

        /// <summary>
        /// Verify that the specified user is a member of the specified group
        /// </summary>
        /// <param name="strName">Name of the user</param>
        /// <param name="strGroup">Name of the group</param>
        /// <returns>True if the user is a member, False if user is not a member or member information could not be retrieved</returns>
        public bool IsValidGroup(string strName, string strGroup)
        {
            string strLdapName = string.Empty;
            // Remove blanks
            string str = strName.Trim();
            // Joining the space-separated pieces drops every space, e.g. "cn=user1, o=corp"
            // becomes "cn=user1,o=corp"; a name without spaces is kept as passed.
            string[] arrTok1 = str.Split(new char[] { ' ' });
            if (arrTok1.Length > 1)
            {
                foreach (string strTok in arrTok1)
                {
                    strLdapName += strTok;
                }
            }
            else
            {
                strLdapName = strName;
            }

            // Novell will add to everyone group
            string[] arrTok = strLdapName.Split(new char[] { '=' });
            // Index 1 needs at least one '=' in the name or IndexOutOfRangeException escapes;
            // "cn=Admin" yields "Admin" and is accepted with no directory lookup.
            if (string.Compare(arrTok[1].Trim(), this.NOVELL_ROOT, true) == 0)
            {
                return true;
            }

            // Everyone else must appear in the group's uniquemember values.
            return IsValidLdapGroup(strLdapName, strGroup, "uniquemember");
        }

        /// <summary>
        /// Creates a sub-directory object to store a user's personal information, and
        /// the SSO logons.
        /// </summary>
        /// <param name="username">Object that contains the username to be added to the Administration group.</param>
        /// <returns>
        /// IUser interface pointer if successful.
        /// UserAlreadyExistsException if an existing user has entered with the same username.
        /// LDAPException if some general LDAP error occurred when adding the user.        
        /// </returns>
        public IUser CreateUser(string username)
        {
            m_strUserName = username;

            // The People container must already exist; its absence is reported as a configuration
            // problem before any bind.
            if (!this.DirectoryEntryExists(m_strServerQualified + m_strPeopleDN))
            {
                throw new RepositoryConfigurationException();
            }
            // strContainer is only the relative name placed under m_strPeopleDN, while
            // strUserDirectory puts the same name under the CheckUsersDir result.
            string strContainer = string.Format("{0}={1}", "CN", GetUserContainerName(username, m_bPrependDomain));
            string strUserDirectory = string.Format("{0}={1},{2}", "CN", GetUserContainerName(username, m_bPrependDomain), this.CheckUsersDir(username));

            // Binds as the configured account; the resolved host, qualified host and port replace
            // the cached values for later calls.
            BaseStorage.Server server = BaseStorage.ConnectToServer(this.m_Server, this.m_strAdUser, this.m_strAdPass, this.m_bUseSSL);
            IntPtr ldap = server.intPtr;
            this.m_strServerQualified = server.strServerQualified;
            this.m_strServer = server.strServer;
            this.m_nPort = server.iPort;

            try
            {
                // Add user subdirectory
                System.Collections.Specialized.NameValueCollection pcol = new System.Collections.Specialized.NameValueCollection();
                pcol.Add("objectClass", "top");
                pcol.Add("objectClass", "vGOUserData");
                // Both the attribute name and the container name are lowercased before sending.
                pcol.Add("CN".ToLower(), GetUserContainerName(username, m_bPrependDomain).ToLower());
                string str = string.Format(NOVACI_ENTRY_ALLOWME, strUserDirectory);

                // The new entry carries only the two objectClass values and cn.
                int ret = LdapHelper.LdapAdd(ldap, strContainer + "," + m_strPeopleDN, pcol);
                // An existing entry becomes UserAlreadyExistsException, which the first catch
                // rethrows unchanged; any other result or exception surfaces as LDAPException.
                if (ret == LDAP.LDAP_ALREADY_EXIST)
                    throw new UserAlreadyExistsException();
                if (ret != LdapHelper.LDAP_SUCCESS)
                    throw new LDAPException();
            }
            catch (UserAlreadyExistsException)
            {
                throw;
            }
            catch
            {
                throw new LDAPException();
            }
            finally
            {
                // Runs on every path, so the admin bind never stays open.
                LdapHelper.Disconnect(ldap);
            }
            // The returned user opens its own connection to confirm the entry exists.
            return new NovellLdapUser(username, strContainer + "," + m_strPeopleDN, this);
        }

        /// <summary>
        /// Gets the IUser interface of an existing directory's sub-container for a user containing all the SSO logons for the user.
        /// </summary>
        /// <param name="username">Object that contains the username to be retrieved.</param>
        /// <returns>IUser interface pointer.</returns>
        public IUser GetUser(string username)
        {
            // Modify repository source so that secure root can be a suborganization node
            string strTmp = this.CheckUsersDir(username);

            GetUserBase(username);

            // The container name is escaped by EscapeUserName before it goes into the DN.
            string strContainer = string.Format("{0}={1},{2}", "CN", this.EscapeUserName(m_strContainerName), this.m_strPeopleDN);
            // A missing entry does not throw here; the user's constructor leaves m_bExists false
            // instead.
            return new NovellLdapUser(username, strContainer, this);
        }

        /// <summary>
        /// Returns the path from the first "o=", or failing that the first "dc=". The search
        /// ignores case, but the original text is cut. E.g. "ou=People,dc=corp,dc=com" gives
        /// "dc=corp,dc=com"; otherwise the result is an empty string.
        /// </summary>
        public override string GetNamingContextFromPath(string strPath)
        {
            int nStart = strPath.ToLower().IndexOf("o=");
            if (nStart == -1)
            {
                nStart = strPath.ToLower().IndexOf("dc=");
                if (nStart == -1)
                {
                    return string.Empty;
                }
            }
            return strPath.Substring(nStart);
        }

        /// <summary>
        /// Verify that the entered password is valid with a LDAP bind on the server.
        /// </summary>
        /// <param name="strNameIn">String object of the username.</param>
        /// <param name="strPass">String object of the user's password.</param>
        /// <returns>The full name of the user used for the bind.</returns>
        public override string IsValidUser(string strNameIn, string strPass)
        {
            // The password counts as valid only because ConnectToServer completes without
            // throwing; the bind is closed at once and the completed name is returned.
            string strName = GetFullUserName(strNameIn);

            BaseStorage.Server server = BaseStorage.ConnectToServer(this.m_Server, strName, strPass, this.m_bUseSSL);
            IntPtr ldap = server.intPtr;
            LdapHelper.Disconnect(ldap);
            return strName;
        }

        /// <summary>
        /// Overrides the GetUserObjectPrefix for LDAP implementations.
        /// Returns the LDAP naming attribute for user objects
        /// </summary>
        /// <returns>The key value to look up.</returns>
        protected override string GetUserObjectPrefix()
        {
            // Fixed to "CN" regardless of configuration.
            return "CN";
        }

        /// <summary>
        /// Uses the last '=' token of the first RDN: "cn=user1" becomes "cn=user1," plus the
        /// CheckUsersDir result, while "cn=Admin" or a bare "admin" is returned unchanged.
        /// </summary>
        private string GetFullUserName(string strName, bool fAnonymous)
        {
            // Only the root account itself (its first RDN value, e.g. "cn=Admin") is used as given.
            string[] arrRdn = strName.Split(',')[0].Split('=');
            if (string.Compare(arrRdn[arrRdn.Length - 1].Trim(), NOVELL_ROOT, true) != 0)
            {
                strName = string.Format("{0},{1}", strName, this.CheckUsersDir(strName, fAnonymous));
            }
            return strName;
        }

        /// <summary>
        /// Used for password checks; passes false for fAnonymous.
        /// </summary>
        private string GetFullUserName(string strName)
        {
            return GetFullUserName(strName, false);
        }
    }
    #endregion

    #region SunOneUser [public]
    /// <summary>
    /// Holds one user's DN and stores instructions, keys and logons beneath it through raw LDAP
    /// calls. The protected ldap field is shared by AddInstruction, GetPublicKey,
    /// StorePublicPrivateKey, CancelInstruction and Delete, and each refills it through Connect.
    /// </summary>
    public class SunOneUser : ADAMUser
    {
        #region private variables
        /// <summary>
        /// Set only when the constructor finds the entry; every child DN is built by appending it,
        /// e.g. "CN=SSOProvisioning," + m_strDN.
        /// </summary>
        protected string m_strDN;

        // a single connection to be shared between this user object and the
        //  parent storage object.  Free is taken care of by the creators.
        //
        protected IntPtr ldap;
        #endregion

        #region Constructors
        public SunOneUser(DirectoryEntry entry, BaseStorage storage)
            : base(entry, storage)
        {
            // Always throws, so only the DN-based constructor gives a usable object.
            throw new RepositoryConfigurationException("Not allowed to use MS DirectoryEntry");
        }

        /// <summary>
        /// Probes the DN once and records the outcome in m_bExists instead of throwing. The
        /// connection is released in finally and ldap reset, so no handle stays open after
        /// construction.
        /// </summary>
        public SunOneUser(string strID, string strDN, BaseStorage storage)
            : base(storage)
        {
            ldap = IntPtr.Zero;
            IntPtr results = IntPtr.Zero;
            try
            {
                storage.Connect(out ldap);
                // A base-scope search with objectClass=* can match only the entry itself, so a
                // non-zero result means the DN exists.
                results = LdapHelper.SearchLDAP(ldap, strDN, LDAP.LDAP_SCOPE_BASE, "(objectClass=*)", new string[] { "CN" }, false);
                if (results == IntPtr.Zero)
                {
                    m_bExists = false;
                    storage.Disconnect(this.ldap);
                    ldap = IntPtr.Zero;
                    return;
                }
                m_strUserId = strID;
                m_strDN = strDN;
                // m_strUserId, m_strDN and m_oEntry are set only on this successful path.
                m_oEntry = new DirectoryEntry(strDN);
                m_bExists = true;
            }
            catch (Exception ex)
            {
                // Any failure, including in Connect, is absorbed and leaves m_bExists false.
                string str = ex.Message;
                m_bExists = false;
            }
            finally
            {
                storage.Disconnect(this.ldap);
                ldap = IntPtr.Zero;
            }
        }
        #endregion

        public override void AddInstruction(SSOData data)
        {
            // All checks run before a connection is opened, so rejected data never reaches the
            // directory.
            if (data == null)
            {
                throw new NullReferenceException();
            }
            // The guid becomes the entry's CN below, so an empty guid is rejected.
            if (data.Guid == Guid.Empty)
            {
                throw new MissingOrInvalidFieldException(STR_GUID);
            }
            if (!data.Contains("PROVISIONINGAGENT"))
            {
                throw new MissingOrInvalidFieldException("PROVISIONINGAGENT");
            }
            if (!data.Contains("ConfigKey"))
            {
                throw new MissingOrInvalidFieldException("ConfigKey");
            }
            if (!data.Contains("INSTRUCTIONTYPE"))
            {
                throw new MissingOrInvalidFieldException("INSTRUCTIONTYPE");
            }

            // Opens the shared connection first; GetPublicKey and StorePublicPrivateKey work
            // through it, so they depend on this line running before them.
            m_oStorage.Connect(out ldap);
            // May generate and store a new key pair when no KEYS entry is found.
            byte[] arrPublicKey = this.GetPublicKey();
            Encryption enc = new Encryption(arrPublicKey);
            if (data.Contains("USERID"))
            {
                // A "\0" is appended before encryption, so the ciphertext includes a terminating
                // null; only the four credential fields are encrypted, and only when present.
                data.Add("USERID", enc.EncryptFields(data.GetString("USERID") + "\0"));
            }
            if (data.Contains("PASSWORD"))
            {
                data.Add("PASSWORD", enc.EncryptFields(data.GetString("PASSWORD") + "\0"));
            }
            if (data.Contains("THIRDFIELD"))
            {
                data.Add("THIRDFIELD", enc.EncryptFields(data.GetString("THIRDFIELD") + "\0"));
            }
            if (data.Contains("FOURTHFIELD"))
            {
                data.Add("FOURTHFIELD", enc.EncryptFields(data.GetString("FOURTHFIELD") + "\0"));
            }
            // Defaults are filled only when absent, so a caller-supplied description and times are
            // kept.
            if (!data.Contains("DESCRIPTION"))
            {
                data.Add("DESCRIPTION", "");
            }
            if (!data.Contains("CREATIONTIME"))
            {
                data.Add("CREATIONTIME", DateTime.UtcNow);
            }
            if (!data.Contains("EXECUTIONTIME"))
            {
                data.Add("EXECUTIONTIME", DateTime.UtcNow);
            }
            // UID defaults to the instruction guid's string form.
            if (!data.Contains("UID"))
            {
                data.Add("UID", data.Guid.ToString());
            }
            // These four are set on every call, after encryption, so INSTRUCTIONCSP and
            // INSTRUCTIONKEY come from the same Encryption instance that produced the ciphertext.
            data.Add("SSOUSERID", this.UserId);
            data.Add("INSTRUCTIONCSP", enc.InstructionCSP);
            data.Add("INSTRUCTIONKEY", enc.EncryptedInstructionKey, MAX_KEY_LENGTH);
            data.Add("ConfigName", string.Empty);

            System.Collections.Specialized.NameValueCollection pcol = new System.Collections.Specialized.NameValueCollection();

            pcol.Add("objectClass", "top");
            pcol.Add("objectClass", "vGOConfig");
            pcol.Add("CN", data.Guid.ToString());
            // The Instructions property lists every vGOConfig entry not typed KEYS, so this status
            // keeps the entry apart from stored keys.
            pcol.Add("vGOConfigType", VALUE.STATUS_PENDING);
            // The whole SSOData, encrypted fields included, is stored as INI text in one
            // attribute.
            pcol.Add("vGOConfigData", data.ToINIString());

            // The resulting DN has the form "CN=<guid>,CN=SSOProvisioning,<user DN>".
            string strDN = "CN=" + data.Guid.ToString() + "," + "CN=SSOProvisioning," + m_strDN;
            int iRetCode = LdapHelper.LdapAdd(ldap, strDN, pcol);
            // Released before the result is checked, so a failed add still frees the connection.
            m_oStorage.Disconnect(ldap);
            if (iRetCode != LdapHelper.LDAP_SUCCESS)
            {
                throw new LDAPException();
            }
        }

        // Return stored key or generate and store a key if not yet stored.
        protected override byte[] GetPublicKey()
        {
            string strCN = string.Empty;

            // Returns null without searching or creating anything when the constructor did not
            // find the user entry.
            if (m_bExists == false)
            {
                return null;
            }
            IntPtr search;
            string strParent = "CN=SSOProvisioning," + m_strDN;
            try
            {
                // Looks one level below the user for the provisioning container, accepting any CN
                // that contains "SSOProvisioning" in any case.
                search = LdapHelper.SearchLDAP(ldap, m_strDN, LDAP.LDAP_SCOPE_ONELEVEL, "(objectClass=*)", new string[] { "CN" }, false);
                IntPtr entry = LdapHelper.GetFirstEntry(ldap, search);
                strCN = string.Empty;
                bool bFoundParentHolder = false;
                while (entry != IntPtr.Zero)
                {
                    strCN = LdapHelper.GetValue(ldap, entry, "CN");
                    if (strCN.ToUpper().IndexOf("SSOProvisioning".ToUpper()) != -1)
                    {
                        bFoundParentHolder = true;
                        break;
                    }
                    entry = LdapHelper.GetNextEntry(ldap, entry);
                }
                // Not finding it becomes an exception so the catch below creates the container.
                if (bFoundParentHolder == false)
                {
                    throw new RepositoryConfigurationException(strParent);
                }
            }
            catch (Exception ex)
            {
                // Reached for a missing container or any search failure. An entry with objectClass
                // vGOSecret is added at strParent before the key search that follows.
                string strErr = ex.Message;
                System.Collections.Specialized.NameValueCollection pcol = new System.Collections.Specialized.NameValueCollection();
                pcol.Add("objectClass", "vGOSecret");
                LdapHelper.LdapAdd(ldap, strParent, pcol);
            }
            try
            {
                // Only vGOConfig entries typed KEYS directly under the container are considered.
                search = LdapHelper.SearchLDAP(ldap, strParent, LDAP.LDAP_SCOPE_ONELEVEL, "(&(objectClass=vGOConfig)(vGOConfigType=KEYS))", new string[] { "vGOConfigData" }, false);
                IntPtr entry = LdapHelper.GetFirstEntry(ldap, search);
                strCN = string.Empty;
                bool bFoundKeyHolder = false;
                byte[] arrKeyData = null;
                while (entry != IntPtr.Zero)
                {
                    strCN = LdapHelper.GetValue(ldap, entry, "vGOConfigData");
                    // Each non-empty entry overwrites arrKeyData, and the loop stops at the first
                    // whose KEYTYPE is "USER". E.g. entries TEMP then USER give the USER key,
                    // while TEMP entries alone leave the last one read.
                    if (strCN != string.Empty)
                    {
                        bFoundKeyHolder = true;
                        SSOData data = new SSOData(Guid.Empty, strCN);
                        arrKeyData = data.GetBytes("PublicKey");
                        string strKeyType = "";
                        if (data.Contains("KEYTYPE"))
                        {
                            strKeyType = data.GetString("KEYTYPE");
                        }
                        if (strKeyType == "USER")
                        {
                            break;
                        }
                    }
                    entry = LdapHelper.GetNextEntry(ldap, entry);
                }
                // Assigned before the check, so the cached key stays null until the catch replaces
                // it when nothing was found.
                m_arrPublicKey = arrKeyData;
                if (bFoundKeyHolder == false)
                {
                    throw new RepositoryConfigurationException(strParent);
                }
            }
            catch (Exception ex)
            {
                // Any failure to find or parse a key lands here and a fresh pair is generated. The
                // public key is cached, and both keys are stored as a TEMP entry so the next call
                // finds them. The generator is disposed only after storing.
                string strErr = ex.Message;
                PublicPrivateKeyGenerator ppkg = new PublicPrivateKeyGenerator();
                ppkg.GenerateNewKey();
                this.m_arrPublicKey = ppkg.PublicKey;
                this.StorePublicPrivateKey(strParent, ppkg.PublicKey, ppkg.PrivateKey);
                ppkg.Dispose();
            }
            return this.m_arrPublicKey;
        }

        /// <summary>
        /// Writes one vGOConfig entry typed KEYS, named by a new guid under strParent, with both
        /// keys and KEYTYPE "TEMP". It uses the shared ldap connection, which must already be open.
        /// </summary>
        protected override void StorePublicPrivateKey(string strParent, byte[] arrPublicKey, byte[] arrPrivateKey)
        {
            Guid guid = Guid.NewGuid();
            SSOData data = new SSOData();
            data.Guid = guid;
            data.Add("UID", guid.ToString());
            data.Add("MainSectionName", "ProvManager");
            data.Add("ResultCode", "KEYS");
            data.Add("KEYTYPE", "TEMP");
            data.Add("PublicKey", arrPublicKey, MAX_KEY_LENGTH);
            data.Add("PrivateKey", arrPrivateKey, MAX_KEY_LENGTH);
            System.Collections.Specialized.NameValueCollection pcol = new System.Collections.Specialized.NameValueCollection();

            pcol.Add("objectClass", "top");
            pcol.Add("objectClass", "vGOConfig");
            pcol.Add("CN", guid.ToString());
            // The KEYS type is what GetPublicKey searches for and what Instructions excludes.
            pcol.Add("vGOConfigType", "KEYS");
            pcol.Add("vGOConfigData", data.ToINIString());

            string strDN = "CN=" + guid.ToString() + "," + strParent;

            LdapHelper.LdapAdd(ldap, strDN, pcol);
        }

        public override string UserPath
        {
            // The DN passed at construction; null when the entry was not found.
            get { return m_strDN; }
        }


        /// <summary>
        /// Opens its own connection, lists vGOSecret entries beneath the user and builds an SSOData
        /// with an _APP_NAME value for each stored logon. A listing or read failure returns what
        /// was gathered so far.
        /// </summary>
        public override SSODataCollection Logons
        {
            get
            {
                IntPtr search = IntPtr.Zero;
                // This local hides the shared field, so reading Logons leaves the shared
                // connection untouched.
                IntPtr ldap = IntPtr.Zero;
                SSODataCollection _logons = new SSODataCollection();

                m_oStorage.Connect(out ldap);
                string[] arrSearchResult = null;
                try
                {
                    arrSearchResult = LdapHelper.GetDNList(ldap, this.m_strDN, "(objectClass=vGOSecret)", false);
                }
                catch (Exception e)
                {
                    string strErr = e.Message;
                    m_oStorage.Disconnect(ldap);
                    return _logons;
                }
                if (arrSearchResult.Length == 0)
                {
                    m_oStorage.Disconnect(ldap);
                    return _logons;
                }
                foreach (string strItem in arrSearchResult)
                {
                    search = LdapHelper.SearchLDAP(ldap, strItem, LDAP.LDAP_SCOPE_BASE, "(objectClass=*)", new string[0], false);
                    // A failed read ends the whole scan and returns the logons collected before
                    // it.
                    if (search == IntPtr.Zero)
                    {
                        m_oStorage.Disconnect(ldap);
                        return _logons;
                    }
                    string strCN = LdapHelper.GetValue(ldap, search, "CN");
                    // The sync-state and provisioning container entries are skipped by CN.
                    if (strCN == "SyncState" || strCN == "SSOProvisioning")
                        continue;
                    string strSecretData = LdapHelper.GetValue(ldap, search, "vGOSecretData");
                    // find out if this is a recycled secret object
                    // if deleted, strSecretData will be in the ini file format and the entire
                    // content will be a list of uids, formatted as [Deleted UIDs]
                    //
                    if (strSecretData.IndexOf(SECTION_DELETED_UIDS) > 0)
                        continue;

                    // Only text mentioning ConfigKey or ConfigName counts as a logon; its CN must
                    // be a Guid string because new Guid(strCN) throws otherwise.
                    if ((strSecretData.IndexOf("ConfigKey") >= 0) || (strSecretData.IndexOf("ConfigName") >= 0))
                    {
                        SSOData data = new SSOData(new Guid(strCN), strSecretData);
                        // Added before _APP_NAME is set; the same object is changed below, so the
                        // collected item carries the display name.
                        _logons.Add(data);
                        string key = data.GetString("ConfigKey");
                        string name = data.GetString("ConfigName");
                        string displayName = "";
                        // ConfigKey wins over ConfigName. The keys "*Other Webs", "*Mainframe" and
                        // "*Web Site" show the stored URL, and any other key is shown as is.
                        // ConfigName is used only when ConfigKey is null.
                        if (key != null)
                        {
                            if (key == "*Other Webs")
                            {
                                displayName = data.GetString("URL");
                            }
                            else if (key == "*Mainframe")
                            {
                                displayName = data.GetString("URL");
                            }
                            else if (key == "*Web Site")
                            {
                                displayName = data.GetString("URL");
                            }
                            else
                            {
                                displayName = key;
                            }
                        }
                        else if (name != null)
                        {
                            displayName = name;
                        }

                        // The application list is fetched once per logon; if fetching fails the
                        // list stays empty and every name gets the STR_LOCAL_APPS prefix.
                        string strPath = BaseStorage.AdjustUserPath(this.m_strDN);
                        ApplicationCollection appCol = new ApplicationCollection();
                        try
                        {
                            appCol = this.m_oStorage.GetApplicationList(strPath);
                        }
                        catch { }
                        bool found = false;
                        foreach (Application app in appCol)
                        {
                            // Case-insensitive, e.g. "PAYROLL" matches an application named
                            // "Payroll".
                            if (app.Name.ToUpper().Equals(displayName.ToUpper()))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            // E.g. a key "Payroll" not found among the applications becomes
                            // STR_LOCAL_APPS + "Payroll".
                            displayName = STR_LOCAL_APPS + displayName;
                        }
                        data.Add("_APP_NAME", displayName);
                    }
                }
                m_oStorage.Disconnect(ldap);
                return _logons;
            }
        }

        /// <summary>
        /// Reads every non-KEYS vGOConfig entry under the provisioning container into SSOData items
        /// tagged with vGOConfigType and PM_SORT_DATE. Entries that fail to parse are skipped
        /// rather than ending the list.
        /// </summary>
        public override SSODataCollection Instructions
        {
            get
            {
                SSODataCollection instructions = new SSODataCollection();
                string strProvisioningAgent = "CN=SSOProvisioning," + m_strDN;

                IntPtr search = IntPtr.Zero;
                IntPtr ldap = IntPtr.Zero;
                m_oStorage.Connect(out ldap);

                string strSearchResult = string.Empty;
                string strInstructionID = string.Empty;
                string strInstructionType = string.Empty;
                int iEntryCount = 0;

                // One-level scope returns only the container's direct children.
                search = LdapHelper.SearchLDAP(ldap, strProvisioningAgent, LDAP.LDAP_SCOPE_ONELEVEL, "(&(objectClass=vGOConfig)(!(vGOConfigType=KEYS)))", null, false);
                iEntryCount = LdapHelper.GetEntryCount(ldap, search);
                // No entries yields an empty collection, with the connection released first.
                if (iEntryCount == 0)
                {
                    m_oStorage.Disconnect(ldap);
                    return instructions;
                }

                IntPtr entry = LdapHelper.GetFirstEntry(ldap, search);
                strSearchResult = string.Empty;

                while (entry != IntPtr.Zero)
                {
                    try
                    {
                        strInstructionID = LdapHelper.GetValue(ldap, entry, "CN");
                        strInstructionType = LdapHelper.GetValue(ldap, entry, "vGOConfigType");
                        strSearchResult = LdapHelper.GetValue(ldap, entry, "vGOConfigData");

                        SSOData item = new SSOData(new Guid(strInstructionID), strSearchResult);
                        item.Add("vGOConfigType", strInstructionType);
                        try
                        {
                            // EXECUTIONTIME must match this pattern exactly: four-digit year,
                            // dashes, a space, colons, three-digit milliseconds and a trailing Z.
                            // Anything else, or a missing value, falls back to the current UTC
                            // time. The "u" format writes a sortable UTC string.
                            DateTime executionTime = DateTime.ParseExact(
                                item.GetString("EXECUTIONTIME"), "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'",
                                null);
                            item.Add("PM_SORT_DATE", executionTime.ToString("u"));
                        }
                        catch
                        {
                            item.Add("PM_SORT_DATE", DateTime.UtcNow.ToString("u"));
                        }
                        try
                        {
                            DateTime creationTime = DateTime.ParseExact(
                                item.GetString("CREATIONTIME"), "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'",
                                null);
                            // A value from CREATIONTIME is added under the same key after the
                            // EXECUTIONTIME one, with the same current-time fallback.
                            item.Add("PM_SORT_DATE", creationTime.ToString("u"));
                        }
                        catch
                        {
                            item.Add("PM_SORT_DATE", DateTime.UtcNow.ToString("u"));
                        }
                        instructions.Add(item);
                        entry = LdapHelper.GetNextEntry(ldap, entry);
                    }
                    catch
                    {
                        // The loop also advances on failure, so a bad entry, such as one whose CN
                        // is not a Guid, is skipped.
                        entry = LdapHelper.GetNextEntry(ldap, entry);
                    }
                }
                m_oStorage.Disconnect(ldap);
                return instructions;
            }
        }
        /// <summary>
        /// Scans the container's children for a CN equal to the guid's default string form,
        /// compared case-sensitively. No children, or no match, raises EntryNotFoundException after
        /// the connection is released.
        /// </summary>
        public override SSOData ReadInstruction(Guid instruction_id)
        {
            IntPtr search = IntPtr.Zero;
            IntPtr ldap = IntPtr.Zero;
            string strSearchResult = string.Empty;
            string strInstructionID = string.Empty;
            SSOData ssoData = null;
            m_oStorage.Connect(out ldap);
            string strProvisioningAgent = "CN=SSOProvisioning," + m_strDN;
            int iEntryCount = 0;

            search = LdapHelper.SearchLDAP(ldap, strProvisioningAgent, LDAP.LDAP_SCOPE_ONELEVEL, "(objectClass=*)", new string[] { "CN", "vGOConfigData" }, false);
            iEntryCount = LdapHelper.GetEntryCount(ldap, search);
            if (iEntryCount == 0)
            {
                m_oStorage.Disconnect(ldap);
                throw new EntryNotFoundException();
            }
            IntPtr entry = LdapHelper.GetFirstEntry(ldap, search);
            while (entry != IntPtr.Zero)
            {
                strInstructionID = LdapHelper.GetValue(ldap, entry, "CN");
                if (instruction_id.ToString().Equals(strInstructionID))
                {
                    strSearchResult = LdapHelper.GetValue(ldap, entry, "vGOConfigData");
                    ssoData = new SSOData(instruction_id, strSearchResult);
                    break;
                }
                entry = LdapHelper.GetNextEntry(ldap, entry);
            }
            m_oStorage.Disconnect(ldap);

            // entry is non-zero only when the loop broke on a match.
            if (entry == IntPtr.Zero)
            {
                throw new EntryNotFoundException();
            }
            return ssoData;
        }

        /// <summary>
        /// Uses the shared ldap field. Any non-success code or exception from the delete becomes
        /// EntryNotFoundException, and the connection is released in finally.
        /// </summary>
        public override void CancelInstruction(Guid instruction_id)
        {
            this.m_oStorage.Connect(out ldap);
            string strDN = "CN=" + instruction_id.ToString() + "," + "CN=SSOProvisioning," + this.m_strDN;
            try
            {
                int iRetCode = LdapHelper.LdapDelete(ldap, strDN);
                if (iRetCode != LdapHelper.LDAP_SUCCESS)
                {
                    throw new EntryNotFoundException();
                }
            }
            catch (Exception ex)
            {
                string str = ex.Message;
                throw new EntryNotFoundException();
            }
            finally
            {
                this.m_oStorage.Disconnect(ldap);
            }
        }

        /// <summary>
        /// Removes everything beneath the user before the user entry itself, since an LDAP delete
        /// succeeds only on entries without children; m_bExists is cleared whatever the deletes
        /// returned.
        /// </summary>
        public override void Delete()
        {
            this.m_oStorage.Connect(out this.ldap);
            Delete(this.m_strDN);
            LdapHelper.LdapDelete(this.ldap, this.m_strDN);
            m_bExists = false;
            this.m_oStorage.Disconnect(this.ldap);
        }

        /// <summary>
        /// Depth-first: each listed DN has its children removed before it is deleted; a listing
        /// failure or an empty list ends that branch without error.
        /// </summary>
        private void Delete(string strPath)
        {
            string[] strSearchResult;
            try
            {
                strSearchResult = LdapHelper.GetDNList(ldap, strPath, "(objectClass=*)", false);
            }
            catch (Exception e)
            {
                string strErr = e.Message;
                return;
            }
            if (strSearchResult.Length == 0)
            {
                return;
            }
            foreach (string strItem in strSearchResult)
            {
                Delete(strItem);
                LdapHelper.LdapDelete(ldap, strItem);
            }
        }
    }
    #endregion

    #region NovellLdapUser [public]
    public class NovellLdapUser : SunOneUser
    {
        public NovellLdapUser(DirectoryEntry entry, BaseStorage storage)
            : base(entry, storage)
        {
            // Always throws; only the DN-based constructor gives a usable user, whose work is all
            // done by SunOneUser.
            throw new RepositoryConfigurationException("DirectoryEntry object not supported.");
        }

        public NovellLdapUser(string strID, string strDN, BaseStorage storage)
            : base(strID, strDN, storage)
        {
        }
    }
    #endregion
}
