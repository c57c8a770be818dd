/*
 * Provides an LDAP storage class for the directory type set in its constructor, plus its user
 * class, on top of BaseLdapStorage. The constructor loads registry settings and settles the bind
 * account and the People container. CreateUser binds as that account and adds a per-user container
 * with orclaci access values. GetUser and IsValidUser build names the same way: any name other
 * than the root account is completed with CheckUsersDir. The user class leaves all instruction and
 * logon work to SunOneUser.
 */
using Dorvinor.Provisioning.Resources;
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Security.Cryptography;

namespace Dorvinor.Provisioning.Storage
{
    #region OracleLdapStorage [public]
    public class OracleLdapStorage : BaseLdapStorage, IStorage
    {
        private string strStoragePath;

        /// <summary>
        /// InitStorage and InitLocalValues run before m_strAdUser and m_strRootDN are read below,
        /// so this order must be kept.
        /// </summary>
        public OracleLdapStorage(RegistryValueCollection oValues, ConnectAsId asId)
        {
            this.m_DirectoryType = DirectoryType.OracleInternetDirectory;
            m_chSpecial = InvalidChars.ToCharArray();
            m_chInvalid = new char[] { '=', '\\' };

            // Assigned through the class name, so it is shared by every BaseStorage instance and
            // the most recently constructed storage decides it.
            BaseStorage.m_DirName = "OracleID";
            strStoragePath = @"Storage\OracleID\";

            if (oValues == null)
            {
                oValues = RegistryNodeCollection.Instance.GetMachineValues();
            }
            BaseLdapStorage.LdapValues val = new BaseLdapStorage.LdapValues();
            InitStorage(oValues, strStoragePath, ref val);
            this.InitLocalValues(val);

            // Without a configured bind account, the caller's ConnectAsId is used instead, its
            // name completed with the users directory unless it names the root account.
            if (string.IsNullOrEmpty(this.m_strAdUser))
            {
                this.m_strAdUser = GetFullUserName(asId.usrName, true);
                this.m_strAdPass = asId.usrPass;
            }
            // All user containers live under this DN, e.g. root "o=corp" gives "ou=People,o=corp".
            this.m_strPeopleDN = "ou=People," + this.m_strRootDN;
        }

        /// <summary>
        /// Templates for orclaci values, with {0} receiving a DN. The ALLOWME pair gives the user's
        /// own entry add, browse and delete plus full attribute access. The ALLOWGROUP pair gives
        /// the same to a group, and the DENYALL pair gives everyone else nothing.
        /// </summary>
        const string ORCLACI_ENTRY_ALLOWME = "access to entry by dn=\"{0}\" BindMode=\"Simple\" (add,browse,delete)";
        const string ORCLACI_ATTR_ALLOWME = "access to attr=(*) by dn=\"{0}\" BindMode=\"Simple\" (read,write,search,compare)";
        const string ORCLACI_ENTRY_ALLOWGROUP = "access to entry by group=\"{0}\" BindMode=\"Simple\" (add,browse,delete)";
        const string ORCLACI_ATTR_ALLOWGROUP = "access to attr=(*) by group=\"{0}\" BindMode=\"Simple\" (read,write,search,compare)";
        const string ORCLACI_ENTRY_DENYALL = "access to entry by * (none)";
        const string ORCLACI_ATTR_DENYALL = "access to attr=(*) by * (none)";
        /// <summary>
        /// Compared case-insensitively; the root account skips users-directory completion and the
        /// group lookup.
        /// </summary>
        string ORACLE_ROOT = "orcladmin";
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
            // Splitting on single spaces and joining the pieces drops every space, e.g. "cn=user1,
            // o=corp" becomes "cn=user1,o=corp"; a name with no space is kept as passed,
            // untrimmed.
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

            // Oracle will add to everyone group
            string[] arrTok = strLdapName.Split(new char[] { '=' });
            // Needs at least one '=' or index 1 throws IndexOutOfRangeException; "cn=orcladmin"
            // yields "orcladmin" and is accepted without a directory lookup.
            if (string.Compare(arrTok[1].Trim(), this.ORACLE_ROOT, true) == 0)
            {
                return true;
            }

            // Any other user must appear in the group's uniquemember values.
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

