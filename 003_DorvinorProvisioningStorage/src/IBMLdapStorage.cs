using System;
using System.Collections.Specialized;
using System.DirectoryServices;

using Dorvinor.Provisioning.Resources;


namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// Tivoli Directory Server storage that creates user entries under ou=People with aclEntry
    /// rules.
    /// </summary>
    public class IBMLdapStorage : BaseLdapStorage, IStorage
    {
        #region Private Members

        // Constants for valid access control entries
        private const string ACLENTRY_DENYALL = "group:cn=anybody:object:deny:ad:normal:deny:rwsc:sensitive:deny:rwsc:critical:deny:rwsc:system:deny:rsc:restricted:deny:rwsc";
        private const string ACLENTRY_ALLOWAUTH = "group:cn=authenticated:object:grant:ad:normal:grant:rwsc:sensitive:grant:rwsc:critical:grant:rwsc:system:grant:rsc:restricted:grant:rwsc";
        /// <summary>
        /// $NAME is replaced with the user's UID DN, which gives that user access to their own
        /// entry.
        /// </summary>
        private const string ACLENTRY_ALLOWME = "access-id:$NAME:object:grant:ad:normal:grant:rwsc:sensitive:grant:rwsc:critical:grant:rwsc:system:grant:rsc:restricted:grant:rwsc";
        private const string ACLENTRY_ALLOWGROUP = "group:$NAME:object:grant:ad:normal:grant:rwsc:sensitive:grant:rwsc:critical:grant:rwsc:system:grant:rsc:restricted:grant:rwsc";

        // Constants for valid AclProperty values
        private const string ACLPROPAGATE = "aclPropagate";
        private const string ACLPROPAGATE_TRUE = "true";

        // Constant for LDAP Authenticated Users (used to ACL the userPassword attribute)
        private const string LDAP_AUTHENTICATED_USERS = "cn=authenticated";
        private const string LDAP_ALL_USERS = "cn=anybody";

        // The storage path for this container
        private string strStoragePath;
        #endregion

        private string IBM_ROOT = "root";
        #region Constructors

        public IBMLdapStorage(RegistryValueCollection oValues, ConnectAsId asId)
            : base()
        {
            m_DirectoryType = DirectoryType.TivoliDirectoryServer;
            m_chSpecial = InvalidChars.ToCharArray();
            m_chInvalid = new char[] { '=', '\\' };
            BaseStorage.m_DirName = "IBMTivoli";
            strStoragePath = "Storage\\IBMTivoli\\";
            BaseLdapStorage.LdapValues ldapUserCredentials;

            if (oValues == null)
            {
                // With no values passed, the machine-wide registry values are used.
                oValues = RegistryNodeCollection.Instance.GetMachineValues();

            }

            ldapUserCredentials = new BaseLdapStorage.LdapValues();
            InitStorage(oValues, strStoragePath, ref ldapUserCredentials);

            InitLocalValues(ldapUserCredentials);

            // Falls back to the connecting identity's credentials only when the stored admin user
            // is empty.
            if (string.IsNullOrEmpty(m_strAdUser))
            {
                m_strAdUser = GetFullUserName(asId.usrName, true);
                m_strAdPass = asId.usrPass;

            }

            // Set a fully qualified people DN here for convenience
            m_strPeopleDN = "ou=People," + m_strRootDN;

        }

        #endregion

        #region IStorage Members
        public IUser CreateUser(string username)
        {
            m_strUserName = username;
            // The People container must already exist; creation never builds it.
            if (!DirectoryEntryExists(m_strServerQualified + m_strPeopleDN))
            {
                throw new RepositoryConfigurationException();
            }

            string strUserCN = string.Format("{0}={1}", "CN",
                                                    GetUserContainerName(username, m_bPrependDomain));


            string strUserUID = string.Format("{0}={1},{2}", "UID", GetUserContainerName(username, m_bPrependDomain),
                                                                            CheckUsersDir(username));

            // Opens a fresh connection for each call; every exit path below disconnects it.
            BaseStorage.Server server = BaseStorage.ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
            IntPtr hDir = server.intPtr;
            m_strServerQualified = server.strServerQualified;
            m_strServer = server.strServer;
            m_nPort = server.iPort;

            int ldapResult = 0;
            try
            {
                NameValueCollection nvc = new NameValueCollection();

                // remember every single call back into the PUI is case sensitive...
                nvc.Add("objectClass", "top");
                nvc.Add("objectClass", "vGOUserData");
                // The cn value is lower-cased, along with the attribute name.
                nvc.Add("CN".ToLower(), GetUserContainerName(username, m_bPrependDomain).ToLower());

                //Note- to prevent security errors, we must allow the username to the aclEntry
                //Note- this is so the user may only access his own password repository
                string strAllowThisUserAclEntry = ACLENTRY_ALLOWME.Replace(TOKEN_NAME, strUserUID);
                nvc.Add("aclEntry", strAllowThisUserAclEntry);


                // we exercise a level of paranoia here
                // if the user is allocated to an ApplicationGroup, allow access 
                // to the container by group members
                if (m_strGroupDN != string.Empty)
                {
                    string strGroupAclEntry = ACLENTRY_ALLOWGROUP.Replace(TOKEN_NAME, m_strGroupDN);
                    nvc.Add("aclEntry", strGroupAclEntry);
                }
                else
                {
                    // no group DN = no ACL to allow group nested inheritance
                    nvc.Add("aclEntry", ACLENTRY_DENYALL);
                }

                // always propogate down - this is vital!
                nvc.Add(ACLPROPAGATE, ACLPROPAGATE_TRUE);

                // attempt to create the user
                ldapResult = LdapHelper.LdapAdd(hDir, strUserCN + ',' + m_strPeopleDN, nvc);

                if (ldapResult == LDAP.LDAP_ALREADY_EXIST)
                {
                    throw new UserAlreadyExistsException();
                }
                if (ldapResult != LdapHelper.LDAP_SUCCESS)
                {
                    throw new LDAPException();
                }
            }
            catch (Exception)
            {
                LdapHelper.Disconnect(hDir);

                if (ldapResult == LDAP.LDAP_ALREADY_EXIST)
                {
                    throw new UserAlreadyExistsException();
                }

                throw new LDAPException();
            }

            LdapHelper.Disconnect(hDir);
            return new IBMLdapUser(username, strUserCN + ',' + m_strPeopleDN, this);
        }
        public IUser GetUser(string username)
        {
            CheckUsersDir(username);

            GetUserBase(username);


            // The DN is built from m_strContainerName, which GetUserBase is expected to set.
            string strDN = "CN=" + EscapeUserName(m_strContainerName) + "," + m_strPeopleDN;
            return new IBMLdapUser(username, strDN, this);
        }
        #endregion

        #region Overridables

        public override string GetNamingContextFromPath(string strPath)
        {

            /// The service path is the LDAP abstract path to the service entry
            /// The naming context is determined by the end of service path
            string strNamingContext = string.Empty;


            // test to see if this is an O-type naming context
            int nIndex = strPath.ToLower().IndexOf("o=");
            if (nIndex == -1)
            {
                // now check to see if this is a DC-type naming context
                nIndex = strPath.ToLower().IndexOf("dc=");
                if (nIndex == -1)
                {
                    // no smart way of doing this
                    return strNamingContext;
                }
            }

            strNamingContext = strPath.Substring(nIndex);
            return strNamingContext;

        }

        public override string IsValidUser(string strNameIn, string strPass)
        {

            string strName = GetFullUserName(strNameIn);
            // Validation here consists only of opening and closing a connection with the given
            // credentials.
            BaseStorage.Server server = BaseStorage.ConnectToServer(m_Server, strName, strPass, m_bUseSSL);
            IntPtr h = server.intPtr;

            LdapHelper.Disconnect(h);
            return strName;
        }
        #endregion
        #region Helpers


        private string GetFullUserName(string strName, bool fAnonymous)
        {

            string strRoot = IBM_ROOT.ToUpper();
            // Upper-cased so the root check matches regardless of case; the returned name is
            // upper-case too.
            strName = strName.ToUpper();
            // check to see if the username is the root itself (its first RDN value)
            string[] arrRdn = strName.Split(',')[0].Split('=');
            if (arrRdn[arrRdn.Length - 1].Trim() != strRoot)
            {

                strName = string.Format("{0},{1}", strName, CheckUsersDir(strName, fAnonymous));
            }

            return strName;

        }
        private string GetFullUserName(string strName)
        {
            return GetFullUserName(strName, false);
        }
        #endregion
        #region IValidation
        public bool IsValidGroup(string strName, string strGroup)
        {
            string strFilteredName = "";
            String strLowerName = strName.ToLower().Trim();
            string[] arrWords;
            // Spaces are removed only when the name contains one; the lower-cased form is used
            // only in that case.
            arrWords = strLowerName.Split(' ');
            if (arrWords.Length > 1)
            {
                foreach (string token in arrWords)
                {
                    strFilteredName += token;
                }
            }
            else
            {
                strFilteredName = strName;
            }

            string[] arrParts;
            // Expects "attr=value"; a name without '=' makes index 1 out of range.
            arrParts = strFilteredName.Split('=');
            // A root user counts as being in any group.
            if (string.Compare(arrParts[1].Trim(), IBM_ROOT, true) == 0)
            {
                return true;
            }
           
            return base.IsValidLdapGroup(strFilteredName, strGroup, "member");

           
        }
        #endregion
    }
}
