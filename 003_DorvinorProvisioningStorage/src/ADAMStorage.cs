/*
 * Stores provisioning users in an LDAP directory through System.DirectoryServices, below a People
 * container under a root DN read from registry values. The constructor logs the configured account
 * on to get a Windows identity, then reads server, root and flag settings. Search builds an LDAP
 * filter from the criteria. It groups the returned user, secret and config entries by their parent
 * user path into ADAMUser objects, then keeps only users that hold every required application. The
 * other members create users and grant them rights, read applications from an entlist entry or
 * from CO config entries, and check setup, credentials and rights; after each connect, the caller
 * disconnects and undoes the impersonation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Resources;
using System.DirectoryServices;
using Dorvinor.Provisioning.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.IO;

namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// One instance keeps changing state: server fields, impersonation context, the last container
    /// name and the search counters. Calls on the same instance therefore depend on each other's
    /// side effects.
    /// </summary>
    public class ADAMStorage : BaseStorage, IStorage
    {
        #region  PublicMembers
        #endregion
        #region InternalMembers
        /// <summary>
        /// Registry key prefix. Each setting that InitStorage reads is this prefix plus a name such
        /// as Server, Root or UseCO.
        /// </summary>
        const string ADAM_PATH = @"Storage\ADAM\";

        /// <summary>
        /// These counters are reset at the start of each Search. FindUserList and ExtendUserList
        /// then count results seen, users, logons, pending instructions and skipped entries.
        /// </summary>
        private int iUserCount;
        private int iLogonCount;
        private int iPendingCount;
        private int iResultCount;
        private int iGarbageCount;

        #endregion
        #region ProtectedMembers
        /// <summary>
        /// Host of the first configured server. ConnectToDirectory replaces it with whichever
        /// server it actually connected to.
        /// </summary>
        protected string m_strServer;
        protected string m_strServerQualified;
        protected int m_nPort;
        /// <summary>
        /// Root DN from the Root registry value. It is the default search path for
        /// GetApplicationList and the entry that IsValidSetup and IsValidUser check.
        /// </summary>
        protected string m_strRootDN;
        /// <summary>
        /// "ou=People," followed by the root DN. Each user entry is created and searched directly
        /// below it.
        /// </summary>
        protected string m_strPeopleDN;
		/// <summary>
		/// GetUserBase sets this as a side effect and GetUser reads it right after. It holds only
		/// the last user looked up, so those two steps must stay together.
		/// </summary>
		protected string m_strContainerName;
        /// <summary>
        /// List of configured servers. Both connect helpers pass it to the base class, which picks
        /// the server to use.
        /// </summary>
        protected System.Collections.ArrayList m_Server;
        /// <summary>
        /// When on, GetApplicationList gathers applications from config entries under m_strCODN
        /// instead of reading the entlist entry. A RoleGroup value of "1" forces it on.
        /// </summary>
        protected bool m_bUseCO = false;
        /// <summary>
        /// When off, GetRightsCollection returns null and GetDeleteUserRight returns true without
        /// touching the directory.
        /// </summary>
        protected bool m_bRoleGroup = false;
        /// <summary>
        /// DN under which all CO and rights searches run. It is left empty when reading the RootCO
        /// value throws.
        /// </summary>
        protected string m_strCODN = string.Empty;
        protected string m_strAdUser;
        protected string m_strAdPass;
        /// <summary>
        /// Identity built from the LogonUser token. Each ConnectToDirectory call impersonates it.
        /// </summary>
        protected WindowsIdentity m_uWho;
        /// <summary>
        /// Holds the most recent impersonation, replaced by each connect. Callers undo it through
        /// this field.
        /// </summary>
        protected WindowsImpersonationContext m_uImpersonated;
        /// <summary>
        /// Receives the token from LogonUser; PrepIdentity zeroes it first.
        /// </summary>
        protected IntPtr tokenHandle = new IntPtr(0);

        #endregion

        #region ConstructorsInitialization
 
        #region Destructor
        #endregion
        /// <summary>
        /// Win32 imports for logging the account on and for closing or duplicating token handles.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern Boolean CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns false on failure. SetLastError lets PrepIdentity read the Win32 error code
        /// afterwards.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
              string lpszUsername,
              string lpszDomain,
              string lpszPassword,
              int dwLogonType,
              int dwLogonProvider,
              ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static bool DuplicateToken(IntPtr ExistingTokenHandle,
            int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);


        /// <summary>
        /// Logs the account on before any setting is read, so a bad account fails construction
        /// before any registry value is used. A null oValues falls back to the machine's registry
        /// values.
        /// </summary>
        public ADAMStorage(RegistryValueCollection oValues, ConnectAsId asId)
            : base()
        {
			m_strPeopleDN = string.Empty;
			m_strContainerName = "";
            m_Server = new ArrayList();
            m_strAdUser = asId.usrName;
            m_strAdPass = asId.usrPass;
            // Accessed through the type name, so this is a static field and the value applies
            // across BaseStorage instances, not just this one.
            BaseStorage.m_DirName = "ADAM";
            if (oValues == null)
                oValues = RegistryNodeCollection.Instance.GetMachineValues();
            // The last backslash part is the user name, and the first part is the domain when
            // there is more than one part. For example, corp\svc logs on svc in domain corp, while
            // a bare svc passes a null domain.
            string[] endUser = m_strAdUser.Split('\\');
            PrepIdentity(endUser[endUser.Length - 1], m_strAdPass, endUser.Length > 1 ? endUser[0] : null);
            InitStorage(oValues);
        }

        /// <summary>
        /// Server, Root and PrependDomain are read without a catch, so a failure there propagates
        /// out of the constructor. UseCO, RoleGroup and RootCO fall back to false, false and empty
        /// when reading throws. Each flag is on only when its value is exactly "1".
        /// </summary>
        private void InitStorage(RegistryValueCollection oValues)
        {
            string strPath;
            string strValue;
            
			ServerCollection oSC;

            oSC = GetServers(ADAM_PATH + "Server",oValues);
            m_Server = oSC.ServerArrayList();
            if (oSC.Count > 0)
            {
                this.m_strServer = oSC[0].strServer;
                this.m_nPort = oSC[0].iPort;
            }

			this.m_strServerQualified = @"LDAP://" + m_strServer + ":" + m_nPort.ToString() + "/";

            strPath = ADAM_PATH + @"Root";
            this.m_strRootDN = GetRegistryValue(strPath, oValues);
            // For example, root "o=corp" gives "ou=People,o=corp".
            this.m_strPeopleDN = @"ou=People," + this.m_strRootDN;

            strPath = ADAM_PATH + @"PrependDomain";
            strValue = GetRegistryValue(strPath, oValues);
            // m_bPrependDomain is inherited from the base class. Here it controls both how names
            // are split into user and domain and whether container names get a domain prefix.
            this.m_bPrependDomain = (strValue == "1");

            try
            {
                strPath = ADAM_PATH + @"UseCO";
                strValue = GetRegistryValue(strPath, oValues);
                this.m_bUseCO = (strValue == "1");
            }
            catch (Exception)
            {
                m_bUseCO = false;
            }

            try
            {
                strPath = ADAM_PATH + @"RoleGroup";
                strValue = GetRegistryValue(strPath, oValues);
                this.m_bRoleGroup = (strValue == "1");
                // This runs after UseCO is read, so RoleGroup "1" turns CO on even when UseCO is
                // "0". Swapping the two blocks would lose that override.
                if (this.m_bRoleGroup)
                    m_bUseCO = true;
            }
            catch (Exception)
            {
                m_bRoleGroup = false;
            }

            try
            {
                strPath = ADAM_PATH + @"RootCO";
                this.m_strCODN = GetRegistryValue(strPath, oValues);
            }
            catch (Exception)
            {
                this.m_strCODN = string.Empty;
            }
        }

        /// <summary>
        /// Logs the account on interactively with the default provider and wraps the resulting
        /// token in a WindowsIdentity for later impersonation. If the logon fails, the Win32 error
        /// code from that call becomes a Win32Exception.
        /// </summary>
        private void PrepIdentity(string strUser, string strPassword, string strDomain)
        {
            try
            {
                this.tokenHandle = IntPtr.Zero;
                const int LOGON32_LOGON_INTERACTIVE = 2;
                const int LOGON32_PROVIDER_DEFAULT = 0;

                bool returnValue = LogonUser(strUser, strDomain, strPassword, 
                           LOGON32_LOGON_INTERACTIVE,LOGON32_PROVIDER_DEFAULT ,ref this.tokenHandle);
                
                if (!returnValue)
                {
                    // Read right after the failed call; later API calls on this thread could
                    // overwrite the last error.
                    int ret = Marshal.GetLastWin32Error();

                    throw new System.ComponentModel.Win32Exception(ret);
                }
                
                this.m_uWho = new WindowsIdentity(this.tokenHandle);
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        #endregion

        #region IStorage Members

        /// <summary>
        /// Adds a user entry CN=&lt;container name&gt; under People, commits it, grants the user
        /// rights on it, and returns an ADAMUser over that entry. If granting rights fails, the new
        /// entry and its subtree are deleted, errors from the delete are ignored, and the original
        /// exception is thrown. A missing People entry raises RepositoryConfigurationException
        /// before anything is written.
        /// </summary>
        public IUser CreateUser(string username)
        {
			if (DirectoryEntryExists(m_strServerQualified + this.m_strPeopleDN) == false)
				throw new RepositoryConfigurationException();

            // The container name may carry a domain prefix and a sAMAccountName substitution; see
            // GetUserContainerName.
            string strUserDN = "CN=" + this.GetUserContainerName(username, m_bPrependDomain);

			DirectoryEntry peopleRoot = new DirectoryEntry(m_strServerQualified + this.m_strPeopleDN);
            // Nothing is written to the directory until CommitChanges runs.
            DirectoryEntry nodeUser = peopleRoot.Children.Add(strUserDN, "vGOUserData");
			try
			{
				nodeUser.CommitChanges();
			}
			catch (System.Runtime.InteropServices.COMException exc)
			{
				// Only this one COM error code becomes UserAlreadyExistsException; any other
				// COMException from the commit is thrown on as it is.
				if (exc.ErrorCode == LDAP.ADS_ALREADY_EXIST)
				{
					throw new UserAlreadyExistsException();
				}
				throw;
			}
			nodeUser.Close();

            try
            {
                // The object DN is relative: CN=name,ou=People,root with no LDAP prefix. The
                // overload adds the current server and port.
                GrantRightsToUser(GetDomainUsername(username, this.m_bPrependDomain), strUserDN + "," + this.m_strPeopleDN);
            }
            catch (Exception exc)
            {
                try
                {
                    peopleRoot.Children.Find(strUserDN).DeleteTree();
                }
                catch 
                {
                }
                peopleRoot.Close();
                throw  exc;
            }
            peopleRoot.Close();
            // The child is found again through the People entry after Close, and the ADAMUser
            // wraps that fresh entry.
            nodeUser = peopleRoot.Children.Find(strUserDN, "vGOUserData");

            return new ADAMUser(nodeUser, this);
        }

        public IUser GetUser(string username)
        {
            // The return value is ignored here. The call is made for its side effect of setting
            // m_strContainerName, which the next line reads.
            GetUserBase(username);
            string strUserDN = this.m_strServerQualified + "CN=" + this.m_strContainerName + "," + this.m_strPeopleDN;
            DirectoryEntry nodeUser = new DirectoryEntry(strUserDN);
            return new ADAMUser(nodeUser, this);
        }

        /// <summary>
        /// Both branches return the People DN. A non-empty name also refreshes m_strContainerName
        /// as a side effect.
        /// </summary>
        public override string GetUserRoot(string username)
        {
            if (string.IsNullOrEmpty(username))
                return this.m_strPeopleDN;
            return GetUserBase(username);
		}

        private string GetUserBase(string user)
        {
            this.m_strContainerName = this.GetUserContainerName(user, this.m_bPrependDomain);
            return this.m_strPeopleDN;
        }



        private String GetDirectoryParent(String strPath)
        {
            if (string.IsNullOrEmpty(strPath))
                return string.Empty;
            StringBuilder sb = new StringBuilder(strPath);
            int iLen = sb.Length - 1;
            for (; iLen >= 0; iLen--)
            {
                if (sb[iLen] == '/')
                    break;
            }
            // Points one past the slash. With no slash, the index goes from -1 to 0 and removal
            // starts at the beginning of the string.
            iLen++;
            bool fEscaped = false;
            while (iLen < sb.Length)
            {
                char c = sb[iLen];
                // The character is removed before the switch, so the ending comma is dropped too.
                sb.Remove(iLen, 1);
                switch (c)
                {
                    case ',':
                        if (!fEscaped)
                        {
                            return sb.ToString();
                        }
                        break;
                    case '\\':
                        // A backslash marks the next character as escaped, so in CN=a\,b,CN=bob
                        // the first comma is skipped and the second one ends the RDN.
                        fEscaped = true;
                        break;
                    default:
                        fEscaped = false;
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Groups one flat search result into users keyed by their upper-cased entry path. Secret
        /// entries attach as logons to the user at their parent path, and config entries attach as
        /// pending instructions. Results can arrive in any order, so a child seen before its user
        /// creates a placeholder under the parent key. Any error is rethrown as
        /// ProvisioningException with the method name prefixed.
        /// </summary>
        private Dictionary<string, ADAMUser> FindUserList(SearchResultCollection in_oResultList)
        {
            Dictionary<string, ADAMUser> oResultList = new Dictionary<string, ADAMUser>();
            try
            {
                foreach (SearchResult oResult in in_oResultList)
                {
                    this.iResultCount++;
                    ResultPropertyCollection rp = oResult.Properties;
                    if (!rp.Contains("objectClass"))
                    {
                        this.iGarbageCount++;
                        continue;
                    }
                    // objectClass is multi-valued, so Contains tests whether the class appears
                    // among its values. User class is tested first, then secret, then config.
                    if (rp["objectClass"].Contains("vGOUserData"))   //User
                    {

                        // Upper-casing makes this key match the upper-cased parent paths computed
                        // for children, whatever case the server returns.
                        string pathKey = oResult.Path.ToUpper();
                        if (oResultList.ContainsKey(pathKey))
                        {
                            ADAMUser user = oResultList[pathKey];
                            // An entry already keyed here is a placeholder created by an earlier
                            // child. SetDirectoryInfo gives it this user's directory data.
                            user.SetDirectoryInfo(oResult);
                        }
                        else
                        {
                            ADAMUser user = new ADAMUser(oResult, this);
                            user.EnsureCollectionsExist();
                            this.iUserCount++;
                            oResultList.Add(pathKey, user);

                        }
                    }
                    else if (rp["objectClass"].Contains("vGOSecret"))     //Entitlements
                    {
                        // Skips secrets with no CN and secrets whose first CN value equals
                        // "CN=SSOProvisioning", compared ignoring case. All of these are counted
                        // as garbage.
                        if (!rp.Contains("CN")
                            || rp["CN"].Count == 0
                            || string.Compare(rp["CN"][0] as string, "CN=SSOProvisioning", true) == 0
                            )
                        {
                            this.iGarbageCount++;
                            continue;
                        }

                        String parentPath = GetDirectoryParent(oResult.Path).ToUpper();
                        this.iLogonCount++;
                        if (oResultList.ContainsKey(parentPath))
                        {
                            ADAMUser user = oResultList[parentPath];
                            user.AddLogon(oResult);
                        }
                        else
                        {
                            // The parent user has not been seen yet, so a placeholder keyed by the
                            // parent path stands in for it and keeps the current result until the
                            // user entry fills it in.
                            ADAMUser user = new ADAMUser(this);
                            user.EnsureCollectionsExist();
                            user.AddLogon(oResult);
                            oResultList.Add(parentPath, user);
                        }

                    }
                    else if (rp["objectClass"].Contains("vGOConfig")) //"REQUESTED" Pending Instructions
                    {
                        // Skips config entries with no type and those whose type includes KEYS.
                        if (!rp.Contains("vGOConfigType")
                        || rp["vGOConfigType"].Contains("KEYS"))  //We don't need to deal with the key store
                        {
                            this.iGarbageCount++;
                            continue;
                        }
                        String pendingParent = GetDirectoryParent(oResult.Path);
                        // A config under CN=req1,CN=SSOProvisioning,CN=bob,... first yields a
                        // parent that contains CN=SSOProvisioning, so it is stripped once more to
                        // reach CN=bob. The test matches that text anywhere in the path.
                        if (pendingParent.IndexOf("CN=SSOProvisioning", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pendingParent = this.GetDirectoryParent(pendingParent);
                        }
                        pendingParent = pendingParent.ToUpper();
                        this.iPendingCount++;
                        if (oResultList.ContainsKey(pendingParent))
                        {
                            ADAMUser user = oResultList[pendingParent];
                            user.AddPendingInstruction(oResult);

                        }
                        else
                        {
                            ADAMUser user = new ADAMUser(this);
                            user.EnsureCollectionsExist();
                            user.AddPendingInstruction(oResult);
                            oResultList.Add(pendingParent, user);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                throw new UPWebService.ProvisioningException("FindUserList: " + e.Message);
            }
            return oResultList;
        }

        /// <summary>
        /// Attaches logons and pending instructions from a per-user subtree search. Users come from
        /// in_oUserDict1, the users matched by name. A user is copied into io_oUserDict3 the first
        /// time one of its children is found. Later children go straight to the entry in
        /// io_oUserDict3. A matched user with no secret or config below it does not reach
        /// io_oUserDict3 here; Search adds it afterwards.
        /// </summary>
        private void ExtendUserList(SearchResultCollection in_oResultList, Dictionary<string, ADAMUser> in_oUserDict1, ref Dictionary<string, ADAMUser> io_oUserDict3)
        {
            try
            {
                foreach (SearchResult oResult in in_oResultList)
                {
                    this.iResultCount++;
                    ResultPropertyCollection rp = oResult.Properties;
                    if (!rp.Contains("objectClass"))
                    {
                        this.iGarbageCount++;
                        continue;
                    }
                    // Entries that are neither secret nor config are passed over without being
                    // counted as garbage.
                    if (rp["objectClass"].Contains("vGOSecret"))     //Entitlements
                    {

                        if (!rp.Contains("CN")
                            || rp["CN"].Count == 0
                            || string.Compare(rp["CN"][0] as string, "CN=SSOProvisioning", true) == 0
                            )
                        {
                            this.iGarbageCount++;
                            continue;
                        }

                        String parentPath = GetDirectoryParent(oResult.Path).ToUpper();
                        this.iLogonCount++;
                        // The output dictionary is checked first, so a user already copied over
                        // keeps receiving its children there.
                        if (io_oUserDict3.ContainsKey(parentPath))
                        {
                            ADAMUser user = io_oUserDict3[parentPath] as ADAMUser;
                            user.AddLogon(oResult);
                            continue;
                        }
                        else if (in_oUserDict1.ContainsKey(parentPath))
                        {
                            ADAMUser user = in_oUserDict1[parentPath] as ADAMUser;
                            user.AddLogon(oResult);
                            // The same ADAMUser object now sits in both dictionaries, so anything
                            // added through either one shows in both.
                            io_oUserDict3.Add(parentPath, user);
                            continue;
                        }

                        else
                        {
                            ADAMUser user = new ADAMUser(this);
                            user.EnsureCollectionsExist();
                            io_oUserDict3.Add(parentPath, user);
                        }
                    }
                    else if (rp["objectClass"].Contains("vGOConfig")) //"REQUESTED" Pending Instructions
                    {
                        if (!rp.Contains("vGOConfigType")
                        || rp["vGOConfigType"].Contains("KEYS"))  //We don't need to deal with the key store
                        {
                            this.iGarbageCount++;
                            continue;
                        }
                        String pendingParent = GetDirectoryParent(oResult.Path);
                        if (pendingParent.IndexOf("CN=SSOProvisioning", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            pendingParent = this.GetDirectoryParent(pendingParent);
                        }
                        pendingParent = pendingParent.ToUpper();
                        this.iPendingCount++;
                        if (io_oUserDict3.ContainsKey(pendingParent))
                        {
                            ADAMUser user = io_oUserDict3[pendingParent] as ADAMUser;
                            user.AddPendingInstruction(oResult);
                            continue;
                        }
                        else if (in_oUserDict1.ContainsKey(pendingParent))
                        {
                            ADAMUser user = in_oUserDict1[pendingParent] as ADAMUser;
                            user.AddPendingInstruction(oResult);
                            io_oUserDict3.Add(pendingParent, user);
                            continue;
                        }
                        else
                        {
                            ADAMUser user = new ADAMUser(this);
                            user.EnsureCollectionsExist();
                            io_oUserDict3.Add(pendingParent, user);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                throw new UPWebService.ProvisioningException("ExtendUserList: " + e.Message);
            }
        }

        /// <summary>
        /// Runs a paged subtree or one-level search, 1000 entries per page with no size limit. It
        /// loads only the five attributes the grouping code reads and has caching off. Search
        /// disposes each returned collection after reading it.
        /// </summary>
        private SearchResultCollection DoSearch(string in_sFilter, string in_sSearchRoot, SearchScope in_eSearchScope)
        {
            DirectorySearcher oSearcher = new DirectorySearcher(in_sFilter);
            oSearcher.SearchRoot = new DirectoryEntry(in_sSearchRoot);
            oSearcher.SearchScope = in_eSearchScope;
            oSearcher.PropertiesToLoad.Add("CN");
            oSearcher.PropertiesToLoad.Add("objectClass");
            oSearcher.PropertiesToLoad.Add("vGOSecretData");
            oSearcher.PropertiesToLoad.Add("vGOConfigData");
            oSearcher.PropertiesToLoad.Add("vGOConfigType");
            oSearcher.CacheResults = false;
            oSearcher.PageSize = 1000;
            oSearcher.SizeLimit = 0;
            SearchResultCollection oResultList = oSearcher.FindAll();

            oSearcher.Dispose();
            return oResultList;
        }

        /// <summary>
        /// Builds the result collection. It skips users whose Exists is false and, when
        /// applications are required, users lacking any of them; a user must hold every required
        /// app. With no required apps, every existing user passes. A failure while adding is
        /// reported as a duplicate user with its id and path, and the outer catch wraps that, like
        /// any other error, in ProvisioningException.
        /// </summary>
        private IUserCollection UsersFilterOut(Dictionary<string, ADAMUser> in_oUserDict, StringCollection in_arrRequiredApps)
        {
            IUserCollection oUserList = new IUserCollection();
            bool bUserHasApps = true;
            try
            {
                // StringDictionary stores keys in lower case, so application names match
                // regardless of case. The dictionary is reused and cleared for each user.
                StringDictionary arrAppsUserHas = new StringDictionary();
                foreach (ADAMUser oUser in in_oUserDict.Values)
                {
                    if (oUser.Exists)
                    {
                        // The flag is declared outside the loop, so it is reset for each user
                        // before the check.
                        bUserHasApps = true;
                        if (in_arrRequiredApps.Count > 0)
                        {
                            arrAppsUserHas.Clear();
                            foreach (SSOData data in oUser.Logons)
                            {
                                // A user's app set is the APP_NAME of each of its logons;
                                // duplicates collapse into one key.
                                string strAppName = data.GetString(KEYS.APP_NAME);
                                if (!arrAppsUserHas.ContainsKey(strAppName))
                                    arrAppsUserHas.Add(strAppName, string.Empty);
                            }
                            foreach (string app in in_arrRequiredApps)
                            {
                                if (!arrAppsUserHas.ContainsKey(app))
                                {
                                    bUserHasApps = false;
                                    break;
                                }
                            }
                        }
                        try
                        {
                            if (bUserHasApps)
                                oUserList.Add(oUser);
                        }
                        catch (Exception)
                        {
                            string strError = String.Format("{0}{1} at {2}", LocalizationManager.GetString("Storage~Error.DuplicateUser"), oUser.UserId, oUser.UserPath);
                            throw new RepositoryConfigurationException(strError);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new UPWebService.ProvisioningException("UsersFilterOut2: " + e.Message);
            }
            return oUserList;
        }

        /// <summary>
        /// Each user-id criterion adds one term on LDAP.ATTR_CN, and the terms are OR'ed. Logon
        /// criteria only collect required application names. Without a name term, one subtree
        /// search under People fetches users, secrets and configs together for FindUserList. With
        /// name terms, matching users are found first and then each user's subtree is searched.
        /// UsersFilterOut applies the app rule in both cases.
        /// </summary>
        public IUserCollection Search(SearchCriteria[] criteria, SearchOptions options)
        {
            StringCollection arrRequiredApps = new StringCollection();
            string strFilter = string.Empty;
            string strUsername = string.Empty;

            SearchByUserId sbUser;
            string strSearch;
            SearchByLogons logons;

            foreach (SearchCriteria crit in criteria)
            {
                if (crit is SearchByUserId)
                {
                    sbUser = crit as SearchByUserId;
                    strSearch = sbUser.UserId;
                    if (!string.IsNullOrEmpty(strSearch))
                    {
						// The replacements below run after EscapeName, so any backslash it
						// produced also becomes a dot. For example, a non-substring bob gives
						// (ATTR=bob), and a substring search gives (ATTR=*bob*).
						strSearch = EscapeName(GetUserContainerName(strSearch, this.m_bPrependDomain));
                        if (sbUser.SubstringMatch)
                            strUsername = @"*" + strSearch + "*";
                        else
                            strUsername = strSearch;

                        strUsername = strUsername.Replace(',', ' ');
                        strUsername = strUsername.Replace('\\', '.');
                        strFilter += string.Format("({0}={1})", LDAP.ATTR_CN, strUsername);
                    }
                }
                else if (crit is SearchByLogons)
                {
                    logons = crit as SearchByLogons;
                    foreach (string app in logons.Applications)
                    {
                        arrRequiredApps.Add(app);
                    }
                }
            }

            // The counters are reset here, before either search path, so they describe only this
            // call.
            this.iResultCount = 0;
            this.iUserCount = 0;
            this.iLogonCount = 0;
            this.iPendingCount = 0;
            this.iGarbageCount = 0;
            Dictionary<string, ADAMUser> oMasterList = new Dictionary<string, ADAMUser>();
            if (strFilter.Length == 0)
            {
                strFilter = string.Format("( | {0} {1} {2} )", "(objectClass=vGOUserData)", "(objectClass=vGOSecret)", "(objectClass=vGOConfig)");
                SearchResultCollection oUsersList = this.DoSearch(strFilter, m_strServerQualified + m_strPeopleDN, SearchScope.Subtree);
                oMasterList = FindUserList(oUsersList);
                oUsersList.Dispose();
                oUsersList = null;
            }
            else
            {
                // For example, two terms give (&(objectClass=user class)(|(…=bob)(…=ann))), which
                // matches only user entries.
                strFilter = string.Format("(&{0}(|{1}))", "(objectClass=vGOUserData)", strFilter);
                SearchResultCollection oUsersList = this.DoSearch(strFilter, m_strServerQualified + m_strPeopleDN, SearchScope.Subtree);
                Dictionary<string, ADAMUser> oFoundUsers = FindUserList(oUsersList);
                oUsersList.Dispose();
                oUsersList = null;

                //for every user we found collect its logons and pending instructions
                string strSubSearch = string.Empty;
                string strDn;
                string username;
                try
                {
                    foreach (ADAMUser oUser in oFoundUsers.Values)
                    {
                        username = oUser.UserId;
                        strDn = oUser.UserPath;
                        // Users with an empty id get no sub-search and are left out of the master
                        // list.
                        if (!string.IsNullOrEmpty(username))
                        {
                            // Each sub-search is rooted at that user's own path, and CN=* requires
                            // the entry to have a CN.
                            strSubSearch = string.Format("(&(|{0}{1})(CN=*))", "(objectClass=vGOSecret)", "(objectClass=vGOConfig)");
                            SearchResultCollection oLogonsAndInstructionsList = this.DoSearch(strSubSearch, strDn, SearchScope.Subtree);
                            ExtendUserList(oLogonsAndInstructionsList, oFoundUsers, ref oMasterList);
                            // The key is upper-cased like every other key, so a user already added
                            // through one of its children is not added a second time.
                            if (!oMasterList.ContainsKey(strDn.ToUpper()))
                                oMasterList.Add(strDn.ToUpper(), oUser);
                            oLogonsAndInstructionsList.Dispose();
                            oLogonsAndInstructionsList = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new UPWebService.ProvisioningException("Search3: " + e.Message);
                }
                oFoundUsers.Clear();
            }

            IUserCollection oArrayUserList = UsersFilterOut(oMasterList, arrRequiredApps);
            oMasterList.Clear();
            arrRequiredApps.Clear();

            System.GC.Collect();
            long inMemory = System.GC.GetTotalMemory(true);

            return oArrayUserList;
        }

        /// <summary>
        /// Searches the CO subtree, using the account's credentials, for ProvisioningRights config
        /// entries. It passes each entry's first config-data value, together with strGUID, to
        /// rCollection. Errors are caught and not rethrown, so rCollection keeps whatever was added
        /// before the failure.
        /// </summary>
        public void GetPermissionRights(string strGUID, ref RightsCollection rCollection)
        {
            string strRight = String.Empty;
            string strVGOConfigData = String.Empty;

            string strFilter = "vGOConfigType=ProvisioningRights";
            try
            {
                DirectoryEntry oEntry = new DirectoryEntry(m_strServerQualified + this.m_strCODN, m_strAdUser, m_strAdPass);
                DirectorySearcher oSearcher = new DirectorySearcher(oEntry, strFilter, new string[] { "vGOConfigData" }, SearchScope.Subtree);
                SearchResultCollection oResults = oSearcher.FindAll();
                oSearcher.Dispose();
                oEntry.Close();
                oEntry.Dispose();
                foreach (SearchResult result in oResults)
                {
                    strRight = result.Properties["vGOConfigData"][0].ToString();
                    rCollection.AddRightsToCollection(strRight, strGUID);
                }
            }
            catch (Exception e)
            {
                string strX = e.Message;

            }
        }

        /// <summary>
        /// For each type in APP_TYPES, searches the CO config entries of that type and parses the
        /// first application from each entry. On a name match, ignoring case, strGUID is set to the
        /// entry's CN. The break only leaves the inner loop, so later types are still searched and
        /// a later match replaces an earlier one. With no match, strGUID stays empty.
        /// </summary>
        public void GetCOAppGuid(out string strGUID, string strAppName)
        {
            string strResult = String.Empty;
            strGUID = String.Empty;

            foreach (String app in APP_TYPES)
            {
                string strFilter = "vGOConfigType=" + app;
                try
                {
                    DirectoryEntry oEntry = new DirectoryEntry(m_strServerQualified + this.m_strCODN, m_strAdUser, m_strAdPass);
                    DirectorySearcher oSearcher = new DirectorySearcher(oEntry, strFilter, new string[] { "CN", "vGOConfigData" }, SearchScope.Subtree);
                    SearchResultCollection oResults = oSearcher.FindAll();
                    oSearcher.Dispose();
                    oEntry.Close();
                    oEntry.Dispose();
                    foreach (SearchResult result in oResults)
                    {
                        strResult = result.Properties["vGOConfigData"][0].ToString();
                        ApplicationCollection appList = new ApplicationCollection(strResult, INISections.CO_ApplicationConfiguration);
                        // An entry that parses to no applications throws here, and the catch below
                        // ends the search for that type only.
                        string name = appList[0].Name;
                        if (name.ToUpper() == strAppName.ToUpper())
                        {
                            strGUID = result.Properties["CN"][0].ToString();
                            break;
                        }
                        appList.Clear();
                    }
                }
                catch (Exception e)
                {
                    string strX = e.Message;
                }
            }
        }

            /// <summary>
            /// Appends to oApps the applications parsed from every config entry of type strApp
            /// under m_strCODN. On any error the exception is caught, and oApps keeps what was
            /// added before it.
            /// </summary>
            public override void GetCOList(ref ApplicationCollection oApps, string strApp)
        {
           string strResult = String.Empty;
           string strError = LocalizationManager.GetString("Storage~Error.NoCOFound");
            string strFilter = "vGOConfigType=" + strApp;
            try
            {
                DirectoryEntry oEntry = new DirectoryEntry(m_strServerQualified + this.m_strCODN, m_strAdUser, m_strAdPass);
                DirectorySearcher oSearcher = new DirectorySearcher(oEntry, strFilter, new string[] { "vGOConfigData" }, SearchScope.Subtree);
                SearchResultCollection oResults = oSearcher.FindAll();
                oSearcher.Dispose();
                oEntry.Close();
                oEntry.Dispose();
                foreach (SearchResult result in oResults)
                {
                    strResult = result.Properties["vGOConfigData"][0].ToString();
                    ApplicationCollection appList = new ApplicationCollection(strResult, INISections.CO_ApplicationConfiguration);
                    oApps.Add(appList);
                    appList.Clear();
                }
                oResults.Dispose();
            }
            catch (Exception e)
            {
                string strX = e.Message;
            }
        }
        
        public override ApplicationCollection GetApplicationList()
        {
            return this.GetApplicationList(this.m_strRootDN, null);
        }

        public override ApplicationCollection GetApplicationList(string path)
        {
            return this.GetApplicationList(path, null);
        }

        /// <summary>
        /// With CO on, path is ignored and the result collects the web, Windows and mainframe CO
        /// types in that order. Otherwise the single entlist config entry directly below path is
        /// read, searching one level only. A missing entry raises the MissingEntlist error, and an
        /// empty value gives an empty collection. Other failures become
        /// RepositoryConfigurationException.
        /// </summary>
        public override ApplicationCollection GetApplicationList(string path, string user)
        {
            LdapHelper.ACE ace;

            if (user != null)
            {
                ace = GetACE(GetDomainUsername(user, this.m_bPrependDomain));
                ace.Free();
            }

            if (m_bUseCO)
            {
                ApplicationCollection oApps = new ApplicationCollection();
                this.GetCOList(ref oApps, "WebApplication");
                this.GetCOList(ref oApps, "WindowsApplication");
                this.GetCOList(ref oApps, "MainFrameApplication");

                return oApps;
            }
            else
            {
                DirectoryEntry oParentDir;
                try
                {
                    oParentDir = new DirectoryEntry(this.m_strServerQualified + path);
                    DirectorySearcher oEntListSearcher = new DirectorySearcher(oParentDir, "(&(objectClass=vGOConfig)(vGOConfigType=Entlist))", new string[] { "vGOConfigData" }, SearchScope.OneLevel);
                    SearchResult entlistDataResult = oEntListSearcher.FindOne();
                    oEntListSearcher.Dispose();
                    oParentDir.Close();
                    oParentDir.Dispose();

                    if (entlistDataResult == null)
                        throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingEntlist"));

                    ApplicationCollection oApps = new ApplicationCollection();

                    // A non-string value becomes null through the as cast, so it also gives an
                    // empty collection.
                    string strContent = entlistDataResult.Properties["vGOConfigData"][0] as string;
                    if (!string.IsNullOrEmpty(strContent))
                    {
                        ApplicationCollection appList = new ApplicationCollection(strContent);
                        oApps.Add(appList);
                        appList.Clear();
                    }
                    return oApps;
                }
                catch (RepositoryConfigurationException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new RepositoryConfigurationException(e.Message);
                }
            }
		}

        /// <summary>
        /// Uses the current server and port, which an earlier ConnectToDirectory call may have
        /// switched. The last argument is fixed at false.
        /// </summary>
        public override void GrantRightsToUser(string strUsername, string strObjectDN)
        {
            this.GrantRightsToUser(strUsername, strObjectDN, this.m_strServer, this.m_nPort, false);
        }

        /// <summary>
        /// Starts impersonating the service account and leaves it active. Every caller must call
        /// m_uImpersonated.Undo() after disconnecting; a failed connect undoes it here before the
        /// exception goes on. As a side effect, the server fields switch to whichever server
        /// ConnectToServer picked, so later LDAP paths point there.
        /// </summary>
        private IntPtr ConnectToDirectory()
        {
            this.m_uImpersonated = m_uWho.Impersonate();

            try
            {
                BaseStorage.Server oSvr = BaseStorage.ConnectToServer(m_Server, false);

                IntPtr pLdap = oSvr.intPtr;
                this.m_strServerQualified = oSvr.strServerQualified;
                this.m_strServer = oSvr.strServer;
                this.m_nPort = oSvr.iPort;


                return pLdap;
            }
            catch
            {
                this.m_uImpersonated.Undo();
                throw;
            }
        }

        /// <summary>
        /// Binds as the given user instead of the service account. User and domain are split from
        /// strFQN using the PrependDomain setting. Like the other overload, it leaves impersonation
        /// active on success, switches the server fields, and undoes impersonation itself when the
        /// connect fails.
        /// </summary>
        private IntPtr ConnectToDirectory(string strFQN, string strPassword)
        {
            this.m_uImpersonated = m_uWho.Impersonate();

            try
            {
                string strUser = GetUserName(strFQN, this.m_bPrependDomain);
                string strDomain = GetUserDomain(strFQN, this.m_bPrependDomain);


                BaseStorage.Server oSvr = BaseStorage.ConnectToADAM(m_Server, strUser, strPassword, strDomain, false);

                IntPtr pLdap = oSvr.intPtr;
                this.m_strServerQualified = oSvr.strServerQualified;
                this.m_strServer = oSvr.strServer;
                this.m_nPort = oSvr.iPort;


                return pLdap;
            }
            catch
            {
                this.m_uImpersonated.Undo();
                throw;
            }
        }

        /// <summary>
        /// Checks in order that a connection can be made, the root and People entries exist, the CO
        /// entry exists when CO or role groups are on, and the application list is not empty. The
        /// first failed check throws RepositoryConfigurationException with a localized message, so
        /// the method either returns true or throws.
        /// </summary>
        public bool IsValidSetup(RegistryValueCollection oValues)
        {
            string strError = string.Empty;
            IntPtr pLdap = this.ConnectToDirectory();
			// Only reachability is tested here. Disconnect runs before Undo, and the checks below
			// then use the server this connect picked.
			LdapHelper.Disconnect(pLdap);
            this.m_uImpersonated.Undo();

            if (!DirectoryEntryExists(m_strServerQualified + this.m_strRootDN))
            {
                strError = LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirRootDN"));
                throw new RepositoryConfigurationException(strError);
            }

            if (!DirectoryEntryExists(m_strServerQualified + this.m_strPeopleDN))
            {
                strError = LocalizationManager.GetString("Storage~Error.MissingPeople");
                throw new RepositoryConfigurationException(strError);
            }

            if (m_bUseCO || m_bRoleGroup)
            {
                if (!DirectoryEntryExists(m_strServerQualified + this.m_strCODN))
                {
                    strError = LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirCODN"));
                    throw new RepositoryConfigurationException(strError);
                }
            }

            ApplicationCollection apps = this.GetApplicationList();
            if (apps.Count == 0)
            {
                if (m_bUseCO)
                    strError = LocalizationManager.GetString("Storage~Error.NoCOFound");
                else
                    strError = LocalizationManager.GetString("Storage~Error.EmptyEntlist");
                throw new RepositoryConfigurationException(strError);
            }

            return true;
        }

        public bool IsValidGroup(string strName, string strGroup)
        {
            return true;
        }

        /// <summary>
        /// Checks credentials twice. First a bind through ConnectToDirectory, which throws on
        /// failure. Then the root entry's Name is read with the same credentials, which makes
        /// DirectoryEntry bind. When both succeed, the name is returned unchanged.
        /// </summary>
        public string IsValidUser(string strName, string strPass)
        {
            IntPtr pLdap = this.ConnectToDirectory(strName, strPass);
            DirectoryEntry dr;

            LdapHelper.Disconnect(pLdap);
            this.m_uImpersonated.Undo();

            dr = new DirectoryEntry(m_strServerQualified + this.m_strRootDN, strName, strPass);
            try
            {
                // Reading a property is what forces the bind; a failure here is rethrown as
                // RepositoryConfigurationException.
                string strVal = dr.Name;
            }
            catch (Exception e)
            {
                throw new RepositoryConfigurationException(e.Message);
            }

            dr.Close();
            dr.Dispose();
            return strName;
        }

        /// <summary>
        /// Returns null when role groups are off. Otherwise a connect first confirms the directory
        /// is reachable, then the application's GUID is looked up and the rights for it are
        /// gathered. If no GUID is found, the empty string is passed on.
        /// </summary>
        public ArrayList GetRightsCollection(string strAppName)
        {
            if (this.m_bRoleGroup)
            {
                IntPtr pLdap = ConnectToDirectory();
                LdapHelper.Disconnect(pLdap);
                this.m_uImpersonated.Undo();

                string strAGuid = String.Empty;
                string strGuid = String.Empty;
                RightsCollection rCollection = new RightsCollection();

                this.GetCOAppGuid(out strGuid, strAppName);
                this.GetPermissionRights(strGuid, ref rCollection);

                return rCollection.Rights;
            }
            return null;
        }

        /// <summary>
        /// Returns true when role groups are off. Otherwise it returns true only when some
        /// ProvisioningRights entry has a CN equal to deletessouser, ignoring case. A connect
        /// failure throws, but search errors are caught and give false.
        /// </summary>
        public bool GetDeleteUserRight()
        {
            string strFilter = string.Empty;
            string strValue = String.Empty;
            string strACE = String.Empty;
            bool fFound = false;

            if (!this.m_bRoleGroup)
                return true;

            IntPtr pLdap = ConnectToDirectory();
            LdapHelper.Disconnect(pLdap);
            this.m_uImpersonated.Undo();

            strFilter = "vGOConfigType=ProvisioningRights";
            try
            {
                DirectoryEntry oEntry = new DirectoryEntry(m_strServerQualified + this.m_strCODN, m_strAdUser, m_strAdPass);
                DirectorySearcher oSearcher = new DirectorySearcher(oEntry, strFilter, new string[] { "CN", "vGOConfigData" }, SearchScope.Subtree);
                SearchResultCollection oResults = oSearcher.FindAll();
                oSearcher.Dispose();
                oEntry.Close();
                oEntry.Dispose();
                foreach (SearchResult result in oResults)
                {
                    strValue = result.Properties["CN"][0].ToString();
                    if (strValue.ToLower() == "deletessouser")
                    {
                        fFound = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                string strX = e.Message;
            }
            return fFound;
        }

        #endregion

        /// <summary>
        /// User and domain are always split with the m_bPrependDomain setting; the bPrependDomain
        /// argument only decides the prefix. A DirectorySearcher with no root searches the current
        /// domain. If an account is found, its sAMAccountName replaces the name. For example, with
        /// the prefix on, user bob in corp.example.com gives corp.bob.
        /// </summary>
        public override string GetUserContainerName(string username, bool bPrependDomain)
        {
            // convert username and domain name to the container name
            string commonName = GetUserName(username, this.m_bPrependDomain);
            string domainName = GetUserDomain(username, this.m_bPrependDomain);
            DirectorySearcher dsSearcher = new DirectorySearcher();
            dsSearcher.Filter = this.GetUserNameFilter(commonName, domainName);
            dsSearcher.PropertiesToLoad.Add("sAMAccountName");
            SearchResult result = dsSearcher.FindOne();
            if (result != null)
            {
                // Only the first value is used. A null or empty value keeps the name parsed from
                // the input.
                string accountName = result.Properties["sAMAccountName"][0] as string;
                if (!string.IsNullOrEmpty(accountName))
                {
                    commonName = accountName;
                }

            }

            if (bPrependDomain && domainName.Length > 0)
            {
                // Splits at the first dot only, so the prefix is the domain's first label. A
                // domain with no dot is used whole.
                string[] split = domainName.Split(new char[] { '.' }, 2);
                return string.Format("{0}.{1}", split[0], commonName);
            }
            return commonName;
        }
        /// <summary>
        /// A caller-supplied character set is passed to the base check unchanged. With null, this
        /// fixed set is rejected instead.
        /// </summary>
        public override bool IsValidName(ref string name, char[] invalidChars)
        {
            if (invalidChars != null)
                return base.IsValidName(ref name, invalidChars);

            string strInvalidChars = "/\"[]:|<>+=;?*";
            return base.IsValidName(ref name, strInvalidChars.ToCharArray ());
           
        }

        #region Methods
        #endregion

    }
}
