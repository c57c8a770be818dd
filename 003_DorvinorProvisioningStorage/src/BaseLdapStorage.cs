using System;
using System.Collections;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Text;
using Dorvinor.Provisioning.Resources; 

namespace Dorvinor.Provisioning.Storage
{
	/// <summary>
	/// Base implementation of <see cref="IStorage"/> interface for MS Active Directory<br/>
	/// and Sun(tm) One Directory Services.<br/>
	/// Able to use Credential Objects (CO), Role Groups to store grant/deny rights,<br/>
	/// User repositories using a Locator, or a Default User Path.
	/// </summary>
	public class BaseLdapStorage : BaseStorage
	{
		public struct LdapValues
		{
		    public ArrayList v_Server;
		    public bool v_bUseSSL;
		    public string v_RootDN;
		    public string v_UserPath;
		    public string v_UserPrepend;
		    public string v_AdUser;
			public string v_AdPass;
		    public bool v_bUseCO;
		    public bool v_bRoleGroup;
		    public string v_CODN;
		    public string v_GroupDN;
		}
		
		public const string TOKEN_NAME = "$NAME";
		public const string TOKEN_GROUP = "$GROUP";

		protected string m_strServer;
		protected int    m_nPort;
		protected bool   m_bUseSSL;
		protected ArrayList m_Server;
		protected DirectoryType m_DirectoryType;
		protected string m_strServerQualified;
		
		protected StringCollection m_scUserPath;

		protected bool   m_bStopAtRoot;
		protected string m_strRootDN;
		protected string m_strPeopleDN;

		protected string m_strUserName;
		protected string m_strUserId;

		protected string m_strContainerName;
		protected string m_strUserRoot;
		protected string m_strUserPrepend;

		protected string m_strAdUser;
		protected string m_strAdPass;

		protected char[] m_chSpecial;
		protected char[] m_chInvalid;

		protected bool   m_bUseCO;
		protected bool   m_bRoleGroup;

		protected string m_strCODN;
		protected string m_strGroupDN;

		public BaseLdapStorage()
		{
			m_bUseCO = false;
			m_bRoleGroup = false;
			m_strGroupDN = String.Empty;

			m_strCODN = String.Empty;
			m_strUserRoot = String.Empty;

			m_strUserName = String.Empty;
			m_strUserPrepend = String.Empty;
			m_strPeopleDN = String.Empty;
			m_scUserPath = new StringCollection();
			m_strContainerName = String.Empty;
			m_bPrependDomain = false;
			m_Server = new ArrayList();
			m_strAdUser = null;
			m_strAdPass = null;
			m_bStopAtRoot  = true;
			m_DirectoryType = DirectoryType.Unknown;
			m_chSpecial = InvalidChars.ToCharArray();
			m_chInvalid = new char[]{'=','\\'};
		}

		protected void InitLocalValues(LdapValues lValue)
		{
			m_bUseSSL = lValue.v_bUseSSL;
			m_Server = lValue.v_Server;
			m_strAdUser = lValue.v_AdUser;
			m_strAdPass = lValue.v_AdPass;
			m_strRootDN = lValue.v_RootDN;
			m_bUseCO = lValue.v_bUseCO;
			m_bRoleGroup = lValue.v_bRoleGroup;
			m_strCODN = lValue.v_CODN;
			m_strGroupDN = lValue.v_GroupDN;
			m_strUserPrepend = lValue.v_UserPrepend;

			// Split the userPath and load the path collection
			string userPath = lValue.v_UserPath;
			// Paths are upper-cased, trimmed and de-duplicated, so later lookups against
			// m_scUserPath must upper-case their key. For example, "ou=a; OU=A ;" yields the
			// single entry "OU=A", because empty pieces are dropped.
			string[] arUserPath = userPath.Split(';');
			foreach (string path in arUserPath)
			{
				string strPath = path.ToUpper().Trim();
				if (!String.IsNullOrEmpty(strPath)
					&& !m_scUserPath.Contains(strPath))
				{
					m_scUserPath.Add(strPath);
				}
			}
		}

		protected void InitStorage(RegistryValueCollection oValues, string strStorage, ref LdapValues lValue)
		{
			string path;
			string value;

			//Are we using SSL connections
			try
			{
				path = strStorage + "UseSSL";
				value = GetRegistryValue(path, oValues);
				// Only the exact string "1" turns the option on. Any other value, or a read that
				// throws, leaves it off.
				lValue.v_bUseSSL = value == "1" ? true : false;
			}
			catch
			{
				lValue.v_bUseSSL = false;
			}
		  
			//Get the proper Server name for the Repository
			ServerCollection serverList = GetServers(strStorage + "Server", oValues);
			lValue.v_Server = serverList.ServerArrayList();
		   
			//Get the User name if one is specified
			try
			{
				path = strStorage + "UserName";
				lValue.v_AdUser = GetRegistryValue(path, oValues);
				path = strStorage + "UserPass";
				lValue.v_AdPass = GetRegistryValue(path, oValues);
			}
			catch
			{
				lValue.v_AdUser = null;
				lValue.v_AdPass = null;
			}
		   
			//Get the active directory root context to limit the searching
			path = strStorage + "Root";
			try
			{
				lValue.v_RootDN = GetRegistryValue(path, oValues);
			}
			catch (Exception)
			{
				lValue.v_RootDN = string.Empty;
			}

			//Get the activedirectory/ldap path to the where the User is stored
			try
			{
				path = strStorage + "UserPath";
				lValue.v_UserPath = GetRegistryValue(path, oValues);
			}
			catch
			{
				lValue.v_UserPath = string.Empty;
			}
		   
			//Get the user prepend lable
			try
			{
				path = strStorage + "UserPrePend";
				lValue.v_UserPrepend = GetRegistryValue(path, oValues);
			}
			catch (Exception)
			{
				lValue.v_UserPrepend = "UID";
			}
			// The prefix falls back to "UID" both when the read throws and when it returns an
			// empty value.
			if (string.IsNullOrEmpty(lValue.v_UserPrepend))
			{
				lValue.v_UserPrepend = "UID";
			}
		   
			//Get the Credential Object Usage
			try
			{
				path = strStorage + "UseCO";
				value = GetRegistryValue(path, oValues);
				if (value == "1")
					lValue.v_bUseCO = true;
				else
					lValue.v_bUseCO = false;
			}
			catch
			{
				lValue.v_bUseCO = false;
			}
		   
			//Get the Role Group Usage
			try
			{
				path = strStorage + "RoleGroup";
				value = GetRegistryValue(path, oValues);
				if (value == "1")
					lValue.v_bRoleGroup = true;
				else
					lValue.v_bRoleGroup = false;
				
				//if we have specified to use the rolegroup, we also need to turn on usecredentialobujects
				//since we kin use either a group OR a credential object but we need both.
				if (lValue.v_bRoleGroup == true)
					lValue.v_bUseCO = true;
			}
			catch
			{
				lValue.v_bRoleGroup = false;
			}
		  
			//Get the Credential Object DN
			path = strStorage + "RootCO";
			try
			{
				lValue.v_CODN = GetRegistryValue(path, oValues);
			}
			catch
			{
				lValue.v_CODN = string.Empty;
			}

			// Get the GroupDN
			path = strStorage + "GroupDN";
			try
			{
				lValue.v_GroupDN = GetRegistryValue(path, oValues);
			}
			catch
			{
				lValue.v_GroupDN = string.Empty;
			}
		}
		
