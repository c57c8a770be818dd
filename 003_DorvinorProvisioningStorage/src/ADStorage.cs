/*
 * Provides a user store over Active Directory. The constructor logs on the configured account,
 * keeps its Windows identity, and reads the AD settings from the registry values. Each public
 * operation impersonates that identity, opens a raw LDAP handle through BaseStorage and LdapHelper
 * to pick a server and find where a user's data lives, then uses System.DirectoryServices to
 * create, fetch or search user-data objects and read application and rights configuration.
 * Locating runs in one of two ways: with LocateInUser the configured user paths are searched for
 * the user's own account; otherwise locator objects are looked up level by level from the root DN
 * upward. Calls share state held in fields: m_strUserName, m_strPeopleDN, m_strContainerName,
 * m_strUserRoot and the server fields set by ConnectToDirectory. A connection must be made before
 * any LDAP path is built from m_strServerQualified.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// The AD Storage
    /// </summary>
    public class ADStorage : BaseStorage, IStorage

    {
        /// <summary>
        /// The location in the registry of the AD information
        /// </summary>
        private const string AD_PATH = @"Storage\AD\";
        /// <summary>
        /// The server.
        /// </summary>
        protected string m_strServer;                    // The server name for search operations
        /// <summary>
        /// The port.
        /// </summary>
        protected int    m_nPort;                        // The server port for search operations
        /// <summary>
        /// Use SSL.
        /// </summary>
        protected bool   m_bUseSSL;
        /// <summary>
        /// 
        /// </summary>
        protected ArrayList m_Server = new ArrayList();

        /// <summary>
        /// The server in its fully qualified format
        /// </summary>
        protected string m_strServerQualified;           // The server name in a format ready to pass to LdapOpen.

        /// <summary>
        /// The prepnd domain.
        /// </summary>
        protected string m_strUserPrePend = null;        // Whether to prepend the domain name to user name
        /// <summary>
        /// The stop at root.
        /// </summary>
        protected bool   m_bStopAtRoot = true;
        /// <summary>
        /// The locate in user.
        /// </summary>
        protected bool   m_bLocateInUser = false;
        /// <summary>
        /// 
        /// </summary>
        protected ArrayList m_UserPath = new ArrayList();
        /// <summary>
        /// The root dn.
        /// </summary>
        protected string m_strRootDN;
        /// <summary>
        /// The people dn.
        /// </summary>
        protected string m_strPeopleDN = String.Empty;

        /// <summary>
        /// 
        /// </summary>
        protected string m_strUserName = String.Empty;
        /// <summary>
        /// 
        /// </summary>
        protected string m_strUserId;

        /// <summary>
        /// 
        /// </summary>
        protected string m_strContainerName = "";
        /// <summary>
        /// 
        /// </summary>
        protected string m_strUserRoot = String.Empty;

        /// <summary>
        /// The AD config user name.
        /// </summary>
        protected string m_strAdUser = null;             // The AD config user name
        /// <summary>
        /// The AD password.
        /// </summary>
        protected string m_strAdPass = null;             // The AD config password

        /// <summary>
        /// The special chars.
        /// </summary>
        protected char[] m_chSpecial = new char[] {',', '/'};

        // Change Orders
        /// <summary>
        /// The use CO.
        /// </summary>
        protected bool m_bUseCO = false;                        // Use the AD object-based storage
        /// <summary>
        /// The role group.
        /// </summary>
        protected bool m_bRoleGroup = false;                    // Use the role group

        /// <summary>
        /// The CODN.
        /// </summary>
        protected string m_strCODN = string.Empty;              // the actual entry as string

        /// <summary>
        /// The WWW who.
        /// </summary>
        protected WindowsIdentity    m_uWho;                    // Stores this object's initial user context
        /// <summary>
        /// The WWW impersonated.
        /// </summary>
        protected WindowsImpersonationContext m_uImpersonated;  // Stores the original user context

        /// <summary>
        /// The token handle.
        /// </summary>
        protected IntPtr tokenHandle = new IntPtr(0);

        /// <summary>
        /// Initializes a new instance of the <see cref="ADStorage"/> class.
        /// </summary>
        /// <param name="oValues">The o values.</param>
        /// <param name="asId">As id.</param>
        public ADStorage(RegistryValueCollection oValues, ConnectAsId asId)
        {
            // The credentials from ConnectAsId are kept in fields because they serve twice: once
            // for the LogonUser call below, and later for DirectoryEntry binds that pass explicit
            // credentials (GetCOList, GetPermissionRights, GetCOAppGuid, GetDeleteUserRight).
            m_strAdUser = asId.usrName;
            m_strAdPass = asId.usrPass;
            // These two assignments repeat the field initializers, so the special characters stay
            // ',' and '/' and the upward walk stays bounded by the naming context whatever the
            // declarations hold.
            m_chSpecial = new char[] {',', '/'};
            m_bStopAtRoot = true;
            m_DirName = "AD";        //used to bind the logon module with the resources

            // With no collection passed in, the machine-wide values are used, so InitStorage
            // always receives a collection to read from.
            if (oValues == null)
            {
                // Use machine configuration values
                oValues = RegistryNodeCollection.Instance.GetMachineValues();
            }


            string[] strUserName = null;
            // Splitting on the backslash turns "DOMAIN\svc" into ["DOMAIN","svc"], and the second
            // branch then passes svc as the user and DOMAIN as the domain. A plain "svc" gives one
            // element and a null domain. Only the first two segments are used. m_strAdUser must
            // not be null here.
            strUserName = m_strAdUser.Split(new char[] {'\\'});

            if (strUserName.Length == 1)
            {
                this.PrepIdentity(strUserName[0], m_strAdPass, null);
            }
            else
            {
                this.PrepIdentity(strUserName[1], m_strAdPass, strUserName[0]);
            }

            // Settings are read only after a successful logon, so a bad account fails the
            // constructor before any registry value is looked at.
            InitStorage(oValues);
        }

        /// <summary>
        /// Inits the storage.
        /// </summary>
        /// <param name="oValues">The o values.</param>
        private void InitStorage(RegistryValueCollection oValues)
        {
            // User Path
            string    strKey;
            string    strAttribute;

            // Get the MDS "Storage\AD\UserPath"
            try
            {
                // UserPath is a semicolon-separated list. Each entry is trimmed, blanks are
                // skipped and exact duplicates (ArrayList.Contains is case-sensitive) are dropped,
                // in the original order. For example "ou=A,dc=x; ;ou=A,dc=x;ou=B,dc=x" yields two
                // entries. A missing key leaves the list empty.
                strKey = AD_PATH + "UserPath";
                strAttribute = GetRegistryValue(strKey, oValues);

                string[] arPath = null;
                arPath = strAttribute.Split(';');
                foreach (string s in arPath)
                {
                    string tmp = s.Trim();

                    if (tmp.Length > 0)
                    {
                        if (!m_UserPath.Contains(tmp))
                        {
                            m_UserPath.Add(tmp);
                        }
                    }
                }
            }
            catch
            {
            }

            // Each boolean setting is true only for the exact string "1". Any other value, or a
            // read that throws, gives false. m_bPrependDomain is a base-class field that many
            // helpers below receive as their prepend flag.
            try
            {
                strKey = AD_PATH + "PrependDomain";
                strAttribute = GetRegistryValue(strKey, oValues);
                m_bPrependDomain = (strAttribute == "1");
            }
            catch
            {
                m_bPrependDomain = false;
            }

            try
            {
                // UserPrePend is the attribute name placed before the container name when a user
                // DN is built in GetUser and ProcessLocateUser, as in "CN=jdoe,ou=People,...".
                // "CN" is used only when the read throws.
                strKey = AD_PATH + "UserPrePend";
                m_strUserPrePend = GetRegistryValue(strKey, oValues);
            }
            catch
            {
                m_strUserPrePend = "CN";
            }


            // LocateInUser switches the whole class to searching the configured user paths for the
            // account itself, instead of walking locator objects from the root DN.
            try
            {
                
                // Get the MDS "Storage\AD\LocateInUser"
                strKey = AD_PATH + "LocateInUser";
                strAttribute = GetRegistryValue(strKey, oValues);
                m_bLocateInUser = (strAttribute == "1");
                
            }
            catch
            {
                m_bLocateInUser = false;
            }
           
            try
            {

                strKey = AD_PATH + "UseSSL";
                strAttribute = GetRegistryValue(strKey, oValues);
                m_bUseSSL = (strAttribute == "1");
            }
            catch
            {
                m_bUseSSL = false;
            }

            try
            {

                strKey = AD_PATH + "UseCO";
                strAttribute = GetRegistryValue(strKey, oValues);
                m_bUseCO = (strAttribute == "1");
            }
            catch
            {
                m_bUseCO = false;
            }

            try
            {

                // RoleGroup is read after UseCO on purpose: when it is on, it overrides UseCO to
                // true, so the change-order configuration store is used whatever UseCO said.
                strKey = AD_PATH + "RoleGroup";
                strAttribute = GetRegistryValue(strKey, oValues);
                m_bRoleGroup = (strAttribute == "1");
                // Force the Change Order store to search
                if (m_bRoleGroup)
                {
                    m_bUseCO = true;
                }
            }
            catch
            {
                m_bRoleGroup = false;
            }

            // Get the CODN ("Storage\AD\RootCO")
            try
            {
                // RootCO is the DN searched, after the server prefix, for configuration objects
                // such as application types and provisioning rights. If it is missing it stays
                // empty.
                strKey = AD_PATH + "RootCO";
                m_strCODN = GetRegistryValue(strKey, oValues);
            }
            catch
            {
                m_strCODN = string.Empty;
            }

            // Get the Server
            {
                // The server list comes from the base class. ConnectToDirectory and
                // GrantRightsToUser iterate it, and the chosen entry fills the server fields.
                BaseStorage.ServerCollection Servers = BaseStorage.GetServers(AD_PATH + "Server", oValues);
                m_Server = Servers.ServerArrayList();

                // Get the ROOTDN
                try
                {
                    // The people DN defaults to an ou=People child of the configured root. If Root
                    // is missing, the root stays empty and the people DN is recomputed below
                    // anyway.
                    strKey = AD_PATH + "Root";
                    m_strRootDN = GetRegistryValue(strKey, oValues);
                    m_strPeopleDN = "ou=People," + m_strRootDN;
                }
                catch
                {
                    m_strRootDN = string.Empty;
                }

                // In LocateInUser mode the first user path replaces the root DN, so that mode
                // needs at least one UserPath entry. With an empty list the index throws and
                // construction fails.
                if (m_bLocateInUser)
                {
                    m_strRootDN = (string) m_UserPath[0];
                }
                // The people DN is recomputed here unconditionally so it follows the possibly
                // replaced root. For example, root "dc=corp,dc=local" gives
                // "ou=People,dc=corp,dc=local".
                m_strPeopleDN = "ou=People," + m_strRootDN;
            }
        }
        
        #region Security

        /// <summary>
        /// Closes the handle.
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Logons the user.
        /// </summary>
        /// <param name="lpszUsername">The              username.</param>
        /// <param name="lpszDomain">The              lpsz domain.</param>
        /// <param name="lpszPassword">The              lpsz password.</param>
        /// <param name="dwLogonType">Type of the              dw logon.</param>
        /// <param name="dwLogonProvider">The              dw logon provider.</param>
        /// <param name="phToken">The                 ph token.</param>
        /// <returns>True if the logon succeeded.</returns>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(
            string lpszUsername, 
            string lpszDomain, 
            string lpszPassword,
            int    dwLogonType, 
            int    dwLogonProvider, 
            ref    IntPtr phToken);

        /// <summary>
        /// Duplicates the token.
        /// </summary>
        /// <param name="ExistingTokenHandle">The              existing token handle.</param>
        /// <param name="SECURITY_IMPERSONATION_LEVEL">The              S E C U R I T Y_ I M P E R S O N A TIO N_ L E V E L.</param>
        /// <param name="DuplicateTokenHandle">The              duplicate token handle.</param>
        /// <returns>Windows NT/2000 Specific</returns>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool DuplicateToken(
            IntPtr ExistingTokenHandle, 
            int    SECURITY_IMPERSONATION_LEVEL, 
            ref    IntPtr DuplicateTokenHandle);

        /// <summary>
        /// Preps the identity.
        /// </summary>
        /// <param name="strUser">The              str user.</param>
        /// <param name="strPassword">The              str password.</param>
        /// <param name="strDomain">The              str domain.</param>
        private void PrepIdentity(string strUser, string strPassword, string strDomain)
        {
            try
            {
                // The handle is reset before LogonUser writes into it by reference. On success it
                // holds the logon token that the WindowsIdentity wraps, and the finalizer closes
                // it.
                this.tokenHandle    = IntPtr.Zero;
                // Interactive logon (type 2) with the default provider (0) produces a token that
                // can be wrapped in a WindowsIdentity and impersonated by each operation below.
                bool returnValue = LogonUser(
                    strUser,       
                    strDomain,
	                strPassword, 
	                2, // LOGON32_LOGON_INTERACTIVE = 2
	                0, // Use the standard logon provider for the system. //LOGON32_PROVIDER_DEFAULT = 0
                    ref tokenHandle);

                // SetLastError on the import lets the Win32 error code be read here. It is wrapped
                // in a Win32Exception, so a failed logon surfaces from the constructor with the
                // system's error message.
                if (!returnValue)
                {
                    int ret = Marshal.GetLastWin32Error();
                    throw new Win32Exception(ret);
                }

                // Create a WindowsIdentity object using the logon token.
                m_uWho = new WindowsIdentity(tokenHandle);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ADStorage() 
        { 
            // The finalizer reverts the last impersonation context and closes the logon token.
            // NullReferenceException is caught because m_uImpersonated stays null when no
            // operation ever impersonated.
            try
            {
                // clean up unmanaged resources
                m_uImpersonated.Undo();   // Revert to original user
                // A zero handle means LogonUser never succeeded, so there is nothing to close.
                if (this.tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(this.tokenHandle);
                }
            }
            catch (NullReferenceException)
            {
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion 
        
        #region Connection

        /// <summary>
        /// Connects to directory.
        /// </summary>
        /// <returns>LDAP handler</returns>
        protected IntPtr ConnectToDirectory()
        {
            // ConnectToDirectory gets a connection from BaseStorage.ConnectToServer over the
            // m_Server list, honoring the SSL flag. It records the chosen server's qualified
            // prefix, host name and port in fields.
            IntPtr connection = IntPtr.Zero;
            BaseStorage.Server svr = new BaseStorage.Server();

            // Every LDAP path in this class is built as m_strServerQualified + DN, so one of the
            // connect calls must run before such a path is formed. The caller owns the returned
            // handle and must release it with LdapHelper.Disconnect.
            svr = BaseStorage.ConnectToServer(m_Server, m_bUseSSL);

            m_strServerQualified = svr.strServerQualified;
            m_strServer = svr.strServer;
            m_nPort = svr.iPort;

            // Only the raw handle is returned; the server details stay in the fields set just
            // above.
            connection = svr.intPtr;

            return connection;
        }
        #endregion

        #region IStorage Members
        
        #region Validation
        /// <summary>
        /// Determine if name contains characters invalid for Ldap.
        /// </summary>
        /// <param name="name">The              name.</param>
        /// <param name="invalidChars">The              invalid chars.</param>
        /// <returns>True if valid</returns>
        public override bool IsValidName(ref string name, char[] invalidChars)
        {
            // A set of invalid characters supplied by the caller replaces the default list
            // entirely; the two lists are not merged.
            if (invalidChars != null)
            {
                return base.IsValidName(ref name, invalidChars);
            }
            

            // The default list is checked by the base implementation, which may also adjust the
            // name through the ref parameter.
            string strInvalidChars = "/\"[]:|<>+=;?*";
            return base.IsValidName(ref name, strInvalidChars.ToCharArray());
        }
        #endregion
        
        #region User
 #region Create User
        /// <summary>
        /// Creates the user.
        /// </summary>
        /// <param name="username">The              username.</param>
        /// <returns>the created user</returns>
        public IUser CreateUser(string username)
        {
            // The full name starts empty so that FindFullName's fallback fills it from the logon
            // name when the directory search finds nothing.
            string fullName = string.Empty;
            string logonName = string.Empty;
            // m_strUserName is the shared input read by FindFullName, FindLogonName and
            // GetUserContainerName, so it must be set before any of them runs.
            m_strUserName = username;

            // The logon name stays as given unless FindLogonName, which acts only in LocateInUser
            // mode, replaces it with the directory's logon name.
            logonName = username;       // for now.

            // All directory work below runs as the logged-on service identity. The outer finally
            // reverts the impersonation on every exit path.
            m_uImpersonated = m_uWho.Impersonate();
            try
            {
                // Preps
                IntPtr ldap = ConnectToDirectory();

                // Before adding the name, do some checking
                // to make sure its is a valid container
                if ( !DirectoryEntryExists(m_strServerQualified + m_strPeopleDN))
                {
                    // The people container must exist before a child is added. If it does not, the
                    // LDAP handle is released and the impersonation reverted before the
                    // configuration exception is thrown.
                    LdapHelper.Disconnect(ldap);
                    m_uImpersonated.Undo();
                    throw new RepositoryConfigurationException();          
                }

                try
                {      
                    // Without LocateInUser the full name is resolved under the people DN. With it,
                    // the search starts from MoveUpTheTree's result for the people DN, and the
                    // logon name is also resolved from the user paths.
                    if (!m_bLocateInUser) 
                    {
                        FindFullName(ldap, m_strPeopleDN, ref fullName);
                    }
                    else
                    { 
                        // A copy is passed because MoveUpTheTree rewrites its argument by
                        // reference, and m_strPeopleDN must stay unchanged for the container check
                        // and the add below.
                        string paths = string.Copy(m_strPeopleDN);
                        MoveUpTheTree(ref paths, string.Empty);

                        FindFullName(ldap, paths,  ref fullName);
                        FindLogonName(ldap, ref logonName);
                    }
                    // Escaping puts a backslash before ',' and '/', so a name like "Doe, Jane"
                    // becomes "Doe\, Jane" and can be used as an RDN value.
                    fullName = EscapeUserName(fullName);
                } 
                catch 
                {
                    // Any lookup failure, including UserNotFoundException from FindFullName, is
                    // reported as a configuration error. The finally still releases the LDAP
                    // handle.
                    m_uImpersonated.Undo();
                    throw new RepositoryConfigurationException();
                }  
                finally 
                {
                    LdapHelper.Disconnect(ldap);
                }

                // The RDN comes from the container-name form of the full name. With domain
                // prepending this has the form "<first domain label>.<name>", for example
                // "CN=corp.jdoe".
                string strRelativeDN = "CN=" + GetUserContainerName(fullName, m_bPrependDomain);

                // Null credentials make the bind use the current thread identity, which is the
                // impersonated service account at this point.
                DirectoryEntry root = new DirectoryEntry(
                    m_strServerQualified + m_strPeopleDN, 
                    null, 
                    null, 
                    AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);


                DirectoryEntry newEntry = null;
                // Children.Add only stages the new object; nothing is written to the directory
                // until CommitChanges.
                newEntry = root.Children.Add(strRelativeDN, "vGOUserData");
            
                // Create the object
                try
                {
                    // The impersonation is reverted right after the commit, so the rights and
                    // owner calls that follow run in the context restored by that Undo.
                    newEntry.CommitChanges();
                    m_uImpersonated.Undo();
               }
                catch (System.Runtime.InteropServices.COMException cex)
                {
                    // An "already exists" COM error becomes UserAlreadyExistsException. Any other
                    // COM error is rethrown unchanged.
                    m_uImpersonated.Undo();

                    // this exception means its already enrolled
                    if (cex.ErrorCode == LDAP.ADS_ALREADY_EXIST)
                    {
                        throw new UserAlreadyExistsException();
                    }         
                    throw;
                }

            
                newEntry.Close();

                try
                {
                    // The full DN joins the RDN and the people DN. For example, "CN=Jane Doe" and
                    // "ou=People,dc=corp,dc=local" give "CN=Jane Doe,ou=People,dc=corp,dc=local".
                    // Rights go to the domain-qualified logon name on the server and port that
                    // were connected.
                    string fullDN = string.Format(@"{0},{1}", strRelativeDN, m_strPeopleDN);
                    this.GrantRightsToUser(GetDomainUsername(logonName, m_bPrependDomain), 
                        fullDN, m_strServer, m_nPort, m_bUseSSL);

                    // Set up vGODS account with same permissions as the owner of the DataShield object
                    string strOwner = LdapHelper.AdsGetOwner(newEntry);

                    // The object's owner, when one is reported, receives the same rights on the
                    // new entry as the user.
                    if ((strOwner != null) && (strOwner != String.Empty))
                    {
                        GrantRightsToUser(strOwner, fullDN, m_strServer, m_nPort, m_bUseSSL);
                    }

                    // re-get the DirectoryEntry (Add method does not return an attached entry)
                    newEntry = root.Children.Find(strRelativeDN, "vGOUserData");
                    // The returned ADUser wraps the entry found again by RDN and the object class,
                    // together with the resolved full name.
                    return new ADUser(newEntry, this, fullName);
                }
                catch (Exception e)
                {
                    // Cleanup attempt 
                    try
                    {
                        // If anything fails after the commit, the new object and its subtree are
                        // deleted, so the directory does not keep a user entry without rights.
                        // Errors from the delete are ignored and the first exception is rethrown.
                        root.Children.Find(strRelativeDN).DeleteTree(); 
                    }
                    catch
                    {
                    }
                    throw e;
                }
                finally 
                {
                    // root is closed on every path out of the rights step, success or failure.
                    m_uImpersonated.Undo();
                    root.Close();
                }
            }
            finally
            {
                m_uImpersonated.Undo();
            }

        }
#endregion

        /// <summary>
        /// Gets the full name from user CN.
        /// </summary>
        /// <param name="entry">The              entry.</param>
        /// <param name="strFullName">Name of the              str full.</param>
        /// <returns>Extract the full name of a user</returns>
        public bool GetFullNameFromUserCN(DirectoryEntry entry, out string strFullName)
        {
            // The CN is taken from the entry itself when its objectClass includes "user",
            // otherwise from its parent when that parent is a user. For example, an entry
            // CN=data,CN=Jane Doe,OU=Staff under a user Jane Doe yields "Jane Doe".
            try
            {
                if (entry != null)
                {
                    // objectClass is multi-valued, so Contains tests whether "user" is among its
                    // values rather than equal to a single value.
                    if (entry.Properties["objectClass"].Contains("user"))
                    {
                        strFullName = entry.Properties["CN"][0].ToString();
                        return true;
                    }
                    else
                    {
                        // Looking one level up covers user-data objects stored directly under the
                        // user account, as in LocateInUser mode. Deeper nesting is not searched.
                        DirectoryEntry entryParent = entry.Parent;
                      
                        if (entryParent != null && entryParent.Properties["objectClass"].Contains("user"))
                        {
                            strFullName = entryParent.Properties["CN"][0].ToString();
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            // A null entry, a non-user entry and parent, or any directory error all end here with
            // an empty name and false.
            strFullName = string.Empty;
            return false;
        }

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <param name="username">The              username.</param>
        /// <returns>the retrieved user</returns>
        public IUser GetUser(string username)
        {
            // GetUserBase is called for its side effects: it sets m_strContainerName,
            // m_strPeopleDN and the server fields, which the path below is built from. It throws
            // when the user or its container cannot be found.
            GetUserBase(username);

            // The path has the form prefix + "CN=jdoe,ou=People,dc=corp,dc=local", using the
            // configured attribute name and the container name GetUserBase chose.
            string  path = m_strServerQualified + m_strUserPrePend + "=" 
                + m_strContainerName + "," + m_strPeopleDN;

            // Constructing the DirectoryEntry does not bind, so an entry that does not exist only
            // fails later, when ADUser touches it.
            DirectoryEntry entry = new DirectoryEntry(path);

            // In LocateInUser mode the people DN is the root found for the user. Its own CN, or
            // its parent's, gives the full name; if neither is a user object, a configuration
            // exception is thrown.
            if (m_bLocateInUser)
            {
                string fullName;
                DirectoryEntry root = new DirectoryEntry(m_strServerQualified + m_strPeopleDN);
                if (!GetFullNameFromUserCN(root, out fullName))
                {
                    throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingLogonName"));
                }
                return new ADUser(entry, this, fullName);
            }
            else
            {
                // Outside LocateInUser mode ADUser is built without a full name.
                return new ADUser(entry, this);
            }
        }

        /// <summary>
        /// Gets the root of the user within the tree.
        /// </summary>
        /// <param name="username">The              username.</param>
        /// <returns>the relative container (CN) to caller user path CN</returns>
        public override string GetUserRoot(string username)
        {
            // m_strUserRoot caches the last result of GetUserBase. The cache is returned only for
            // the same user, compared case-insensitively; a different user triggers a fresh
            // lookup, which replaces the cache.
            if (m_strUserRoot.Length > 0)
            {
                if (string.Compare(username, m_strUserName, true) == 0)
                {
                    return m_strUserRoot;
                }
                else
                {
                    return GetUserBase(username);
                }
            }
            else
            {
                // Before any lookup has filled the cache, an empty name returns the current people
                // DN without touching the directory.
                if (username.Length == 0)
                {
                    return m_strPeopleDN;
                }
                else
                {
                    return GetUserBase(username);
                }
            }
        }
        
        /// <summary>
        /// Gets the user base.
        /// </summary>
        /// <param name="username">The              username.</param>
        /// <returns>the user root.</returns>
        private string GetUserBase(string username)
        {
            // Both values start empty, so a lookup that finds nothing falls through to the
            // configured root DN further down.
            string strRootDN  = string.Empty;
            string strLocator = string.Empty;

            // Preps
            WindowsImpersonationContext uOuter = m_uImpersonated;   // a caller's own impersonation, if any
            // The previous context object is saved first and restored in the finally, so a caller
            // that was already impersonating keeps its own context in m_uImpersonated for its
            // later Undo.
            m_uImpersonated = m_uWho.Impersonate();         // Change to ve GO User
            try
            {
                // m_strUserName is set before the connection because GetUserContainerName and
                // ProcessLocateUser read it.
                m_strUserName = username;
                // This value seeds the full name. ProcessLocateUser can replace it through
                // LocateTheRoot and FindFullName.
                string strFullname = GetUserContainerName(username, m_bPrependDomain);

                IntPtr ldap = ConnectToDirectory();

                try
                {
                    // A false return from ProcessLocateUser is not an error: it leaves the root
                    // empty, and the configured root DN is used. Only an exception becomes
                    // UserNotFoundException.
                    ProcessLocateUser(ldap, out strRootDN, out strLocator, ref strFullname);
                }
                catch
                {
                    throw new UserNotFoundException(LocalizationManager.GetString("Storage~Error.LDAPUserNotFound"));
                }
                finally 
                {
    	            LdapHelper.Disconnect(ldap);
                }

    		        // In LocateInUser mode the container name comes from the resolved full name.
    		        // Otherwise it comes from the logon name, and a locator result, when present,
    		        // overrides the root.
    		        if (m_bLocateInUser)
    		        {
                        m_strContainerName = GetUserContainerName(strFullname, m_bPrependDomain);
    		        }
    		        else
    		        {
    			        m_strContainerName = GetUserContainerName(username, m_bPrependDomain);
    			        if (strLocator.Length > 0)
    			        {
    				        strRootDN = strLocator;
    			        }
    		        }
	            
                    // The configured root is the fallback when neither the direct search nor a
                    // locator gave a root.
                    if (strRootDN.Length == 0)
                    {
                        strRootDN = m_strRootDN;
                    }

                // An ou=People child under the root is preferred; otherwise the root itself is
                // used. For example, root "ou=Sales,dc=corp" gives "ou=People,ou=Sales,dc=corp"
                // when that child exists. If neither exists, a configuration exception is thrown.
                if (DirectoryEntryExists(m_strServerQualified + @"ou=People,"+ strRootDN))
                {
                    m_strPeopleDN = @"ou=People,"+ strRootDN;
                }
                else if (DirectoryEntryExists(m_strServerQualified + strRootDN))
                {
                    m_strPeopleDN = strRootDN;
                }
                else
                {
                    throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingLogonName"));
                }

                // Caching the people DN here is what lets GetUserRoot answer repeated calls for
                // the same user without a lookup.
                m_strUserRoot = m_strPeopleDN;
     
                return (m_strUserRoot);
            }
            finally
            {
                // The service impersonation started above is undone before the caller's saved
                // context is put back into the field.
                m_uImpersonated.Undo();
                m_uImpersonated = uOuter;
            }
        }

        /// <summary>
        /// Processes the locate user.
        /// </summary>
        /// <param name="ldap">The              ldap.</param>
        /// <param name="strRoot">The              str root.</param>
        /// <param name="strLocator">The              str locator.</param>
        /// <param name="strFullName">Full name of the              str.</param>
        /// <returns></returns>
        private bool ProcessLocateUser(IntPtr ldap, out string strRoot, out string strLocator, ref string strFullName)
        {

            // The out values start empty, so every "not found" return hands back empty strings,
            // apart from what LocateTheRoot writes into them.
            strRoot = string.Empty;
            strLocator = string.Empty;
            
            // The container-name form is used for a direct DN check, and the bare name and domain
            // for the searches below. All three derive from m_strUserName, which must already be
            // set.
            string strLookFor    = GetUserContainerName(m_strUserName, m_bPrependDomain);
            string theUser       = GetUserName(m_strUserName, m_bPrependDomain);
            string theDomain     = GetUserDomain(m_strUserName, m_bPrependDomain);
            string strPath       = string.Empty;
            bool   fFound        = false;

            // First strategy, used only in LocateInUser mode with user paths: ADUserInfo.FindCN
            // searches those paths for the account, and its distinguished name becomes the root.
            if ( m_bLocateInUser && m_UserPath.Count != 0 )
            { 
                // ToArray(typeof(string)) turns the ArrayList into the string array that FindCN
                // expects. Every element is a string because InitStorage adds only trimmed
                // strings.
                ADUserInfo aduser = ADUserInfo.FindCN(theUser, theDomain, m_strServerQualified, (string[])m_UserPath.ToArray(typeof(string)));
                if (aduser != null)
                {
                    strRoot = aduser.DistinguishedName;
                    fFound = true;
                    return fFound;
                }
            }
      
            // check up with the environment in case the data was stored wrongly
            if ( !m_strPeopleDN.Equals("ou=People,"+ m_strRootDN))
            {
                  // When an earlier lookup has moved the people DN away from the default, that
                  // container is checked first for an existing entry for this user. For example,
                  // "CN=jdoe,ou=People,ou=Sales,dc=corp" is tested by path.
                  strPath = string.Format(@"{0}={1},{2}", m_strUserPrePend, strLookFor, m_strPeopleDN);
                  if ( DirectoryEntryExists(m_strServerQualified + strPath))
                  {
                       strRoot = m_strPeopleDN;
                       return true;
                  }
            }

            // Look in Custom Locate Attributes
            strPath = string.Empty;
            // The domain's default naming context becomes the upper bound for the upward locator
            // walk. m_bStopAtRoot is always true after construction.
            if ( m_bStopAtRoot )
            {
                strPath = GetNamingContext(theDomain);
            }
            string ThePath = m_strRootDN;
            // The locator search starts at the configured root DN, then tries each user path in
            // order. The first hit wins.
            fFound = LocateTheRoot(ldap, ref strLocator, ref strFullName, ThePath, strPath);
          
            if (fFound)
            {
                return true;
            }           
            // The user paths act as additional starting points when the root DN walk found no
            // locator.
            if (m_UserPath.Count != 0)
            {
                foreach (string s in m_UserPath)
                {
                    fFound = LocateTheRoot(ldap, ref strLocator, ref strFullName, s, strPath);
                    if (fFound)
                    {
                        return true;
                    }
                }
            }
            // A false return leaves strLocator as the last LocateTheRoot call set it; GetUserBase
            // treats a non-empty locator as the root either way.
            return fFound;
        }
       
       /// <summary>
       /// get the User's Fullname
       /// </summary>
       /// <param name="ldap">The            ldap.</param>
       /// <param name="strSearch">The            str search.</param>
       /// <param name="strFullName">Name of the            str full.</param>
       /// <returns></returns>
       private bool FindFullName(IntPtr ldap, string strSearch, ref string strFullName)
        {
            // The full name is read from the directory only in LocateInUser mode. Otherwise the
            // method only fills an empty name from the logon name, and returns true only when an
            // entry was read.
            bool   fHaveFullName = false;            
            IntPtr pResultMessage   = IntPtr.Zero;
            IntPtr pEntry        = IntPtr.Zero;

            // The name and domain are split from m_strUserName with the instance's prepend flag.
            // Callers must set m_strUserName first.
            string logonName = GetUserName(m_strUserName, m_bPrependDomain);
            string logonDomain = GetUserDomain(m_strUserName, m_bPrependDomain);
            string defaultContext = GetNamingContext(logonDomain);

            // The filter comes from the base class and selects the account by its logon name and
            // domain.
            string strFilter = GetUserNameFilter(logonName, logonDomain);


            string theRoot;             

            theRoot = strSearch;

            // A subtree search under strSearch reads sAMAccountName and CN from the first matching
            // entry only. Any further matches are ignored.
            if (m_bLocateInUser)
            {
                pResultMessage = LdapHelper.SearchAD(ldap, theRoot, (int) SearchScope.Subtree, strFilter, new string[2] {"sAMAccountName", "CN"}, false);
                if (pResultMessage != IntPtr.Zero)
                {
                    pEntry = LdapHelper.GetFirstEntry(ldap, pResultMessage);
                    if (pEntry != IntPtr.Zero)
                    {
                        string strLogonname = LdapHelper.GetValue(ldap, pEntry, "sAMAccountName");

                        // An entry without sAMAccountName is rejected with UserNotFoundException,
                        // so a CN is never taken from an object that is not a logon account.
                        if (strLogonname==null || strLogonname.Length==0)
                        {
                            throw new UserNotFoundException( LocalizationManager.GetString("Storage~Error.WinUserNotFound"));
                        }

                        // The CN becomes the full name, as in "Jane Doe" for CN=Jane Doe.
                        strFullName =  LdapHelper.GetValue(ldap, pEntry, "CN"); 
                   
                        fHaveFullName = true;
                    }
                }
            }

            // Only an empty name is rebuilt from the logon name and domain. A non-empty value
            // passed in by the caller survives a failed search unchanged.
            if (strFullName.Length == 0)
            {
                strFullName = RestoreUserWithDomainName(logonName, logonDomain, m_bPrependDomain);
            }

            return fHaveFullName;
        }

        /// <summary>
        /// Finds the name of the logon.
        /// </summary>
        /// <param name="ldap">The ldap.</param>
        /// <param name="strLogonName">Name of the string logon.</param>
        /// <returns></returns>
        private bool FindLogonName(IntPtr ldap, ref string strLogonName)
        {
            // The search matches the directory Name attribute against the bare user name, escaped
            // so that characters such as '*' or '(' cannot change the filter.
            string strname = GetUserName(m_strUserName, m_bPrependDomain);
            string strdomain = GetUserDomain(m_strUserName, m_bPrependDomain);
            // With user name "jdoe" the filter is "(Name=jdoe)"; with "a*b" it is "(Name=a\2ab)".
            string ldapFilter = string.Format("({0}={1})", "Name", EscapeFilterValue(strname));

            bool   fHaveLogonName = false;            
            IntPtr pResultMessage   = IntPtr.Zero;
            IntPtr pEntry        = IntPtr.Zero;

            // Outside LocateInUser mode the directory is not queried; strLogonName stays unchanged
            // and false is returned.
            if (m_bLocateInUser)
            {
                foreach(string theRoot in m_UserPath)
                {
                    // Each user path is searched in order. A path with no result moves on to the
                    // next; the first path that returns an entry decides the outcome, and the loop
                    // breaks.
                    pResultMessage = LdapHelper.SearchAD(ldap, theRoot, (int)SearchScope.Subtree, ldapFilter, new string[2] {"userPrincipalName", "sAMAccountName"}, false);
                    if (pResultMessage != IntPtr.Zero)
                    {
                        pEntry = LdapHelper.GetFirstEntry(ldap, pResultMessage);
                        if (pEntry != IntPtr.Zero)
                        {
                            // userPrincipalName is preferred over sAMAccountName when it is
                            // present.
                            string val = LdapHelper.GetValue(ldap, pEntry, "userPrincipalName"); 

                            if (!string.IsNullOrEmpty(val))
                            {
                                int  nPos     = val.LastIndexOf("@");
                                // A principal name without '@' falls back to the name being
                                // searched, not to the principal value itself.
                                strLogonName = (nPos > -1) ? val.Remove(nPos) : strname;
                                strLogonName = RestoreUserWithDomainName(strLogonName, strdomain, m_bPrependDomain);
     
                                fHaveLogonName = true;
                                break;
                            }

                            // Without a principal name, sAMAccountName is used. If that is missing
                            // too, the loop stops and strLogonName keeps its previous value.
                            val = LdapHelper.GetValue(ldap, pEntry, "sAMAccountName"); 
                            if (string.IsNullOrEmpty(val))
                            { 
                                break;
                            }

                            strLogonName = RestoreUserWithDomainName(val, strdomain, m_bPrependDomain);
                            fHaveLogonName = true;
                            break; 
                        }
                    }
                }
            }

            // Both branches return the same flag: true only when one of the user paths supplied a
            // name.
            if (fHaveLogonName)
            {
                return true;
            }

            return fHaveLogonName;
        }

        /// <summary>
        /// Escapes a value for use inside an LDAP search filter.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeFilterValue(string value)
        {
            // A null or empty value is returned as it is.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Each special filter character is replaced by a backslash and its two-digit hex code,
            // as LDAP filter syntax requires. For example "a*(b)" becomes "a\2a\28b\29"; other
            // characters pass through.
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*':  sb.Append(@"\2a"); break;
                    case '(':  sb.Append(@"\28"); break;
                    case ')':  sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default:   sb.Append(ch);     break;
                }
            }
            return sb.ToString();
        }

        #region Locate

        /// <summary>
        /// Locates the root.
        /// </summary>
        /// <param name="ldap">The              ldap.</param>
        /// <param name="strtheRoot">The              strthe root.</param>
        /// <param name="strFullName">Name of the              str full.</param>
        /// <param name="strtheUser">The              strthe user.</param>
        /// <param name="strDefaultNamingContext">The              str default naming context.</param>
        /// <returns></returns>
        protected bool LocateTheRoot(
                IntPtr ldap, 
                ref string strtheRoot, 
                ref string strFullName, 
                string strtheUser, 
                string strDefaultNamingContext)
        {
            // The starting point is the DN held by strtheUser: the root DN or a user path. A
            // locator is looked for by the user's own name first, then under "default". On success
            // the root returned in strtheRoot may be prefixed with the user's CN.
            bool   fFound  = false;
            string strPath = strtheUser;

            // The container-name form of m_strUserName is the key. FindLogonName can replace it
            // with the directory logon name, but only in LocateInUser mode.
            string strLookFor = GetUserContainerName(m_strUserName, m_bPrependDomain);

            fFound = FindLogonName(ldap, ref strLookFor);
            
            // The locator lookup uses an RDN-style filter; for user jdoe it is "CN=jdoe".
            string PrePend = "CN=" + strLookFor;

            fFound = LocateByUser(ldap, strPath, ref strtheRoot, strtheUser, PrePend, strDefaultNamingContext);

            if (!fFound)
            {
                // A locator named "default" is the shared entry for users without a locator of
                // their own.
                PrePend = "CN=default";
                fFound = LocateByUser(ldap, strPath, ref strtheRoot, strtheUser, PrePend, strDefaultNamingContext);
            }

            // FindFullName is tried under whatever root the locator gave. A full name, when one is
            // read, prefixes that root; any exception from it is ignored and leaves the root as
            // found.
            bool   fShowCN = false;
            try
            {
                fShowCN = FindFullName(ldap, strtheRoot, ref strFullName);
            }
            catch
            {
            }

            // For example, root "ou=Sales,dc=corp" and full name "Jane Doe" become "CN=Jane
            // Doe,ou=Sales,dc=corp".
            if (fShowCN)
            {
                strtheRoot = "CN=" + strFullName + "," + strtheRoot;
            }

            return fFound;
        }

        /// <summary>
        /// Locates the by user.
        /// </summary>
        /// <param name="ldap">The ldap.</param>
        /// <param name="strSearchRoot">The              string search root.</param>
        /// <param name="strRootPath">The              string root path.</param>
        /// <param name="strtheUser">The   user            object name.</param>
        /// <param name="strObjectName">The              string object name.</param>
        /// <param name="strDefaultNamingContext">The              str default naming context.</param>
        /// <returns></returns>
        private bool LocateByUser(IntPtr ldap,
                string strSearchRoot,
                ref string strRootPath,
                string strtheUser,
                string strObjectName,
                string strDefaultNamingContext)
        {
            // The walk starts at strSearchRoot and moves up one level at a time. At each level it
            // looks one level deep under that level's locator container for strObjectName, and the
            // first level with a matching entry decides.
            IntPtr uLdapMessage = IntPtr.Zero;
            IntPtr pResultMessage;

            // The loop ends when MoveUpTheTree reduces the search root to an empty string, bounded
            // by strDefaultNamingContext. The method then returns false.
            while (!strSearchRoot.Equals(String.Empty))
            {
                // For example, at level "ou=Sales,dc=corp" the container searched is
                // "ou=vgoLocator,ou=Sales,dc=corp".
                string strPath = @"ou=vgoLocator,"+ strSearchRoot;
                try
                {
                    uLdapMessage = LdapHelper.SearchAD(ldap, strPath, (int)SearchScope.OneLevel, strObjectName, new string[1]{"vGoLocatorAttribute"}, false);
                    // No response, or a response with no entries, means this level has no locator,
                    // so the walk moves up.
                    if (uLdapMessage == IntPtr.Zero)
                    {
                        MoveUpTheTree(ref strSearchRoot, strDefaultNamingContext);
                        continue;
                    }

                    pResultMessage = LdapHelper.GetFirstEntry(ldap, uLdapMessage);
                    if (pResultMessage == IntPtr.Zero)
                    {
                        MoveUpTheTree(ref strSearchRoot, strDefaultNamingContext);
                        continue;
                    }

                    // Only the locator attribute is read, and only from the first entry.
                    string val = LdapHelper.GetValue(ldap, pResultMessage, "vGoLocatorAttribute");

                    // A value containing "User Object", in any case, switches the instance to
                    // LocateInUser mode and returns the starting DN as the root.
                    if (val.ToUpper().IndexOf("User Object".ToUpper()) != -1)
                    {
                        // The flag changes for the whole instance, so every later lookup, search
                        // and application read runs in LocateInUser mode.
                        m_bLocateInUser = true;
                        strRootPath = strtheUser;   
                        return true;
                    }

                    // A value of the form name=DN keeps only the DN after the first '='. For
                    // example "Root=OU=Sales,DC=corp" gives "OU=Sales,DC=corp"; any other value is
                    // used whole.
                    if (val.ToUpper().IndexOf("=CN=") != -1 || 
                        val.ToUpper().IndexOf("=OU=") != -1)
                    {
                        int nPos = val.IndexOf("=");
                        if (nPos == -1) continue;

                        strRootPath = val.Substring(nPos + 1);
                    }
                    else
                    {
                        // A value without an embedded "=CN=" or "=OU=" is taken whole as the root
                        // path.
                        strRootPath = val;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Locates the by locator.
        /// </summary>
        /// <param name="ldap">The              ldap.</param>
        /// <param name="strtheUser">The              strthe user.</param>
        /// <param name="strDefaultNamingContext">The              str default naming context.</param>
        /// <returns></returns>
        private ArrayList LocateByLocator(IntPtr ldap,
                string strtheUser,
                string strDefaultNamingContext)
        {
            // LocateByLocator walks up the same way as LocateByUser, but collects every locator
            // value at the first level whose locator container returns a response. It stops at
            // that level even if the response holds no entries.
            IntPtr   uLdapMessage = IntPtr.Zero;
            string   strRootPath;
            IntPtr   pResultMessage;
            ArrayList arSearchRoot = new ArrayList();
            // The starting DN comes in through strtheUser; in this class callers pass the root DN.
            string   strSearchRoot = strtheUser;

            while (!strSearchRoot.Equals(string.Empty))
            {
                string strPath = @"ou=vgoLocator,"+ strSearchRoot;
                try
                {
                    // Default Filter is "(objectClass=*);
                    uLdapMessage = LdapHelper.SearchAD(ldap, strPath, (int)SearchScope.OneLevel, "(objectClass=*)", new string[1]{"vGoLocatorAttribute"}, false);
                    // A null response means there is no locator container at this level, so the
                    // search moves up.
                    if (uLdapMessage == IntPtr.Zero)
                    {
                        MoveUpTheTree(ref strSearchRoot, strDefaultNamingContext);
                        continue;
                    }

                    pResultMessage = IntPtr.Zero;

                    // Entries are read in a first/next sequence until the next entry is zero.
                    while (true)
                    {

                        if (pResultMessage == IntPtr.Zero)
                        {
                            pResultMessage = LdapHelper.GetFirstEntry(ldap, uLdapMessage);
                        }
                        else
                        {
                            pResultMessage = LdapHelper.GetNextEntry(ldap, pResultMessage);
                        }

                        if (pResultMessage == IntPtr.Zero)
                        {
                            // The search message is freed before returning, on the normal path
                            // only.
                            LdapHelper.Free(uLdapMessage);
                            return arSearchRoot;
                        }

                        // Each entry's locator value is normalized the same way as in
                        // LocateByUser.
                        strRootPath = LdapHelper.GetValue(ldap, pResultMessage, "vGoLocatorAttribute");

                        // Empty values are skipped, so entries without the attribute add nothing.
                        if (strRootPath.Length != 0)
                        {
                            if (strRootPath.ToUpper().IndexOf("=CN=") != -1 ||
                                strRootPath.ToUpper().IndexOf("=OU=") != -1)
                            {
                                int nPos = strRootPath.IndexOf("=");
                                if (nPos == -1) continue;

                                strRootPath = strRootPath.Substring(nPos + 1);
                            }

                            // Values marked "User Object" are kept here; ProcessLocateSearchPath
                            // filters them out afterwards.
                            arSearchRoot.Add(strRootPath);
                        }
                    }
                }
                catch
                {
                   // Any exception ends the walk and returns the values collected so far.
                   return arSearchRoot;
                }
            }

            return arSearchRoot;
        }

        #endregion

        #region search

        /// <summary>
        /// Checks the path add.
        /// </summary>
        /// <param name="ldap">The              ldap.</param>
        /// <param name="strPath">The              str path.</param>
        /// <param name="arPath">The              ar path.</param>
        private void CheckPathAdd(IntPtr ldap, string strPath, ArrayList arPath)
        {
            // Only DNs that exist are added; a missing one is skipped silently.
            bool   fExists = false;
            string strDN = string.Empty;

            fExists = DirectoryEntryExists(m_strServerQualified + strPath);
            if (!fExists)
            {
                return;
            }

            // A DN containing "CN=Users," after its start is cut back to that part, using the last
            // occurrence. For example "CN=Jane,CN=Users,DC=corp" becomes "CN=Users,DC=corp".
            int    nPosCN = strPath.ToUpper().LastIndexOf("CN=Users,".ToUpper());
            if (nPosCN != -1 && nPosCN != 0)
            {
                strPath = strPath.Substring(nPosCN);
            }

            // Outside LocateInUser mode an existing ou=People child is preferred, so the search
            // lands on the container that holds user-data objects.
            if (  !m_bLocateInUser && DirectoryEntryExists(m_strServerQualified + @"ou=People,"+ strPath))
            {
                arPath.Add(@"ou=People," + strPath);
            }            
            else
            {
                arPath.Add(strPath);
            }
        }

        /// <summary>
        /// Processes the locate search path.
        /// </summary>
        /// <param name="ldap">The              ldap.</param>
        /// <param name="arPath">The              ar path.</param>
        private void ProcessLocateSearchPath(IntPtr ldap, out ArrayList arPath)
        {
            // The list produced here gives the search roots for Search and the paths checked by
            // IsValidSetup.
            arPath = new ArrayList();
            string strtheRoot    = string.Empty;           
            string strDefaultContext = string.Empty;
            
            // In LocateInUser mode every configured user path is a candidate.
            if (m_bLocateInUser)
            {
                foreach(string s in m_UserPath)
                {
                    this.CheckPathAdd(ldap, s, arPath);
                }
            }
            else
            {
                strDefaultContext    = string.Empty;
                // Otherwise the roots are the locator values found from the root DN upward, with
                // the walk bounded by the user's domain naming context.
                string theDomain = GetUserDomain(m_strUserName, m_bPrependDomain);

                if (m_bStopAtRoot)
                {
                    strDefaultContext = GetNamingContext(theDomain); 
                }

                strtheRoot           = m_strRootDN; 
                // m_strUserName must already hold the user for the domain split above; with an
                // empty name the domain part is empty.
                ArrayList arSearchRoot = LocateByLocator(ldap, strtheRoot, strDefaultContext);
                foreach(string s in arSearchRoot)
                {
                    // "User Object" markers name no path, so they are dropped before the existence
                    // check.
                    if (s.ToUpper().IndexOf("User Object".ToUpper()) == -1)
                    {
                        CheckPathAdd(ldap, s, arPath);
                    }
                }
            }
        }

        /// <summary>
        /// Performs a search of this store using a map of the specified attributes.
        /// </summary>
        /// <param name="criteria">The              criteria.</param>
        /// <param name="options">The              options.</param>
        /// <returns>
        /// A collection of users.
        /// </returns>
        public IUserCollection Search(SearchCriteria[] criteria, SearchOptions options)
        {
            // Matches are collected into tmp, which is returned after every search root has been
            // searched.
            IUserCollection tmp = new IUserCollection();
            string            s = string.Empty;

            m_uImpersonated = m_uWho.Impersonate();         // Change to ve GO User

            try
            {
                // The raw LDAP handle serves only to resolve the search roots and set the server
                // prefix. It is released before the DirectoryServices searches.
                IntPtr ldap = ConnectToDirectory();
         
                ArrayList arPath = null;
                this.ProcessLocateSearchPath(ldap, out arPath);
                LdapHelper.Disconnect(ldap);
           
                StringCollection apps = new StringCollection();

                string filter = string.Empty;
           
                foreach (SearchCriteria criterion in criteria)
                {
                    SearchByUserId userIdCrit;
                    // Each user-id criterion adds one CN clause. All clauses end up inside an OR,
                    // so several ids match users with any of them.
                    if (criterion is SearchByUserId)
                    {
                        userIdCrit = criterion as SearchByUserId;
                        string id = userIdCrit.UserId;

                        if (!string.IsNullOrEmpty(id))
                        {
                            // The id is first converted to its container-name form and then
                            // escaped, so it matches the CN under which CreateUser stored the
                            // user.
                            id = EscapeName(GetUserContainerName(id, m_bPrependDomain));

                            // A substring match wraps the id in wildcards. For example "doe"
                            // becomes "(CN=*doe*)".
                            if (userIdCrit.SubstringMatch)
                            {
                                id = '*' + id + '*';
                            }
                            // Commas become spaces and backslashes become dots, in line with the
                            // container names GetUserContainerName produces.
                            id = id.Replace(',', ' ');
                            id = id.Replace('\\', '.');
                            filter += string.Format("({0}={1})", "CN", id);
                        }

                    }
                    else if (criterion is SearchByLogons)
                    {
                        // Application names are only collected here and checked after the search,
                        // against each user's logons.
                        SearchByLogons logonsCrit = criterion as SearchByLogons;
                        foreach (string a in logonsCrit.Applications)
                        {
                            apps.Add(a);
                        }
                    }
                }

                // With no id clause the filter is the object-class filter alone. Otherwise it
                // becomes "( & <class filter> ( | (CN=a)(CN=b) ) )".
                filter = (filter.Length == 0) ?
                    "(objectClass=vGOUserData)" : 
                    string.Format("( & {0} ( | {1} ) )", "(objectClass=vGOUserData)", filter);
			

    			// Search in both the LDAP and Dir user containers
                StringDictionary sc = new StringDictionary();             
                
    	        // One searcher is reused for every root; only its SearchRoot changes per loop.
    	        DirectorySearcher ds = new DirectorySearcher(filter);
                // In LocateInUser mode data objects sit below user accounts, so the whole subtree
                // is searched. Otherwise only the direct children of each people container are
                // searched.
                ds.SearchScope = m_bLocateInUser ?
                    SearchScope.Subtree : SearchScope.OneLevel;
	        
    	        ds.CacheResults = false;    // don't want to cache large resultsets
                // A page size makes the server return results in pages, so result sets larger than
                // the server's size limit can still be read completely.
                ds.PageSize = 1000; //get pagedresults for better performance

                long hits = 0;

                foreach (string strPath in arPath)
                {
                    // Each root is bound as the impersonated service identity, with no explicit
                    // credentials.
                    ds.SearchRoot = new DirectoryEntry(m_strServerQualified + strPath);

                    SearchResultCollection results = ds.FindAll();
                    try
                    {
                        foreach( SearchResult result in results )
                        {
                            bool match = true;

                            ADUser theuser = null;
                            DirectoryEntry entry = result.GetDirectoryEntry();
                            // In LocateInUser mode each hit's parent must be a user account, or a
                            // child of one. A single hit without one aborts the whole search with
                            // a configuration exception.
                            if (m_bLocateInUser)
                            {
                                DirectoryEntry par = entry.Parent;

                                string fullName;
                                if (!GetFullNameFromUserCN(par, out fullName))
                                {
                                    throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingLogonName"));
                                }
                                theuser = new ADUser(entry, this, fullName);
                            }
                            else
                            {
                                theuser = new ADUser(entry, this);
                            }

                            hits++;

                            // The application check keeps a user only if every requested
                            // application appears among the user's logons, so the criteria combine
                            // with AND.
                            if ( apps.Count > 0 )
                            {
                                // The dictionary is cleared per user so the names seen for one
                                // user do not carry over to the next.
                                sc.Clear();

                                // StringDictionary keys are case-insensitive, so application names
                                // differing only in case count as one. For example, requesting
                                // {A,B} from a user with logons only for A excludes that user.
                                foreach( SSOData logon in theuser.Logons )
                                {
                                    string appname = logon.GetString( "_APP_NAME" );
                                    if (!sc.ContainsKey(appname))
                                    {
                                        sc.Add(appname,string.Empty);
                                    }   
                                }

                                foreach( string a in apps )
                                {
                                    if ( !sc.ContainsKey( a ))
                                    {
                                        match = false;
                                        break;
                                    }
                                }
                            }
                        
                            // A user reached from two overlapping roots is added once, thanks to
                            // the ExistsUserPath check. If Add still throws, the error is reported
                            // with the user's id and path.
                            try
                            {
                                if ( match && !tmp.ExistsUserPath(theuser) )
                                {
                                    tmp.Add( theuser );
                                }
                            }
                            catch
                            {
                                // In this case its an exception from IUserCollection.Add(iuser) (Duplicate userpath exception after userpath exists)
                                // Since the IUserCollection.Add(iuser) did not watch the exception type, the conflict can not be created
                                // since SearchResult results does not have Path information.
                                // The workaround is to add a temporary check before call the Add function.
                                throw new RepositoryConfigurationException( LocalizationManager.GetString( "Storage~Error.DuplicateUser" ) + string.Format("{0} at {1}", theuser.UserId, theuser.UserPath));
                            }
                        }
                    }
                    finally
                    {
                        // Each root's result collection is disposed even when processing that root
                        // throws.
                        results.Dispose();
                    }
                }

                return tmp;
            }
            finally
            {
                // The impersonation started at the top is reverted on every exit.
                m_uImpersonated.Undo();
            }
        }
        
        #endregion
        #endregion
        
        #region Application
       
        /// <summary>
        /// Gets the perm rights.
        /// </summary>
        /// <param name="strGUID">The              string GUID.</param>
        /// <param name="rCollection">The              collection.</param>
        public void GetPermissionRights(string strGUID, ref RightsCollection rCollection)
        {
            // Rights configuration objects are read from the configuration DN using the configured
            // credentials. m_strServerQualified must already hold the server prefix, as
            // GetRightsCollection ensures.
            string strObj        = String.Empty;
            string strRightsList = String.Empty;

            // Define types
            // ApplicationConfig, CO_RightsList, MainFrameApplicationConfig, //vGOConfigType=ProvisioningRights
            string ldapFilter      = "vGOConfigType=ProvisioningRights";
            
            try
            {
                // The bind passes the stored account explicitly, so this read does not depend on
                // the current impersonation.
                DirectoryEntry root = new DirectoryEntry(m_strServerQualified + m_strCODN, m_strAdUser, m_strAdPass);
                // The subtree search loads only the configuration data attribute of each rights
                // object.
                DirectorySearcher ds = new DirectorySearcher(root, ldapFilter, new string[] { "vGOConfigData" },  SearchScope.Subtree);

                SearchResultCollection results;
                results = ds.FindAll();

                // Each object's first data value is merged into rCollection under strGUID. A
                // failure partway, such as a missing attribute, ends the loop silently and keeps
                // what was already added.
                foreach (SearchResult searchResult in results)
                {
                    strRightsList = searchResult.Properties["vGOConfigData"][0].ToString();
                    rCollection.AddRightsToCollection(strRightsList, strGUID);
                }
            }
            catch (Exception ex)
            {
                string strout = ex.Message;
            }
        }

        /// <summary>
        /// Gets the CO app GUID.
        /// </summary>
        /// <param name="strGUID">The             string GUID.</param>
        /// <param name="strAppName">Name of the              string app.</param>
        public void GetCOAppGuid(out string strGUID, string strAppName)
        {
            // strGUID is empty unless a match is found; callers receive an empty string for an
            // unknown application.
            string strCO_Type = String.Empty;
            strGUID = String.Empty;

            // Define types
            // ApplicationConfig, CO_RightsList, MainFrameApplicationConfig, //vGOConfigType=ProvisioningRights
  
            //do not want to add short searches to main configuration ldapfilter, just loop instead
            foreach (string strType in APP_TYPES)
            {   
                // The application types from the base list are searched one at a time, each with
                // its own simple equality filter.
                string ldapFilter      = "vGOConfigType=" + strType;
                try
                {
                    string strAppDataEntry   = String.Empty;

                    // Each type binds to the configuration DN afresh with the stored credentials.
                    DirectoryEntry entryAccess = new DirectoryEntry(m_strServerQualified + m_strCODN, m_strAdUser, m_strAdPass);
                    DirectorySearcher ds;
                    ds = new DirectorySearcher(entryAccess, ldapFilter, new string[2] { "CN", "vGOConfigData" },  SearchScope.Subtree);

                    SearchResultCollection results;
                    results = ds.FindAll();

                    foreach (SearchResult searchResult in results)
                    {
                        strAppDataEntry = searchResult.Properties["vGOConfigData"][0].ToString();

                        // The configuration data is parsed as an application collection from the
                        // change-order section, and only its first application is compared.
                        ApplicationCollection tmpapps = new ApplicationCollection(strAppDataEntry, INISections.CO_ApplicationConfiguration);
                        // Data with no applications makes the index throw, which abandons the rest
                        // of that type and moves on to the next type.
                        string s = tmpapps[0].Name;
                        
                        // check for a match
                        if (s.ToUpper() == strAppName.ToUpper()) 
                        {
                            // On a case-insensitive name match the object's CN is taken as the
                            // GUID.
                            strGUID = searchResult.Properties["CN"][0].ToString();
                            break;
                        }
                    }
                }
                catch (Exception exError)
                {
                    string strerr = exError.Message;
                }
                // The first match in any type ends the search, so earlier types in the list take
                // precedence.
                if (strGUID != string.Empty)
                {
                    break;
                }
            }
        }
          
        /// <summary>
        /// Gets the application collection.
        /// </summary>
        /// <param name="oApps">The              o apps.</param>
        /// <param name="strApp">The              str app.</param>
        public override void GetCOList(ref ApplicationCollection oApps, string strApp)
        {
            // The error text is prepared up front so any failure below is reported as "no
            // configuration found" with the original message appended.
            string strAppDataEntry  = String.Empty;
            string strErrMsg = LocalizationManager.GetString("Storage~Error.NoCOFound");

            // Connect
            IntPtr ldap = IntPtr.Zero;
            BaseStorage.Server svr = new BaseStorage.Server();

            // The stored account is used when both its name and password are present. Otherwise
            // the connection falls back to the default credentials.
            if ((!(m_strAdUser == null))  && (!(m_strAdPass == null)))
            {
                svr = BaseStorage.ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
            }
            else
            {
                svr = BaseStorage.ConnectToServer(m_Server, m_bUseSSL);
            }

            // The connection serves only to choose a server and refresh the server fields; it is
            // closed right away.
            ldap = svr.intPtr;

            m_strServerQualified = svr.strServerQualified;
            m_strServer = svr.strServer;
            m_nPort = svr.iPort;
            LdapHelper.Disconnect(ldap);

            // strApp selects the configuration type, such as "WebApplication".
            string ldapFilter = "vGOConfigType=" + strApp;

            try
            {
                // The subtree search under the configuration DN reads each matching object's data
                // attribute.
                DirectoryEntry coEntry = new DirectoryEntry(m_strServerQualified + m_strCODN, m_strAdUser, m_strAdPass);
                DirectorySearcher ds;
                ds = new DirectorySearcher(coEntry, ldapFilter,
                                          new string[1] { "vGOConfigData" },
                                          SearchScope.Subtree);

                SearchResultCollection results;
                results = ds.FindAll();

                foreach (SearchResult searchResult in results)
                {
                    // Each result's data is parsed from the change-order section and appended to
                    // oApps, so repeated calls accumulate into the same collection.
                    strAppDataEntry = searchResult.Properties["vGOConfigData"][0].ToString();

                    ApplicationCollection tmpapps = new ApplicationCollection(strAppDataEntry, INISections.CO_ApplicationConfiguration);
                    oApps.Add(tmpapps);

                    tmpapps.Clear(); // help GC
                }
            }
            catch (Exception exError)
            {
                // Every failure is turned into a RepositoryConfigurationException that carries the
                // prepared text plus the underlying message.
                string strFailure = strErrMsg + string.Format(" ({0})", exError.Message);
                throw new RepositoryConfigurationException(strFailure);
            }
        }

        /// <summary>
        /// Gets the application list from the repository.
        /// </summary>
        /// <returns>A <see cref="T:Dorvinor.Provisioning.Storage.ApplicationCollection"/> instance representing the list of configured provisioning applications.</returns>
        public override ApplicationCollection GetApplicationList()
        {
            // Three modes are possible. Change-order mode reads the three application types from
            // the configuration DN. LocateInUser mode reads every user path. Otherwise the locator
            // values from the root DN are read, and at least one must succeed.
            ApplicationCollection tmp = new ApplicationCollection();
            // In change-order mode an empty combined result is an error, even if each type was
            // read without failure.
            if (m_bUseCO)
            {
                GetCOList(ref tmp, "WebApplication");
                GetCOList(ref tmp, "WindowsApplication");
                GetCOList(ref tmp, "MainFrameApplication");

                // Zero applications across all three types means nothing is configured, and a
                // configuration exception is thrown.
                if(tmp.Count == 0)
                {
                    string strErrMsg = LocalizationManager.GetString("Storage~Error.NoCOFound");
                    throw new RepositoryConfigurationException(strErrMsg);
                }
                return tmp;
            }

            // Each user path is read with a subtree search. A path that fails is skipped, so this
            // mode can return an empty collection without throwing.
            if (m_bLocateInUser)
            {
                foreach (string s in m_UserPath)
                {
                    try
                    {
                        tmp.Add(GetApplicationList(s, string.Empty, true));
                    }
                    catch
                    {
                    }
                }
                return tmp;
            }

            // Connect to the server
            IntPtr ldap = ConnectToDirectory();
            
            // The locator walk here is bounded by the default naming context of the current
            // domain, because an empty domain makes GetNamingContext read the serverless RootDSE.
            ArrayList arPath = LocateByLocator(ldap, m_strRootDN, GetNamingContext(string.Empty));

            LdapHelper.Disconnect(ldap);

            bool fFound = false;
            // Only RepositoryConfigurationException is skipped per path; any other exception from
            // the read propagates.
            foreach(string s in arPath)
            {
                try
                {
                    tmp.Add(GetApplicationList(s));
                    fFound = true;
                }
                catch (RepositoryConfigurationException)
                {
                }
            }
            // At least one locator path must yield an application list; otherwise a missing-list
            // error is thrown.
            if (!fFound)
            {           
                string strErrMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");
                throw new RepositoryConfigurationException(strErrMsg);
            }
            return tmp;
        }

        /// <summary>
        /// Gets the application list from the path within the repository.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// A <see cref="T:Dorvinor.Provisioning.Storage.ApplicationCollection"/> instance representing the list of configured provisioning applications.
        /// </returns>
        public override ApplicationCollection GetApplicationList(string path)
        {
            // The overload without a user skips the access-control step and reads only the entry
            // at strPath, one level deep.
            return GetApplicationList(path, null);
        }

        /// <summary>
        /// Gets the application list for the current user.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="user">The user.</param>
        /// <returns>
        /// A <see cref="T:Dorvinor.Provisioning.Storage.ApplicationCollection"/> instance representing the list of configured provisioning applications.
        /// </returns>
        public override ApplicationCollection GetApplicationList(string path, string user)
        {
            // Passing false restricts the read to the first list found. The subtree form is used
            // only by the parameterless overload in LocateInUser mode.
            return GetApplicationList(path, user, false);
        }

        #region private
        /// <summary>
        /// Gets the application list.
        /// </summary>
        /// <param name="strPath">The              str path.</param>
        /// <param name="strUser">The              str user.</param>
        /// <param name="fSubtree">if set to <c>true</c> [f subtree].</param>
        /// <returns></returns>
        private ApplicationCollection GetApplicationList(string strPath, string strUser, bool fSubtree)
        {
            #region Check User ACL Orders
            // When a user is given, its logon name is resolved first (only LocateInUser mode
            // changes it), and GetACE is called with the domain-qualified name before any list is
            // read.
            if (!string.IsNullOrEmpty(strUser))
            {
                // The handle serves only FindLogonName and is released right after.
                IntPtr ldap = ConnectToDirectory();
                string username = strUser;
                FindLogonName(ldap, ref username);
                LdapHelper.Disconnect(ldap);
                //Check the ACE of the user
                this.GetACE(GetDomainUsername(username, m_bPrependDomain));
            }
            #endregion
              
            // In change-order mode the path and the fSubtree flag are ignored, and the same
            // three-type read as the parameterless overload is returned.
            if (m_bUseCO)
            {
                ApplicationCollection tmp = new ApplicationCollection();

                GetCOList(ref tmp, "WebApplication");
                GetCOList(ref tmp, "WindowsApplication");
                GetCOList(ref tmp, "MainFrameApplication");
                if (tmp.Count == 0)
                {
                    string strErrMsg = LocalizationManager.GetString("Storage~Error.NoCOFound");
                    throw new RepositoryConfigurationException(strErrMsg);
                }
                return tmp;
            }

            // The missing-list message is shared by all the not-found exits below.
            string strError = LocalizationManager.GetString("Storage~Error.MissingEntlist");
            try
            {
                ApplicationCollection apps = new ApplicationCollection();
                IntPtr ldap = IntPtr.Zero;
              
                // The connection only refreshes the server prefix used to build the search root;
                // it is closed straight away.
                ldap = this.ConnectToDirectory();
                LdapHelper.Disconnect(ldap);                
                
                DirectorySearcher ds= new DirectorySearcher();                  // The directory searcher
                ds.SearchRoot = new DirectoryEntry(m_strServerQualified + strPath);
                
                // A list is a configuration object whose type is "Entlist"; its data attribute
                // holds the serialized applications.
                ds.Filter      = "(&(objectClass=vGOConfig)(vGOConfigType=Entlist))";
                ds.PropertiesToLoad.Add("vGOConfigData");
                // The first search looks only at the direct children of strPath.
                ds.SearchScope = SearchScope.OneLevel;
                SearchResult oResult = ds.FindOne();

                if (oResult == null)
                {
                    // In LocateInUser mode a missing list is looked for at each parent level, up
                    // to the default naming context. Reaching an empty path throws the
                    // missing-list error.
                    if (m_bLocateInUser)
                    {
                        // An empty domain means the bound comes from the serverless RootDSE.
                        string pstrDefault = GetNamingContext(string.Empty);
                        do 
                        {
                            MoveUpTheTree(ref strPath, pstrDefault);
                            if (strPath.Length <= 0)
                            {
                                throw new RepositoryConfigurationException(strError);
                            }
                            ds.SearchRoot = new DirectoryEntry(m_strServerQualified + strPath);
                            oResult = ds.FindOne();
                        } while (oResult == null);
                    }

                    // Outside LocateInUser mode there is no upward search; a missing list at
                    // strPath is an error straight away.
                    if (oResult == null)
                    {                    
                        throw new RepositoryConfigurationException(strError);
                    }
                }

                // Without subtree mode only the first found list is parsed. Empty data is skipped,
                // which leaves an empty collection.
                if (!fSubtree)
                {
                    string strData = oResult.Properties["vGOConfigData"][0] as string;
                    if (!string.IsNullOrEmpty(strData))
                    {
                        ApplicationCollection tmpapps = new ApplicationCollection(strData);
                        apps.Add(tmpapps);
                        tmpapps.Clear(); // help GC
                    }
                }
                else 
                {
                    // Subtree mode searches again from the current search root, which may have
                    // moved up, and collects every list beneath it.
                    ds.SearchScope = SearchScope.Subtree;
                    SearchResultCollection oResults = ds.FindAll();

                    foreach (SearchResult result in oResults)
                    {
                        // Each result's first data value is parsed; entries with empty data are
                        // skipped.
                        string strData = result.Properties["vGOConfigData"][0] as string;
                        if (!string.IsNullOrEmpty(strData))
                        {
                            ApplicationCollection tmpapps = new ApplicationCollection(strData);
                            apps.Add(tmpapps);
                            tmpapps.Clear(); // help GC
                        }
                    }
                }
                // An empty result is possible here; callers such as IsValidSetup check the count.
                return apps;
            }
            catch (RepositoryConfigurationException e)
            {
                throw e;
            }
            catch (Exception ex)
            {
                // we don't want to swallow the error from storage
                throw new RepositoryConfigurationException(ex.Message);
            }
        }

        #endregion
        #endregion 
        #endregion

        #region Helpers

        /// <summary>
        /// Gets the user container name.
        /// </summary>
        /// <param name="username">The              username.</param>
        /// <param name="bPrependDomain">if set to <c>true</c> [b prepend domain].</param>
        /// <returns>
        /// return the valid included CN of the user's online name (normalized) based on the status of the backend store
        /// </returns>
        public override string GetUserContainerName(string username, bool bPrependDomain)
        {
            // The name and domain are split with the instance flag m_bPrependDomain; the
            // bPrependDomain argument decides only the prefix added at the end.
            string logonName = GetUserName(username, m_bPrependDomain);
            string logonDomain= GetUserDomain(username, m_bPrependDomain);

            IntPtr ldap = ConnectToDirectory();

            try
            {
                // In LocateInUser mode the name is the directory full name, made safe for use as a
                // CN. Otherwise it is the directory logon name from the first user path that has
                // the account.
                if (m_bLocateInUser)
                {
                    string fullname = logonName;
                    // FindFullName reads m_strUserName, so it is set here when empty; a non-empty
                    // value from an earlier call is left as it is.
                    if (string.IsNullOrEmpty(m_strUserName))
                    {
                        m_strUserName = username;
                    }
                    // The first user path where the account is found ends the loop. If no path
                    // finds it, the logon name stays as the full name.
                    foreach (string s in m_UserPath)
                    {
                        if (FindFullName(ldap, s, ref fullname))
                        {
                            break;
                        }
                    }

                    //MSDN's recommendation is that:   any " ", "#",  "+",  ",",  "\",  
                    //                                "<",  ">",  ";"  and  "\0"  need to be escaped
                    StringBuilder sb = new StringBuilder(EscapeUserName(fullname));
                    // After escaping, each "\," pair becomes a single space with the backslash
                    // removed. For example "Doe, Jane" escapes to "Doe\, Jane" and ends as "Doe
                    // Jane", with two spaces.
                    for (int nPos = 0; nPos < sb.Length; nPos++)
                    {
                        char ch = sb[nPos];
                        if (ch == '\\')
                        {
                            int temp = nPos + 1;
                            if ((temp < sb.Length) && sb[temp] == ',')
                            {
                                sb.Remove(nPos, 1);
                                sb[nPos] = ' ';
                            }
                        }
                      }
                    // Other escapes, such as "\/", remain in the returned name.
                    logonName = sb.ToString();
                }
                else 
                { 
                    // Each user path is searched one level deep with the account filter. The first
                    // entry's sAMAccountName replaces the logon name.
                    string strFilter = GetUserNameFilter(logonName, logonDomain);
                    foreach (string s in m_UserPath)
                    {
                        IntPtr resultset =  LdapHelper.SearchAD(ldap, s, (int)SearchScope.OneLevel, strFilter, new string[2] {"sAMAccountName", "CN"}, false);
                        IntPtr theData;
                        if (resultset != IntPtr.Zero)
                        {
                            theData = LdapHelper.GetFirstEntry(ldap,resultset); 

                            if (theData != IntPtr.Zero)
                            {
                                string strUsercn = LdapHelper.GetValue(ldap, theData, "sAMAccountName");

                                // An entry without sAMAccountName stops the loop and keeps the
                                // name from the split.
                                if (string.IsNullOrEmpty(strUsercn))
                                {
                                    break;
                                }

                                logonName = strUsercn;
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The handle is released even when a search throws.
                LdapHelper.Disconnect(ldap);
            }

            // With prepending, the first label of the domain goes in front of the name. For
            // example "corp.local" and "jdoe" give "corp.jdoe".
            if (bPrependDomain && logonDomain.Length > 0)
            {
                // Splitting into at most two parts keeps only the first label; the rest of the
                // domain is ignored.
                string[] s = logonDomain.Split(new char[] {'.'}, 2);
                return string.Format("{0}.{1}", s[0], logonName);
            }

            return logonName;
        }

        /// <summary>
        /// Escapes the name of the user.
        /// </summary>
        /// <param name="uName">Name of the u.</param>
        /// <returns></returns>
        public string EscapeUserName(string uName) 
        { 
            // The name is edited in place, and the loop index skips over every character that an
            // escape covers.
            StringBuilder theUserName = new StringBuilder(uName); 

            // ',' and '/' get a leading backslash; an existing backslash keeps the
            // character after it, and a trailing backslash is dropped.
            for (int i = 0; i < theUserName.Length; )
            {
                // For example "a,b\c\" becomes "a\,b\c": the comma gains a backslash, "\c" is kept
                // and the trailing backslash is removed.
                char curChar = theUserName[i];

                switch (curChar)
                {
                    // After the insert the index moves past both the new backslash and the
                    // character, so that character is not seen again.
                    case ',':
                    case '/':
                        theUserName.Insert(i, '\\');
                        i += 2;
                        break;
                                            
                    default:
                        // A backslash protects the next character, so an existing "\," is not
                        // escaped a second time.
                        if (curChar == '\\')
                        {
                            i++;
                            if (i == theUserName.Length)
                            {
                                // A backslash in the last position protects nothing, so it is
                                // removed and the loop ends.
                                theUserName.Remove(i-1, 1);
                            }
                            else
                            {
                                i++;
                            }
                        }
                        else
                        {
                            i++;
                        }
                        break;
                }
                
            }

            return (theUserName.ToString());
        } 

        /// <summary>
        /// Gets the name of the naming context.
        /// </summary>
        /// <param name="strDomain">The              str domain.</param>
        /// <returns></returns>
        public string GetNamingContext(string strDomain)
        {
            // The default naming context is read from RootDSE, such as "dc=corp,dc=local". It
            // serves as the upper bound for the upward MoveUpTheTree walks.
            string strPath       = String.Empty;
            string strDefaultCnx = String.Empty;
            DirectoryEntry entry = null;

            if (strDomain.Length == 0)
            {
                 strPath       = @"LDAP://RootDSE";
            }
            else
            {
                 strPath       = @"LDAP://" + strDomain + @"/RootDSE";
            }
            try
            {
                // Errors while binding or reading are swallowed, and the value stays empty.
                entry = new DirectoryEntry(strPath);
                strDefaultCnx = (string)entry.Properties["defaultNamingContext"].Value;
            }
            catch
            {}

            // If the named domain gave nothing, the serverless RootDSE is tried once as a
            // fallback.
            if (( strDomain.Length > 0 ) && (strDefaultCnx.Length == 0) )
            {
                strPath       = @"LDAP://RootDSE";
                try
                {
                    entry = new DirectoryEntry(strPath);
                    strDefaultCnx = (string)entry.Properties["defaultNamingContext"].Value;
                }
                catch
                {}
            }

		    // An empty string means neither read succeeded. The walks then have no naming-context
		    // bound.
		    return (strDefaultCnx);
        }

        /// <summary>
        /// Grant Rights to a specified Username
        /// </summary>
        /// <param name="strUsername">This should be sent down as <MachineName>/<Username></param>
        /// <param name="strObjectDN">The object DN.</param>
        public override void GrantRightsToUser(string strUsername, string strObjectDN)
        {
            // The configured servers are tried in list order with the five-argument overload. The
            // first success stops the loop, and each server's failure is discarded.
            bool fset = false;
            // The elements of m_Server are treated as BaseStorage.Server values, which supply the
            // host and port for each attempt.
            foreach (BaseStorage.Server svr in m_Server)
            {
                try
                {
                    this.GrantRightsToUser( strUsername, strObjectDN,
                        svr.strServer, svr.iPort, m_bUseSSL);

                    fset = true;
                    break;
                
                }
                catch
                {

                }

            }

            // Only when every server failed is SetSecurityException thrown.
            if (!fset)
            {
                throw new SetSecurityException();
            }
        }
        #endregion

        #region Configuration Readiness Check
        /// <summary>
        /// Checks the settings.
        /// </summary>
        /// <param name="oValues">The      collection.</param>
        /// <returns>Whether the repository settings is valid.</returns>
        public bool IsValidSetup(RegistryValueCollection oValues)
        {
            // The last error message seen while reading application lists is kept, so a final
            // failure reports the specific cause instead of a generic text.
            string strErrMsg = string.Empty;

            // Domain prepending and LocateInUser are rejected together before the directory is
            // touched at all.
            if (m_bPrependDomain && m_bLocateInUser)
            {
                throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.SettingsConflict"));
            }

            // Impersonate 
            m_uImpersonated = m_uWho.Impersonate();         // Change to ve GO User
            try
            {
                // Preps

                // Connect to the server
                IntPtr ldap = ConnectToDirectory();

                ArrayList arPath = null;
                // The search paths are resolved exactly as Search resolves them, so a setup that
                // passes here has the same roots that searches will use.
                this.ProcessLocateSearchPath(ldap, out arPath);

                LdapHelper.Disconnect(ldap);
            
                // LocateInUser mode needs at least one existing user path. The other mode needs a
                // configured root DN.
                if (m_bLocateInUser)
                {
                    if (arPath.Count == 0)
                    {
                        throw new RepositoryConfigurationException(
                            LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(BaseStorage.TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirUserPath")));
                    }
                }
                else if (m_strRootDN.Length == 0)
                {
                    // The root DN is required because the locator walk and the fallback roots all
                    // start from it.
                    throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingRootDN"));
                }
            
                // With change orders or role groups on, the configuration DN must exist.
                if  (m_bUseCO || m_bRoleGroup)
                {
                    if  (!DirectoryEntryExists(m_strServerQualified + m_strCODN))
                    {
                        throw new RepositoryConfigurationException(
                            LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(BaseStorage.TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirCODN")));
                    }

                }
  
                // Validate enough leaf elements but drop out as soon as first success
                bool fApps = false;

                // Every user path must exist, and at least one of them must yield a non-empty
                // application list.
                if (m_bLocateInUser)
                {
                    foreach (string s in arPath)
                    {
                        // A single missing path fails the whole check, even if other paths are
                        // fine.
                        if (!DirectoryEntryExists(m_strServerQualified + s))
                        {
                            throw new RepositoryConfigurationException(
                                LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(BaseStorage.TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirUserPath")));
                        }

                    
                        try
                        {
                            // A failed read only records its message, so the remaining paths still
                            // get their chance.
                            ApplicationCollection appcol = GetApplicationList(s);
                            if (appcol.Count > 0)
                            {
                                fApps = true;
                            }
                        }
                        catch(Exception e)
                        {
                            strErrMsg = e.Message;
                        }
                    }
                }
                else
                {
                    // The root DN itself must exist before the locator paths are checked.
                    if (!DirectoryEntryExists(m_strServerQualified + m_strRootDN))
                    {
                        throw new RepositoryConfigurationException(
                            LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(BaseStorage.TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirRootDN")));
                    }

                    // Each locator path is checked; a path holding ou=People must exist and is
                    // then moved up one level, so the list is read from its parent.
                    foreach (string thePath in arPath)
                    {

                        string strPath = thePath;
                        // The comparison is made in upper case, so "OU=PEOPLE," and "ou=People,"
                        // both match.
                        if (strPath.ToUpper().IndexOf("ou=People,".ToUpper()) > -1)
                        {
                            if (!DirectoryEntryExists(m_strServerQualified + strPath))
                            {
                                throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingPeople"));
                            }

                            // The empty bound lets MoveUpTheTree move up without a naming-context
                            // stop.
                            MoveUpTheTree(ref strPath, string.Empty);
                        }

                        // As in the other branch, only the message of a failure is recorded, and
                        // the loop goes on.
                        try
                        {
                            ApplicationCollection appcol = GetApplicationList(strPath);
                            if (appcol.Count > 0)
                            {
                                fApps = true;
                            }
                        }
                        catch(Exception Ex)
                        {
                            strErrMsg = Ex.Message;
                        }
                    }
                }

                // No path with applications is a setup error. The recorded message is preferred,
                // then a text that depends on the change-order mode.
                if  (!fApps)
                {
                    if ( strErrMsg.Length == 0)
                    {
                        if (m_bUseCO)
                        {
                            strErrMsg = LocalizationManager.GetString( "Storage~Error.NoCOFound");
                        }
                        else
                        {
                            strErrMsg = LocalizationManager.GetString( "Storage~Error.EmptyEntlist");
                        }
                    }
                    throw new RepositoryConfigurationException(strErrMsg);
                }

                return (true);
            }
            finally
            {
                m_uImpersonated.Undo();
            }
        }
        #endregion

        #region Group
        
        #region NotIStorage
        /// <summary>
        /// Determines whether [is valid group] [the specified str name].
        /// </summary>
        /// <param name="strName">Name of the              string.</param>
        /// <param name="strGroup">The              string group.</param>
        /// <returns>
        /// 	<c>true</c> if [is valid group] [the specified str name]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidGroup(string strName, string strGroup)
        {
            // Every name and group pair is accepted without consulting the directory.
            return true;
        }

        /// <summary>
        /// Determines whether [is valid user] [the specified str name].
        /// </summary>
        /// <param name="strName">Name of the str.</param>
        /// <param name="strPass">The STR pass.</param>
        /// <returns>
        /// 	<c>true</c> if [is valid user] [the specified str name]; otherwise, <c>false</c>.
        /// </returns>
        public string IsValidUser(string strName, string strPass)
        {
            // Impersonate 
            m_uImpersonated = m_uWho.Impersonate();         // Change to ve GO User

            try
            {
                // Connecting with the given name and password is the check itself: a failure
                // surfaces as the exception from ConnectToServer, and success disconnects at once.
                BaseStorage.Server svr = BaseStorage.ConnectToServer(m_Server, strName, strPass, m_bUseSSL);
                IntPtr ldap = svr.intPtr;
                LdapHelper.Disconnect(ldap);  // Disconnect

                // On success the name is returned unchanged.
                return strName;
            }
            finally
            {
                m_uImpersonated.Undo();
            }
        }

        #endregion

        #region IStorage
        /// <summary>
        /// Gets the rights collection.
        /// </summary>
        /// <param name="strAppName">Name of the              string app.</param>
        /// <returns></returns>
        public ArrayList GetRightsCollection(string strAppName)
        {
            // With role groups off, null is returned and nothing is read from the directory.
            if (!m_bRoleGroup)
            {
                return null;
            }

            // Impersonate 
            m_uImpersonated = m_uWho.Impersonate();         //Change to ve GO User

            try
            {
                // Connect - Do we need the Config/naming context? If we stay in the same naming context, no.
                IntPtr ldap = IntPtr.Zero;
                BaseStorage.Server svr = new BaseStorage.Server();

                // The connection with the stored account refreshes the server prefix that
                // GetCOAppGuid and GetPermissionRights build their paths from, then it is closed.
                svr = BaseStorage.ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);

                ldap = svr.intPtr;

                m_strServerQualified = svr.strServerQualified;
                m_strServer = svr.strServer;
                m_nPort = svr.iPort;

                LdapHelper.Disconnect(ldap);

                // Role groups: From DN to the DD GUID, get the DD root from the allowed list
                SortedList appInfo = new SortedList(); // our sorted list of apps and guids

                string GUID = string.Empty;		// The DD entry GUID

                // Define types
                // ApplicationConfig, CO_RightsList, MainFrameApplicationConfig, //vGOConfigType=ProvisioningRights

                RightsCollection tmpRights = new RightsCollection();
            
                // An unknown application leaves the GUID empty, and GetPermissionRights is still
                // called with that empty value.
                GetCOAppGuid(out GUID, strAppName);
                GetPermissionRights(GUID, ref tmpRights);

                // Only the rights list of the temporary collection is returned; the collection
                // itself is dropped.
                return tmpRights.Rights;
            }
            finally
            {
                m_uImpersonated.Undo();
            }
        }


        /// <summary>
        /// Gets the  Delete user rights.
        /// </summary>
        /// <returns></returns>
        public bool GetDeleteUserRight()
        {
            // Without role groups every caller holds the delete right. With them, the right exists
            // only if a provisioning-rights object named "deletessouser" is under the
            // configuration DN.
            string strData = string.Empty;

            bool hasIt = false;

            if ( m_bRoleGroup == false)
            {
                return true;
            }

            // Impersonate 
            m_uImpersonated = m_uWho.Impersonate();         //Change to ve GO User

            try
            {
                // Connect - Do we need the Config/naming context? If we stay in the same naming context, no.
                IntPtr ldap = IntPtr.Zero;
                BaseStorage.Server svr = new BaseStorage.Server();

                // The stored account is used to pick a server and refresh the server fields, and
                // the connection is closed right after.
                svr = BaseStorage.ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);

                ldap = svr.intPtr;

                m_strServerQualified = svr.strServerQualified;
                m_strServer = svr.strServer;
                m_nPort = svr.iPort;

                LdapHelper.Disconnect(ldap);
            
                // Define types
                // ApplicationConfig, CO_RightsList, MainFrameApplicationConfig, //vGOConfigType=ProvisioningRights
                string ldapFilter      = "vGOConfigType=ProvisioningRights";
            
                try
                {
                    string theData = String.Empty;

                    // The configuration DN is bound with the stored credentials, not with the
                    // impersonated identity.
                    DirectoryEntry root = new DirectoryEntry(m_strServerQualified + m_strCODN, m_strAdUser, m_strAdPass);
                    DirectorySearcher ds = new DirectorySearcher(root, ldapFilter, new string[2] { "CN", "vGOConfigData" },  SearchScope.Subtree);

                    SearchResultCollection results;
                    results = ds.FindAll();

                    // Results are scanned until the first match; the comparison ignores case, so
                    // "DeleteSSOUser" also counts.
                    foreach (SearchResult searchResult in results)
                    {
                        theData = searchResult.Properties["CN"][0].ToString();
                        if (theData.ToLower() == "deletessouser")
                        {
                            hasIt= true;
                            break;
                        }
                     }
                }
                catch (Exception ex)
                {
                    string goHere = ex.Message;
                }

                // Any failure during the search leaves hasIt false, so errors deny the right
                // rather than throw.
                return hasIt;
            }
            finally
            {
                m_uImpersonated.Undo();
            }
        }
        #endregion
    }

    #endregion
}