            // The People container must already exist; its absence is treated as a configuration
            // problem before any bind.
            if (!this.DirectoryEntryExists(m_strServerQualified + m_strPeopleDN))
            {
                throw new RepositoryConfigurationException();
            }
            // strContainer is the relative name placed under m_strPeopleDN; strUserDirectory puts
            // the same name under the CheckUsersDir result and becomes the subject DN of the
            // user's own access values.
            string strContainer = "CN=" + GetUserContainerName(username, m_bPrependDomain);
            string strUserDirectory = "CN=" + GetUserContainerName(username, m_bPrependDomain) + "," + this.CheckUsersDir(username);

            // Binds as the configured account; the resolved host, qualified host and port then
            // replace this instance's cached values.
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
                pcol.Add("CN".ToLower(), GetUserContainerName(username, m_bPrependDomain).ToLower());
                // Specify ACI:Allow the new user owner rights
                string strAccessRights = string.Format(ORCLACI_ENTRY_ALLOWME, strUserDirectory);
                string strAttrRights = string.Format(ORCLACI_ATTR_ALLOWME, strUserDirectory);
                // NameValueCollection.Add keeps every value for a repeated key, so orclaci is sent
                // as a multi-valued attribute.
                pcol.Add("orclaci", strAccessRights);
                pcol.Add("orclaci", strAttrRights);
                // Specify ACI:Allow those in the vGO Administration group administrative rights
                if (!string.IsNullOrEmpty(m_strGroupDN))
                {
                    // Group rights are added only when a group DN is configured.
                    strAccessRights = string.Format(ORCLACI_ENTRY_ALLOWGROUP, m_strGroupDN);
                    strAttrRights = string.Format(ORCLACI_ATTR_ALLOWGROUP, m_strGroupDN);
                    pcol.Add("orclaci", strAccessRights);
                    pcol.Add("orclaci", strAttrRights);
                }
                // Specify ACI:Deny all users all rights
                pcol.Add("orclaci", ORCLACI_ENTRY_DENYALL);
                pcol.Add("orclaci", ORCLACI_ATTR_DENYALL);

                // Values go out in allow-user, allow-group, deny-all order.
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
            return new OracleLdapUser(username, strContainer + "," + m_strPeopleDN, this);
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

            string strContainer = "CN=" + EscapeUserName(m_strContainerName) + "," + this.m_strPeopleDN;
            // Nothing is checked here; a missing entry shows up as m_bExists false on the returned
            // user rather than as an exception.
            return new OracleLdapUser(username, strContainer, this);
        }

        /// <summary>
        /// Returns the path from the first "o=", or failing that the first "dc=". The search
        /// ignores case, but the original text is cut. E.g. "ou=People,dc=corp,dc=com" gives
        /// "dc=corp,dc=com"; a path with neither yields an empty string.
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
            // throwing; the bind is dropped at once and the completed name is returned.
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
            // Taken from configuration, unlike the sibling storage class, which fixes it to "CN".
            return this.m_strUserPrepend;
        }

        private string GetFullUserName(string strName, bool fAnonymous)
        {
            // Only the root account itself (its first RDN value, e.g. "cn=orcladmin") is used as given.
            string[] arrRdn = strName.Split(',')[0].Split('=');
            // Uses the last '=' token of the first RDN, so "cn=user1" gets ",<CheckUsersDir
            // result>" appended while "cn=orcladmin" or a bare "orcladmin" stays unchanged.
            if (string.Compare(arrRdn[arrRdn.Length - 1].Trim(), ORACLE_ROOT, true) != 0)
            {
                strName = strName + "," + this.CheckUsersDir(strName, fAnonymous);
            }
            return strName;
        }

        private string GetFullUserName(string strName)
        {
            // Used for password checks, passing false for fAnonymous.
            return GetFullUserName(strName, false);
        }
    }
    #endregion

    #region OracleLdapUser [public]
    public class OracleLdapUser : SunOneUser
    {
        public OracleLdapUser(DirectoryEntry entry, BaseStorage storage)
            : base(entry, storage)
        {
            // Construction from a DirectoryEntry always ends in RepositoryConfigurationException;
            // only the DN-based constructor yields a usable user.
            throw new RepositoryConfigurationException("DirectoryEntry object not supported.");
        }

        public OracleLdapUser(string strID, string strDN, BaseStorage storage)
            :
            base(strID, strDN, storage)
        {
        }
    }
    #endregion
}