		protected virtual string GetUserObjectPrefix()
		{
			return m_strUserPrepend;
		}

		/// <summary>
		/// Locate a user entry given the DN prefix.
		/// </summary>
		/// <param name="strUsername">The username to verify</param>
		/// <returns>The found DN</returns>
		/// <exception cref="UserNotFoundException" />
		/// <exception cref="RepositoryConfigurationException" />
		public string CheckUsersDir(string strUsername)
		{
			return CheckUsersDir(strUsername, false);
		}

		/// <summary>
		/// Locate a user entry given the DN prefix.
		/// </summary>
		/// <param name="strUsername">The username to verify</param>
		/// <param name="fAnonymous">If true, restricts user to anonymous access</param>
		/// <returns>The found DN</returns>
		/// <exception cref="UserNotFoundException" />
		/// <exception cref="RepositoryConfigurationException" />
		public string CheckUsersDir(string strUsername, bool fAnonymous)
		{
			string foundPath = string.Empty;
			bool found = false;

			// The name is upper-cased before the filter is built, so the search value sent to the
			// server is always upper case.
			strUsername = strUsername.ToUpper();
			
			string filter;
			// A name already in "attr=value" form keeps its own attribute name and only the value
			// part is escaped. For "CN=a*b" the filter becomes "CN=" plus the escaped "A*B".
			int eqpos = strUsername.IndexOf('=');
            if (eqpos > -1) {
				filter = strUsername.Substring(0, eqpos + 1) + EscapeName(strUsername.Substring(eqpos + 1));
            } else {
                filter = GetUserObjectPrefix() + "=" + EscapeName(GetUserName(strUsername, false)); 
            }

			IntPtr oLdap = new IntPtr();
			IntPtr oResults;
			int nCount;
			try
			{
				// Login
				Connect(out oLdap, fAnonymous);

				// Find User context
				foreach (string searchPath in m_scUserPath)
				{
					oResults = LdapHelper.SearchLDAP(oLdap, searchPath, LDAP.LDAP_SCOPE_ONELEVEL, filter, new string [] {GetUserObjectPrefix()}, false);
					if (!oResults.Equals(IntPtr.Zero))
					{
						nCount = LdapHelper.GetEntryCount(oLdap, oResults);
						if (nCount != 0)
						{
							if (nCount != 1 || found)
							{
								// Multiple users with same name
								throw new UserNotFoundException(LocalizationManager.GetString("Storage~Error.MultiUserFound"));
							}
							found = true;
							foundPath = searchPath;
						}
					}
				}

				if (!found)
				{
					//we can't find the user - this is a bit of a delimma, because the dn of the
					//users is not stored - we need to know where the user is - are they in the default
					//path?
					//we are also not sure if the dn was updated to a user stored elsewhere!
					throw new UserNotFoundException(LocalizationManager.GetString("Storage~Error.LDAPUserNotFound"));
				}
			}
			finally
			{
				LdapHelper.Disconnect(oLdap);
			}
			return foundPath;
		}

		// return the final login DN, given the username passed in
		public override string GetUserRoot(string username)
		{
			//Well, the user could have switched to another user 
			//so we really have to do the ldap to find the container
			//for the user. 
			if (m_strUserRoot != string.Empty)
			{
				// If looking for the same user, no need to do repository lookup again
				if (username.ToUpper().Equals(m_strUserName.ToUpper()))
				{
					return m_strUserRoot;
				}
				else
				{
					// Second lookup: need to get user's actual root
					return GetUserBase(username);
				}
			}
			else
			{
				//we don't have anything beginnning with the username - this must have 
				//been a direct login to ssm
				//if the username is empty, we will return the root
				if (username == string.Empty)
				{
					return m_strPeopleDN;
				}
				else
				{
					//first time = Find the DN for the name
					return GetUserBase(username);
				}
			}
		}

		/// <summary>
		/// Locate a user container in repository given username
		/// </summary>
		/// <param name="username">The username to locate</param>
		/// <returns>User container DN</returns>
		protected string GetUserBase(string username)
		{
			string userroot = String.Empty;

			// Set current user name
			m_strUserName = username; 

			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			try
			{
				try
				{
					// Locate user container
					ProcessLocateUser(ldap, ref userroot);
				}
				catch
				{
					throw new UserNotFoundException();
				}
			}
			finally
			{
				LdapHelper.Disconnect(ldap);
			}

			//get the username
			m_strContainerName = GetUserContainerName(username, m_bPrependDomain);
			//get the Logon object path
			if (userroot.Length == 0)
			{
			    userroot = m_strRootDN;
			}
			if (DirectoryEntryExists(m_strServerQualified + "ou=People," + userroot))
			{
				// People container found
				m_strPeopleDN = "ou=People," + userroot;
			}
			else if (DirectoryEntryExists(m_strServerQualified + userroot))
			{
				// User data in top-level container
				m_strPeopleDN = userroot;
			}
			else
			{
				throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, userroot));
			}

			m_strUserRoot = m_strPeopleDN;

			return m_strUserRoot;
		}
		
		/// <summary>
		/// Retrieve the appropriate username for the options chosen.
		/// </summary>
		/// <param name="username">user name</param>
		/// <param name="bPrependDomain">prepend the domain flag</param>
		/// <returns>Appropriate user name</returns>
		public override string GetUserName(string username, bool bPrependDomain)
		{
			return username;
		}

		/// <summary>
		/// Retrieve the appropriate domain user root for the options chosen.
		/// </summary>
		/// <param name="username">user name</param>
		/// <param name="bPrependDomain">prepend the domain flag</param>
		/// <returns>Appropriate domain user name</returns>
		public override string GetUserDomain(string username, bool bPrependDomain)
		{
			// Not supported
			return String.Empty;
		}

		/// <summary>
		/// Locate user container in repository
		/// </summary>
		/// <param name="ldap">Existing repository connection</param>
		/// <param name="strRoot">Current root DN</param>
		/// <returns>True</returns>
		/// <remarks>Method no longer throws exceptions, just returns false.</remarks>
		private bool ProcessLocateUser(IntPtr ldap, ref string strRoot)
		{
			//***** This was a tough problem.  We have to find a LDAP path for the user
			//***** since its not stored anywhere
			//*****
			//*****	 Let's try and make it easy then tough
			//*****	   - first let's see if the logon object is where its supposed to be
			//*****       if it is we are done and we know where the user is stored
			//*****	   - if not, look for vgoLocator as a child to the user reposotory root (specified in registry)
			//*****           - the locator object will have an attribute that tells us a logon path
			//*****	   - if there is no locator, seach down the tree one level at a time looking for a locator
			//*****  Also ---NOTE--- we need to keep track of the root for the next query "People"

			string strUserLocator = GetUserContainerName(m_strUserName, m_bPrependDomain);
			string strSearchRoot = string.Empty;

			bool blnResults = false;

			// First try the fixed location "CN=<name>," under the current people DN. If that entry
			// exists, the root is whatever follows "ou=People," in it.
			string strDN = "CN=" + strUserLocator + "," + m_strPeopleDN;
			
			blnResults = DirectoryEntryExists(m_strServerQualified + strDN);
			if (blnResults == true)
			{
			    // Both sides are upper-cased so the match ignores case, and the offset stays valid
			    // in the original string because upper-casing here keeps the length the same.
			    int nPos = strDN.ToUpper().IndexOf("ou=People,".ToUpper());
			    if (nPos > -1)
			    {
			        strRoot = strDN.Substring(nPos + "ou=People,".Length);
			    }
			    else
			    {
			        strRoot = m_strRootDN;
			    }
				return blnResults;
			}
			strSearchRoot = string.Empty;
			// With m_bStopAtRoot, the upward walk is bounded by the dc=/o= naming context of the
			// root DN.
			if (m_bStopAtRoot == true)
			{
				strSearchRoot = GetNamingContextFromPath(m_strRootDN);
			}
			strDN = m_strRootDN;
			return LocateTheRoot(ldap, ref strRoot, strDN, strSearchRoot);
		}
		
		/// <summary>
		/// Locate the user entry from the given search path.
		/// </summary>
		/// <param name="ldap">The connected ldap server.</param>
		/// <param name="strRoot">The search path.</param>
		/// <param name="strUser"></param>
		/// <param name="strDefaultNamingContext">The DefaultNamingContext of the repository.</param>
		/// <returns></returns>
		/// <remarks>
		/// Method no longer throws exception, just returns false if Locator not found.
		/// </remarks>
		protected bool LocateTheRoot(IntPtr ldap, ref string strRoot, string strUser, string strDefaultNamingContext)
		{
			//***** We don't have the location to look for the user anywhere in our repository.  Try and locate
			//***** the <root>/vgoLocator that contains this information.
			//***** Let's look for the user specific object here, then check for a "default" attribute
			//*****

			string strTheUser = strUser;

			//***** see if the user is in the dsaccess path
			string filter = "CN=" + EscapeName(GetUserName(m_strUserName, false));

			// Search with specific name ...
			if (!LocateByUser(ldap, strTheUser, ref strRoot, filter, strDefaultNamingContext))
			{
				// ...else If searching for specific name fails, try with "default"
				filter = "CN=default";
				return LocateByUser(ldap, strTheUser, ref strRoot, filter, strDefaultNamingContext);
			}

			return true;
		}

		/// <summary>
		/// Locate the user entry from the specified path or (if not found) the default path.
		/// </summary>
		/// <param name="ldap">The connected ldap server.</param>
		/// <param name="strSearchRoot"></param>
		/// <param name="strRootPath"></param>
		/// <param name="strObjectName"></param>
		/// <param name="strDefaultNamingContext"></param>
		/// <returns></returns>
		/// <remarks>
		/// Method no longer throws exceptions, just returns false.
		/// </remarks>
		private bool LocateByUser(IntPtr ldap, string strSearchRoot, ref string strRootPath,  string strObjectName, string strDefaultNamingContext)
		{
			// The loop walks up from strSearchRoot, moving one level up when a level has no
			// vgoLocator or no matching entry. It ends when the root becomes empty.
			while (!strSearchRoot.Equals(String.Empty))
			{
				string strNewRoot = "ou=vgoLocator," + strSearchRoot;
				try
				{
					IntPtr ldapSearch = LdapHelper.SearchLDAP(ldap, strNewRoot, LDAP.LDAP_SCOPE_ONELEVEL, strObjectName, new string [2] {"vGoLocatorAttribute", "CN"}, false);
					if (ldapSearch == IntPtr.Zero)
					{
						MoveUpTheTree(ref strSearchRoot, strDefaultNamingContext);
						continue;
					}
					
					IntPtr ldapEntry = LdapHelper.GetFirstEntry(ldap, ldapSearch);
					if (ldapEntry == IntPtr.Zero)
					{
						MoveUpTheTree(ref strSearchRoot, strDefaultNamingContext);
						continue;
					}

					string strLocator = LdapHelper.GetValue(ldap, ldapEntry, "vGoLocatorAttribute");
					
					//ok, lets strip "cn=xxx" out - we just need the path
					strLocator = strLocator.ToUpper();

					// Only a value that contains "CN" or "OU" after upper-casing is taken as a
					// path. A found entry without one ends the search with false and does not walk
					// further up.
					if (strLocator.IndexOf("CN") != -1 || strLocator.IndexOf("OU") != -1)
					{   //if the entry has a OU on it, strip off the OU= too
						strRootPath = strLocator;
						return true;
					}
					return false;
				}
				catch  
				{}
				// An exception at any level stops the walk with false instead of trying higher
				// levels.
				break;
			}

			//***** If we made it to the end, then we couldn't find the Locator class
			return false;
		}


		/// <summary>
		/// Locate the user entry based on vGOLocator settings
		/// </summary>
		/// <param name="ldap">The connected server</param>
		/// <param name="strtheUser">User DN in connected repository</param>
		/// <param name="strDefaultNamingContext">Default naming context</param>
		/// <returns></returns>
		private ArrayList LocateByLocator(IntPtr ldap, string strtheUser, string strDefaultNamingContext)
		{
			IntPtr ldapSearch = IntPtr.Zero;
			string strNewRoot = strtheUser;

			//***** Top Level
			//      This is the top level of the vGoPath.  The attributes for the class starting at the root is reset for every object we walk until we find
			//      the "default" entry

			ArrayList foundLocators = new ArrayList();

			while (!strNewRoot.Equals(String.Empty))
			{
				string searchRoot = "ou=vgoLocator," + strNewRoot;
				try
				{
					// Takes every child of the first vgoLocator found while walking up, and stops
					// at that level without merging higher ones. The first value is always kept;
					// later empty values are skipped.
					ldapSearch = LdapHelper.SearchLDAP(ldap, searchRoot, LDAP.LDAP_SCOPE_ONELEVEL, "(objectClass=*)", new string[1] { "vGoLocatorAttribute" }, false);
					if (ldapSearch == IntPtr.Zero)
					{
						MoveUpTheTree(ref strNewRoot, strDefaultNamingContext);
						continue;
					}

					IntPtr ldapEntry = LdapHelper.GetFirstEntry(ldap, ldapSearch);
					if (ldapEntry == IntPtr.Zero)
					{
						// Thrown into the catch below, so a level that has search results but no
						// first entry returns whatever has been collected so far.
						throw new SetSecurityException();
					}

					string tmpVgoLocatorAttribute = LdapHelper.GetValue(ldap, ldapEntry, "vGoLocatorAttribute");

					foundLocators.Add(tmpVgoLocatorAttribute); 

					while (true)
					{

						ldapEntry = LdapHelper.GetNextEntry(ldap, ldapEntry);
						if (ldapEntry == IntPtr.Zero)
						{
							return foundLocators;
						}
						string nextLocator = LdapHelper.GetValue(ldap, ldapEntry, "vGoLocatorAttribute");

						if (nextLocator != string.Empty)
						{
							foundLocators.Add(nextLocator);
						}
					}
				}
				catch
				{
					return foundLocators;
				}
			}
			return foundLocators;
		}

		/// <summary>
		/// Check if provided path is in UserPath search list, if it is true, add to the foundlocators
		/// </summary>
		/// <param name="ldap"></param>
		/// <param name="strPath"></param>
		/// <param name="arPath"></param>
		private void CheckPathAdd(IntPtr ldap, string strPath, ref ArrayList arPath)
		{
			bool blnResults = false;
			blnResults = DirectoryEntryExists(m_strServerQualified + strPath);
			if (blnResults == true)
			{
				// Duplicates are detected only against the "ou=People," form, so a path added in
				// its plain form can be added again.
				foreach (string foundPath in arPath)
				{
					if (foundPath.ToUpper() == ("ou=People," + strPath).ToUpper())
					{
						return;
					}
				}

				// Prefers the "ou=People" child of a locator path when it exists. Paths that do
				// not exist at all are skipped silently.
				blnResults = DirectoryEntryExists(m_strServerQualified + "ou=People," + strPath);
				if (blnResults == true)
				{
					arPath.Add("ou=People," + strPath);
				}
				else
				{
					arPath.Add(strPath);
				}
			}
		}
		private void  ProcessLocateSearchPath( IntPtr ldap,  ref ArrayList arPath )
		{
			string strSearchRoot = "";
			if (m_bStopAtRoot == true)
			{
				strSearchRoot = GetNamingContextFromPath(m_strRootDN);
			}
			string strNewRoot = m_strRootDN;

			ArrayList tmpArVgoLocatorAttribute = LocateByLocator(ldap, strNewRoot, strSearchRoot);
						
			foreach (string locator in tmpArVgoLocatorAttribute)
			{
				CheckPathAdd(ldap, locator, ref arPath);
			}
		}

		public IUserCollection Search(SearchCriteria[] criteria, SearchOptions options)
		{
			IUserCollection ret = new IUserCollection();

			string errMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");
			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;
			ArrayList searchPath = new ArrayList();
			try
			{
				ProcessLocateSearchPath(ldap, ref searchPath);
			}
			catch (Exception exc)
			{
				string foo = exc.Message;
				errMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");
				LdapHelper.Disconnect(ldap);
				throw new RepositoryConfigurationException(errMsg);
			}

			StringCollection searchApps = new StringCollection();
	
			string strFilter = "";
			string userIdFilter = "";
			string userIdAttr = "";

			foreach (SearchCriteria crit in criteria)
			{
				if (crit is SearchByUserId)
				{
					SearchByUserId userIdCrit = crit as SearchByUserId;
					string userId = userIdCrit.UserId;
					if (userId != null && userId != "")
					{
						userId = EscapeName(userId);
						if (userIdCrit.SubstringMatch)
						{
							userId = "*" + userId + "*";
						}
                        // Several user-id criteria are OR-ed, for example "(|(CN=a)(CN=*b*))". The
                        // result is then AND-ed with the object class filter below.
                        if (strFilter == "")
                        {
							strFilter = "(CN="+userIdAttr+userId+")";
						}
						else
						{
							strFilter = "(|"+strFilter+"(CN="+userIdAttr+userId+"))";
						}
					}
                }
                else if (crit is SearchByLogons)
                {
                    SearchByLogons logonsCrit = crit as SearchByLogons;
                    foreach (string app in logonsCrit.Applications)
                    {
                        searchApps.Add(app);
                    }
                }
			}

			if (strFilter == "")
			{
				strFilter = "(objectClass=vGOUserData)";
			}
			else 
			{
				strFilter = "(&(objectClass=vGOUserData)" + strFilter + ")";
			}
            IntPtr oResults = IntPtr.Zero;
			try
			{
				// Find User context
				foreach (string searchDN in searchPath)
				{
					try
					{
						oResults = LdapHelper.SearchLDAP(ldap, searchDN, LDAP.LDAP_SCOPE_SUBTREE, strFilter, null, false);
					}
					catch (Exception exc)
					{
						string foo = exc.Message;
						errMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");
						LdapHelper.Disconnect(ldap);
						throw new RepositoryConfigurationException(errMsg);
					}

					if (!oResults.Equals(IntPtr.Zero))
					{
						ArrayList dns = new ArrayList();
						ArrayList cns = new ArrayList();
						
						IntPtr nextEntry = LdapHelper.GetFirstEntry(ldap, oResults);
						int nCount = LdapHelper.GetEntryCount(ldap, oResults);

						// retrieve the matching DNs and counts
						int count = 0;

						string dn = string.Empty;
                        string cn = string.Empty;

						while (nextEntry != IntPtr.Zero)
						{
							dn = LdapHelper.GetDN(ldap, nextEntry); 
							cn = LdapHelper.GetValue(ldap, nextEntry, "CN");

							// The next entry is fetched before the CN check, so entries without a
							// CN are skipped without ending the loop.
							nextEntry = LdapHelper.GetNextEntry(ldap, nextEntry);

							if (cn != null)
							{
								dns.Add(dn);
                                cns.Add(cn);
								count++;
							}
						}

                        // A user must hold every requested application to be added. Names are
                        // wrapped in tabs so "App" does not match inside "MyApp".
                        for (int i = 0; i < dns.Count; i++)
						{
							bool canAdd = true;

                            SunOneUser ent = new SunOneUser(cns[i].ToString(), dns[i].ToString(), this);
							if (ent.Exists)
							{
								if (searchApps.Count > 0)
								{
                                    string appList = "";
                                    foreach(SSOData dat in ent.Logons)
                                    {
                                        appList = appList + "\t" + dat.GetString("_APP_NAME") + "\t";
                                    }
									foreach (string sa in searchApps)
                                    {
										if (appList.IndexOf("\t" + sa + "\t") < 0)
                                        {
											canAdd = false;
											break;
                                        }
                                    }
								}
								try
								{
									if (canAdd == true && ret.Exists(ent) == false)
									{
										ret.Add(ent);
									}
								}
								catch (Exception exc)
								{
									string foo = exc.Message;
									string uName = ent.UserId;
									string uLoc = ent.UserPath;
									int i2 = uLoc.IndexOf(",");
									if (i2 != -1)
									{
										uLoc = uName + " at " + uLoc.Substring(i2 + 1);
									}
									errMsg = LocalizationManager.GetString("Storage~Error.DuplicateUser");
									throw new RepositoryConfigurationException(errMsg + uLoc);
								}
							}
						}
					}
				}
			}
			catch (RepositoryConfigurationException)
			{
				throw;
			}
			catch (Exception exc)
			{
				string foo = exc.Message;
				errMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");
				throw new RepositoryConfigurationException(errMsg);
			}
			finally
			{
				LdapHelper.Disconnect(ldap);
			}
			return ret;
		}
	
		public void GetPermissionRights(IntPtr ldap, string strGUID, ref RightsCollection rCollection)
		{
			string strConfigData = string.Empty;
			string strLookForType = string.Empty;
			IntPtr results = IntPtr.Zero;
			string sDNPath = m_strCODN;
			int count = 0;
			string strFilter1 = "vGOConfigType=ProvisioningRights";
			try
			{
				results = LdapHelper.SearchLDAP(ldap, sDNPath, LDAP.LDAP_SCOPE_SUBTREE, strFilter1, new string [] {"vGOConfigData"}, false);
				if (results == IntPtr.Zero)
				{
					return;
				}
				count = LdapHelper.GetEntryCount(ldap, results);
				if (count == 0)
				{
					return;
				}
				for (IntPtr nextEntry = LdapHelper.GetFirstEntry(ldap, results);
					nextEntry != IntPtr.Zero; 
					nextEntry = LdapHelper.GetNextEntry(ldap, nextEntry))
				{
					strConfigData = LdapHelper.GetValue(ldap, nextEntry, "vGOConfigData");
					rCollection.AddRightsToCollection(strConfigData, strGUID); 
				}
			}
			catch(Exception exc)
			{
				string foo = exc.Message;
			}
		}

		public void GetCOAppGuid(IntPtr ldap, out string strGUID, string strAppName)
		{
			string strConfigData = string.Empty;
			string strLookForType = string.Empty;
			strGUID = string.Empty;
			IntPtr results = IntPtr.Zero;
			// Searches the application types in order and stops at the first match. A search that
			// returns no handle ends the scan of all types, while zero entries only moves on to
			// the next type.
			foreach (string sApp in APP_TYPES)
			{
				results = IntPtr.Zero;
				strLookForType = "vGOConfigType=" + sApp;
				string strSearchDN  = m_strCODN;
				int count = 0;
				try
				{
					results = LdapHelper.SearchLDAP(ldap, strSearchDN, LDAP.LDAP_SCOPE_SUBTREE, strLookForType, new string [] {"OU","vGOConfigData"}, false);
					if (results == IntPtr.Zero)
					{
						break;
					}
					count = LdapHelper.GetEntryCount(ldap, results);
					if (count == 0)
					{
						continue;
					}
					for (IntPtr nextEntry = LdapHelper.GetFirstEntry(ldap, results);
						nextEntry != IntPtr.Zero; 
						nextEntry = LdapHelper.GetNextEntry(ldap, nextEntry))
					{
						strConfigData = LdapHelper.GetValue(ldap, nextEntry, "vGOConfigData");
						ApplicationCollection apps = new ApplicationCollection(strConfigData, INISections.CO_ApplicationConfiguration);
						// Only the first application in each credential object's data is compared,
						// without regard to case. The object's OU value is the GUID.
						string name = apps[0].Name;
						if (name.ToUpper() == strAppName.ToUpper())
						{
							strGUID = LdapHelper.GetValue(ldap, nextEntry, "OU");
							break;
						}
					}
				}
				catch(Exception exc)
				{
					string foo = exc.Message;
				}
				if (strGUID != string.Empty)
					break;
			}
		}

		public override void GetCOList(ref ApplicationCollection oApps, string strApp)
		{
			string strConfigData = string.Empty;
			string errMsg = LocalizationManager.GetString("Storage~Error.NoCOFound");
			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			IntPtr results = IntPtr.Zero;
			string strFilter1 = "vGOConfigType=" + strApp;
			string sDNPath = m_strCODN;
			int count = 0;
			try
			{
				results = LdapHelper.SearchLDAP(ldap, sDNPath, LDAP.LDAP_SCOPE_SUBTREE, strFilter1, new string [] {"vGOConfigData"}, false);
				if (results == IntPtr.Zero)
				{
					return;
				}
				count = LdapHelper.GetEntryCount(ldap, results);
				if (count == 0)
				{
					return;
				}
				IntPtr nextEntry = LdapHelper.GetFirstEntry(ldap, results);
				while (nextEntry != IntPtr.Zero)
				{
					strConfigData = LdapHelper.GetValue(ldap, nextEntry, "vGOConfigData");
					ApplicationCollection apps = new ApplicationCollection(strConfigData, INISections.CO_ApplicationConfiguration);
					oApps.Add(apps);
					// Clearing after Add assumes Add copied the items out; the collection is not
					// reused afterwards.
					apps.Clear();
					nextEntry = LdapHelper.GetNextEntry(ldap, nextEntry);
				}
			}
			catch(Exception exc)
			{
				string foo = exc.Message;
				throw new RepositoryConfigurationException(errMsg);
			}
			finally
			{
				LdapHelper.Disconnect(ldap);
			}
		}

		/// <summary>
		/// Returns list of applications to populate the combobox
		/// </summary>
		/// <returns>ApplicationCollection</returns>
		/// <exception cref="RepositoryConfigurationException" />
		public override ApplicationCollection GetApplicationList()
		{
			ApplicationCollection ApplicationList = new ApplicationCollection();

			// In credential object mode the locators are not consulted. Missing types yield an
			// empty list here rather than an error.
			if (m_bUseCO == true)
			{
				GetCOList(ref ApplicationList, "WebApplication");
				GetCOList(ref ApplicationList, "WindowsApplication");
				GetCOList(ref ApplicationList, "MainFrameApplication");
				return ApplicationList;
			}
			//***** We need to search for a locator and get all the application sets if there is more than one

			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			ArrayList tmpArVgoLocatorAttribute = LocateByLocator(ldap, m_strRootDN, GetNamingContextFromPath(m_strRootDN));
			LdapHelper.Disconnect(ldap);

			bool found = false;

			//***** With our array of vgoLocators, create an ApplicationCollection of the entire list
			foreach (string sLocation in tmpArVgoLocatorAttribute)
			{
				// A locator without a readable entitlement list is skipped. Only when none
				// succeeds is the error raised.
				try
				{
					ApplicationList.Add(GetApplicationList(sLocation));
					found = true;
				}
				catch (RepositoryConfigurationException)
				{
					//Add onto this ApplicationList
				}
			}
			if (!found)
			{
				throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingEntlist"));
			}
			return ApplicationList;
		}

		/// <summary>
		/// Retrieve a list of vGoEnts not specified in CheckObjectsExist list
		/// </summary>
		/// <returns>ApplicationCollection</returns>
		/// <exception cref="RepositoryConfigurationException" />
		public override ApplicationCollection GetApplicationList(string path)
		{
			return GetApplicationList(path, null);
		}


		public override ApplicationCollection GetApplicationList(string path, string user)
		{
			if (user != null)
			{
				string uname = user;
				uname = uname.ToUpper();
				// The result is discarded; the call serves only to throw when the user is missing
				// or not unique.
				CheckUsersDir(uname);
			}

			string strConfigData = string.Empty;
			string errMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");

			if (m_bUseCO == true)
			{
				ApplicationCollection apps = new ApplicationCollection();

				GetCOList(ref apps, "WebApplication");
				GetCOList(ref apps, "WindowsApplication");
				GetCOList(ref apps, "MainFrameApplication");
				
				if (apps.Count == 0)
				{
					errMsg = LocalizationManager.GetString("Storage~Error.NoCOFound");
					throw new RepositoryConfigurationException(errMsg);
				}
				return apps;
			}
			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			IntPtr ldapSearch = IntPtr.Zero;
			string searchRoot = "ou=vgoentlist," + path;
			try
			{
				// Scope 0 reads only the vgoentlist object itself. Its handle is passed straight
				// to GetValue.
				ldapSearch = LdapHelper.SearchLDAP(ldap, searchRoot, LDAP.LDAP_SCOPE_BASE, "(objectClass=*)" , new string [1] {"vGOConfigData"}, false);
				if (ldapSearch == IntPtr.Zero)
				{
					throw new RepositoryConfigurationException(errMsg);
				}

				strConfigData = LdapHelper.GetValue(ldap, ldapSearch, "vGOConfigData");
			}
			catch (Exception exc)
			{
				string foo = exc.Message;
				errMsg = LocalizationManager.GetString("Storage~Error.MissingEntlist");
				throw new RepositoryConfigurationException(errMsg);
			}
			finally
			{
				LdapHelper.Disconnect(ldap);
			}
			return new ApplicationCollection(strConfigData);
		}

		/// <summary>
		/// This escapes strings that have been given in the correct format 
		/// so the ldap server will recognise as searchable attributes
		/// </summary>
		/// <param name="uName">The string to parse</param>
		/// <returns>The string to use.. nicely escaped</returns>
		public string EscapeUserName(string uName)
		{
			StringBuilder sb = new StringBuilder(uName);

			for(int i = 0; i < sb.Length; )
			{
				char tmpChar = sb[i];

				switch(tmpChar)
				{
					// An existing backslash and the character after it are passed through
					// unchanged. A trailing lone backslash is removed.
					case '\\':
						i++;

						//check if last character
						if (i == sb.Length)
						{
							//this is an error, but let's just delete it for now
							sb.Remove(i-1,1);
						}
						else
						{
							//we are escaping a character....increment by one so that the
							//next character is left untouched
							i++;
						}
						break;
					case '"':
					case '*':
					case '+':
					case ',':
					case '/':
					case ':':
					case ';':
					case '<':
					case '=':
					case '>':
					case '?':
					case '@':
					case '[':
					case ']':
					case '|':
						// After inserting the backslash, skip both it and the special character;
						// for example "a,b" becomes "a\,b".
						sb.Insert(i, '\\');
						i = i + 2;
						break;
					default:
						//keep going
						i++;
						break;
				}
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Checks the user name and ensures invalid characters are not in username
		/// </summary>
		/// <param name="name">user name to check</param>
		/// <param name="invalidChars">array of invalid characters to check</param>
		/// <returns>if boolean value of username</returns>
		public override bool IsValidName(ref string name, char[] invalidChars)
		{
			// The invalidChars argument is ignored; the name is always checked against '=' and '\'
			// only.
			bool ret = base.IsValidName(ref name, m_chInvalid);
			
			return ret;
		}

		public virtual string GetUserNameFromDn(string strNameAttr, string strDn)
		{
			string name = string.Empty;

			string dn = strDn.ToLower();
			string tok = strNameAttr.ToLower();
			int pos = 0;
			int end = 0;

			// The attribute name is found anywhere in the lower-cased DN, not only at an RDN
			// start. The returned name is lower case. For "cn","CN=Bob,O=x" the result is "bob".
			if ((pos = dn.IndexOf(tok)) == -1)
			{
				return name;
			}
			if ((pos = dn.IndexOf("=", pos)) == -1)
			{
				return name;
			}
			//we should now be pointing at the start of the user name, 
			//so find the next comma (right after the username), if its not
			//found then just use the rest of the string as the username
			pos++;
			if ((end = dn.IndexOf(",", pos)) == -1)
			{
				//right after CN= is the username
				end = dn.Length;
			}
			name = dn.Substring(pos, end - pos);
			name = name.Trim();

			return name;
		}

		public virtual string GetNamingContextFromPath(string strPath)
		{
			string defaultNT = string.Empty;

			string dn = strPath.ToLower();
			string tok = "dc=";
			int pos = 0;

			// Returns from the first "dc=", else the first "o=", in the original case. For
			// "ou=a,dc=x,dc=y" the result is "dc=x,dc=y", and with neither present it is empty.
			if ((pos = dn.IndexOf(tok)) == -1)
			{
				if ((pos = dn.IndexOf("o=")) == -1)
				{
					return defaultNT;
				}
			}
			//we should now be pointing at the start of the namingcontext

			defaultNT = strPath.Substring(pos);

			return defaultNT;
		}

		/// <summary>
		/// Check whether an entry exists in a directory
		/// </summary>
		/// <param name="strPath">The path to check.</param>
		/// <returns>True if the entry can be read, false otherwise</returns>
		public override bool DirectoryEntryExists(string strPath)
		{
			// Read with the directory client the rest of this class uses: Mono's
			// System.DirectoryServices fails now and then when its connections close.
			IntPtr ldap = IntPtr.Zero;
			IntPtr pRes = IntPtr.Zero;
			try
			{
				ldap = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL).intPtr;
				// Any failure, including access denied, counts as not existing.
				pRes = LdapHelper.SearchLDAP(ldap, strPath.Substring(strPath.IndexOf('/', "LDAP://".Length) + 1), LDAP.LDAP_SCOPE_BASE, LDAP.NO_FILTER, null, false);
				return pRes != IntPtr.Zero;
			}
			catch
			{
				return false;
			}
			finally
			{
				LdapHelper.Free(pRes);
				LdapHelper.Disconnect(ldap);
			}
		}

		public bool IsValidSetup(RegistryValueCollection oValues)
		{
			string strError = string.Empty;
			string strConfigData = string.Empty;

			Server s;
			try
			{
				s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			}
			catch
			{
				m_strAdUser = IsValidUser(m_strAdUser, m_strAdPass);
				s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			}
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			// Locators are gathered before the checks below. At least one of them must yield a
			// non-empty application list for the setup to be valid.
			ArrayList tmpArVgoLocatorAttribute = LocateByLocator(ldap, m_strRootDN, GetNamingContextFromPath(m_strRootDN));
			LdapHelper.Disconnect(ldap);

			if (!DirectoryEntryExists(m_strServerQualified + m_strRootDN))
			{
				strError = LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirRootDN"));
				throw new RepositoryConfigurationException(strError);					
			}
			foreach (string path in m_scUserPath)
			{
				if (!DirectoryEntryExists(m_strServerQualified + path))
				{
					throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirUserPath")));
				}
			}
			if (m_bUseCO == true || m_bRoleGroup == true)
			{
				if (!DirectoryEntryExists(m_strServerQualified + m_strCODN))
				{
					strError = LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirCODN"));
					throw new RepositoryConfigurationException(strError);
				}
			}

			// Check GroupDN
			if (m_strGroupDN != string.Empty && !DirectoryEntryExists(m_strServerQualified + m_strGroupDN))
			{
				strError = LocalizationManager.GetString("Storage~Error.MissingDirObject").Replace(TOKEN_SETTING, LocalizationManager.GetString("Storage~Error.MissingDirGroupDN"));
				throw new RepositoryConfigurationException(strError);					
			}

			bool valid = false;
			foreach (string sLocation in tmpArVgoLocatorAttribute)
			{
				ApplicationCollection apps = new ApplicationCollection();
				try
				{
					apps = GetApplicationList(sLocation);
				}
				catch (Exception exc)
				{
					strError = exc.Message;
				}
				if (apps.Count != 0)
				{
					valid = true;
				}
			}
			if (valid == false)
			{
				// The message of the last failing locator is preferred. The generic message is
				// used only when every list was readable but empty.
				if (strError == string.Empty)
				{
					if (m_bUseCO)
						strError = LocalizationManager.GetString("Storage~Error.NoCOFound");
					else
						strError = LocalizationManager.GetString("Storage~Error.EmptyEntlist");
				}
				throw new RepositoryConfigurationException(strError);
			}
			return true;
		}


		/// <summary>
		/// Just to ensure safety
		/// </summary>
		/// <param name="strNameIn"></param>
		/// <param name="strPass"></param>
		/// <returns></returns>
		public virtual string IsValidUser(string strNameIn, string strPass)
		{
			return string.Empty;
		}

		public ArrayList GetRightsCollection(string strAppName)
		{
			if (m_bRoleGroup == false)
				return null;
			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			SortedList sCollection = new SortedList();

			string strConfigData = string.Empty;
			string strLookForType = string.Empty;
			string strGUID = string.Empty;

			RightsCollection rCollection = new RightsCollection();

			GetCOAppGuid(ldap, out strGUID, strAppName);
			GetPermissionRights(ldap, strGUID, ref rCollection);
			LdapHelper.Disconnect(ldap);
			return rCollection.Rights;
		}

		private void Connect(out IntPtr ldap, bool fAnonymous)
		{
			Server s;
			if (!fAnonymous)
			{
				s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			}
			else
			{
				// Only server information is needed for anonymous access
				s = ConnectToServerLDAP(m_Server, m_bUseSSL);
			}
			ldap = s.intPtr;	// Login success
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;
		}

		/// <summary>
		/// If the caller doesn't care about giving anonymous LDAP access, 
		/// just use the overridden method that doesn't have the extra argument.
		/// </summary>
		/// <param name="ldap"></param>
		public override void Connect(out IntPtr ldap)
		{
			Connect(out ldap, false);
		}

		public bool GetDeleteUserRight()
		{
			string strConfigData = string.Empty;
			bool ret = false;

			// Without role groups every user may delete. With them, deletion requires a
			// ProvisioningRights object whose OU is "deletessouser", matched without regard to
			// case.
			if (m_bRoleGroup == false)
				return true;

			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			IntPtr results = IntPtr.Zero;
			string sDNPath = m_strCODN;
			int count = 0;
			string strFilter1 = "vGOConfigType=ProvisioningRights";
			try
			{
				results = LdapHelper.SearchLDAP(ldap, sDNPath, LDAP.LDAP_SCOPE_SUBTREE, strFilter1, new string [] {"OU","vGOConfigData"}, false);
				if (results == IntPtr.Zero)
				{
					return ret;
				}
				count = LdapHelper.GetEntryCount(ldap, results);
				if (count == 0)
				{
					return ret;
				}
				for (IntPtr nextEntry = LdapHelper.GetFirstEntry(ldap, results);
					nextEntry != IntPtr.Zero; 
					nextEntry = LdapHelper.GetNextEntry(ldap, nextEntry))
				{
					strConfigData = LdapHelper.GetValue(ldap, nextEntry, "OU");
					if (strConfigData.ToLower() == "deletessouser")
					{
						ret = true;
						break;
					}
				}
			}
			catch(Exception exc)
			{
				string foo = exc.Message;
			}
			finally
			{
				LdapHelper.Disconnect(ldap);
			}
			return ret;
		}

		/// <summary>
		/// Check that <paramref name="strName"/> is a member of the specified LDAP Group.
		/// If the user is not a member, a <c>RepositoryConfigurationException</c> is thrown.
		/// </summary>
		/// <param name="strName">User name attribute to look for</param>
		/// <param name="strGroup">LDAP Group to check membership</param>
		/// <param name="strAttr">Member attribute</param>
		/// <exception cref="RepositoryConfigurationException">Specified group not found or not LDAP Group</exception>
		/// <returns>True</returns>
		protected bool IsValidLdapGroup(string strName, string strGroup, string strAttr)
		{
			if (String.IsNullOrEmpty(strGroup))
			{
				throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingGroup"));
			}
			if (!DirectoryEntryExists(m_strServerQualified + strGroup))
			{
				throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingGroup"));
			}
			
			string[] members = GetMembers(strGroup, strAttr);
			if (members != null && members.Length > 0)
			{
				foreach (string oMember in members)
				{
					// A member matches when its DN begins with "strName," in any case and the
					// remainder is exactly one of the configured user paths.
					if (oMember.ToUpper().StartsWith(strName.ToUpper()+","))
					{
						string path = oMember.Substring(strName.Length+1);
						if (m_scUserPath.Contains(path.ToUpper()))
						{
							return true;
						}
					}
				}
			}
			throw new RepositoryConfigurationException(LocalizationManager.GetString("Storage~Error.MissingMembers"));
		}

		/// <summary>
		/// Retrieve the contents of a given attribute from the object at the specified path.
		/// </summary>
		/// <param name="strPath">Object DN</param>
		/// <param name="strAttr">Attribute Name</param>
		/// <returns>Array of string values found in attribute.</returns>
		/// <exception cref="RepositoryConfigurationException"></exception>
		protected string[] GetMembers(string strPath, string strAttr)
		{
			string errMsg = string.Empty;

			Server s = ConnectToServer(m_Server, m_strAdUser, m_strAdPass, m_bUseSSL);
			IntPtr ldap = s.intPtr;
			m_strServerQualified = s.strServerQualified;
			m_strServer = s.strServer;
			m_nPort = s.iPort;

			if (strPath == null || strPath.Length == 0)
			{
				errMsg = LocalizationManager.GetString("Storage~Error.MissingObject");
				throw new RepositoryConfigurationException(errMsg);
			}
			if (!DirectoryEntryExists(m_strServerQualified + strPath))
			{
				errMsg = LocalizationManager.GetString("Storage~Error.MissingObject");
				throw new RepositoryConfigurationException(errMsg);
			}

			IntPtr ldapSearch = IntPtr.Zero;

			string[] attrValues;
			try
			{
				ldapSearch = LdapHelper.SearchLDAP(ldap, strPath, LDAP.LDAP_SCOPE_BASE, "(objectClass=*)" , new string [1] {strAttr}, false);
				if (ldapSearch == IntPtr.Zero)
				{
					errMsg = LocalizationManager.GetString("Storage~Error.MissingGroup");
					throw new RepositoryConfigurationException(errMsg);
				}
				
				IntPtr ldapEntry = LdapHelper.GetFirstEntry(ldap, ldapSearch);
				if (ldapEntry == IntPtr.Zero)
				{
					throw new SetSecurityException();
				}

				// A missing group handle and a missing entry both end in the catch, which reports
				// them as missing members.
				attrValues = LdapHelper.GetValues(ldap, ldapEntry, strAttr);
			}
			catch (Exception exc)
			{
				errMsg = exc.Message;
				errMsg = LocalizationManager.GetString("Storage~Error.MissingMembers");
				throw new RepositoryConfigurationException(errMsg);
			}
			finally
			{
				LdapHelper.Disconnect(ldap);
			}
			return attrValues;
		}
	}
}
