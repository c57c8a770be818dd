using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using Dorvinor.Provisioning.Resources;
using System.Runtime.InteropServices;

namespace Dorvinor.Provisioning.Storage
{
	public class BaseStorage
	{
		/// <summary>
		/// IsValidName uses this set when the caller passes none, and on a rejection it writes the
		/// whole set back into the name argument. The last two characters of the literal form a
		/// single backslash.
		/// </summary>
		public const string InvalidChars = "/\"[]:|<>+=;,?*@\\";
		
		public const string STR_AT = "@";
		public const string STR_COLON = ":";
		public const string STR_DOT = ".";
		public const string STR_STAR = "*";
		public const string STR_EQUAL = "=";
		public const string STR_COMMA = ",";
		public const string STR_DELIM = "\t";
		public const string STR_SLASH = @"/";
		public const string SID_PREFIX = "S-";
		public const string STR_PEOPLE = "People";

		/// <summary>
		/// DEFAULT_PORT_LDAP is the port GetServers gives an entry that names no port.
		/// </summary>
		public const int DEFAULT_PORT_LDAP	= 389;
		public const int DEFAULT_PORT_LDAP_SSL = 636;

		public const string TOKEN_SETTING = "$SETTING";

		protected bool m_bPrependDomain;
		/// <summary>
		/// These are the separators GetServers accepts between server entries, so "dc1,dc2" and
		/// "dc1;dc2" parse the same way.
		/// </summary>
		protected static char[] m_chServer = new char[] { ',', ';' };

		/// <summary>
		/// This value is shared by all instances and starts as "None". IsWindowsDirectory throws
		/// while it still holds that value.
		/// </summary>
		protected static string m_DirName = "None";

		/// <summary>
		/// These are the names CheckStorageType accepts, and they match the case labels in
		/// GetStorage. Both compare exactly and case-sensitively.
		/// </summary>
		public static string[] STORAGE_ARRAY = new string[] { "AD", "ADAM", "SunOne", "IBMTivoli", "NovellED", "OracleID" };

		public string[] APP_TYPES = new string[] { "WebApplication", "WindowsApplication", "MainFrameApplication" };
		
		public BaseStorage()
		{}

		#region Interop Calls

		/// <summary>
		/// GetACE and GrantRightsToUser use these Win32 security calls to look up SIDs and rebuild
		/// a security descriptor's DACL.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool ConvertStringSidToSid(string strSid, out IntPtr pSid);
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool GetSecurityDescriptorDacl(IntPtr sd, out int bDaclPresent, out IntPtr dacl, out int bDaclDefaulted);
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool IsValidSecurityDescriptor(IntPtr sd);
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool LookupAccountName( IntPtr lpSystemName, string lpAccountName, [In, Out] IntPtr pSid, ref int cbSid, [In, Out] IntPtr lpDomain, ref int cbDomain, ref int peUse);
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool MakeAbsoluteSD(IntPtr sd, IntPtr new_sd, out IntPtr sid_size, IntPtr dacl, out IntPtr dacl_size, IntPtr sacl, out IntPtr sacl_size, IntPtr owner, out IntPtr owner_size, IntPtr group, out IntPtr group_size);
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool MakeSelfRelativeSD(IntPtr sd,IntPtr new_sd,out IntPtr new_length);
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool SetEntriesInAcl(uint count_of_explicit_entries, IntPtr explicit_access, IntPtr old_acl, out IntPtr new_acl);
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool SetSecurityDescriptorDacl(IntPtr sd, int dacl_present, IntPtr dacl, int dacl_defaulted);

		#endregion

		public static IStorage GetStorage(ConnectAsId asID)
		{
			// Passing null makes GetStorageType read the machine-wide registry values.
			return GetStorage(null, asID);
		}

		/// <summary>
		/// Any failure while reading the type returns null. A type that was read but is not one of
		/// the six known names throws RepositoryConfigurationException. The constructor receives
		/// the caller's oValues, which stays null in the machine-wide case.
		/// </summary>
		public static IStorage GetStorage(RegistryValueCollection oValues, ConnectAsId asID)
		{
			// Get the StorageType
			String sStorageType = "None";
			try
			{
				sStorageType = GetStorageType( oValues );

			}
			catch (Exception)
			{
				return null;
			}

			switch( sStorageType )
			{
				case "ADAM":
					return new ADAMStorage(oValues, asID);
				case "AD":
					return new ADStorage(oValues, asID);
				case "SunOne":
					return new SunOneStorage(oValues, asID);
				case "IBMTivoli":
					return new IBMLdapStorage(oValues, asID);
				case "OracleID":
					return new OracleLdapStorage(oValues, asID);
				case "NovellED":
					return new NovellLdapStorage(oValues, asID);
				default:
					throw new RepositoryConfigurationException("Missing or invalid setting: StorageType");
			}
		}

		/// <summary>
		/// For null, it loads the machine values and calls itself once with them. Otherwise it
		/// reads Storage\StorageType, which throws MissingSettingException when the value is absent
		/// or empty.
		/// </summary>
		public static string GetStorageType( RegistryValueCollection oValues )
		{
			string val;
			if ( oValues == null )
			{
				oValues = RegistryNodeCollection.Instance.GetMachineValues();
				val = GetStorageType( oValues );
			}
			else
			{
				string path = "Storage\\StorageType";
				val = GetRegistryValue(path, oValues);
			}
			return val;
		}

		/// <summary>
		/// This is a linear, case-sensitive scan, so "ad" returns false while "AD" returns true.
		/// </summary>
		public static bool CheckStorageType(string strStorageType)
		{
		  bool retVal=false;
		  for(int i=0;i<BaseStorage.STORAGE_ARRAY.Length ;i++)
		  {
			if(BaseStorage.STORAGE_ARRAY[i]==strStorageType)
			{
				retVal=true;
				break;
			}
		  }

		  return retVal;
		}

		/// <summary>
		/// The base class has no applications. GetCOList does nothing here, and the
		/// GetApplicationList overloads return empty collections.
		/// </summary>
		public virtual void GetCOList(ref ApplicationCollection oApps, string strApp)
		{
			
		}

		public virtual ApplicationCollection GetApplicationList()
		{
			return new ApplicationCollection();
		}

		public virtual ApplicationCollection GetApplicationList(string path)
		{
			return new ApplicationCollection();
		}

		public virtual ApplicationCollection GetApplicationList(string path, string user)
		{
			return new ApplicationCollection();
		}

		/// <summary>
		/// Any exception from GetApplicationList is treated as an empty list. Names are matched
		/// case-insensitively through ToUpper, and a clone of the first match is returned, so
		/// callers can change the result without touching the listed item. Null means no match,
		/// which is the only outcome with the base GetApplicationList.
		/// </summary>
		public virtual Application GetApplication(string strUserPath, string strAppName)
		{
			ApplicationCollection appsColl = new ApplicationCollection();
			try
			{
				appsColl = GetApplicationList(strUserPath);
			}
			catch
			{
				//Ignore all exceptions
			}

			Application newAppData = null;
			foreach (Application appData in appsColl)
			{
				if (appData.Name.ToUpper().Equals(strAppName.ToUpper()))
				{
					newAppData = (Application)appData.Clone();
					break;
				}
			}

			return newAppData;
		}
		public virtual string GetUserRoot(string username)
		{
			return string.Empty;
		}

		/// <summary>
		/// Returns the parent of a distinguished name by dropping everything up to and including
		/// the first unescaped comma. A backslash makes the scan skip the next character, so
		/// escaped commas stay inside the first part. For example, "CN=Smith\,
		/// J,OU=Sales,DC=ex,DC=com" gives "OU=Sales,DC=ex,DC=com". An empty name, or one without
		/// such a comma, gives an empty string.
		/// </summary>
		protected static string MoveUpTheTree(string strRoot)
		{
			if (string.IsNullOrEmpty(strRoot))
				return string.Empty;

			int iParentStart = -1;

			for(int i = 0; i < strRoot.Length; i++)
			{
				char ch = strRoot[i];
				if (ch == '\\')
				{
					i++;
				}
				else if (ch == ',')
				{
					iParentStart = i + 1;
					break;
				}
			}

			if(iParentStart > -1)
				return strRoot.Substring(iParentStart);
			else
				return string.Empty;
		}

		/// <summary>
		/// Moves strRoot one level up, but clears it when the parent would be shorter than the
		/// naming context, which stops the climb at that context by length alone. With context
		/// "DC=ex,DC=com" (12 characters), "OU=A,DC=ex,DC=com" becomes "DC=ex,DC=com". A further
		/// call then gives empty instead of "DC=com".
		/// </summary>
		protected static void MoveUpTheTree(ref string strRoot, string strDefaultNamingContext)
		{
			string strParentRoot = MoveUpTheTree(strRoot);
			strRoot = strParentRoot.Length >= strDefaultNamingContext.Length ? strParentRoot : string.Empty;
		}

		/// <summary>
		/// An empty naming context makes the length check always pass, so the path climbs exactly
		/// two levels. "CN=jdoe,CN=Users,DC=ex,DC=com" becomes "CN=Users,DC=ex,DC=com" and then
		/// "DC=ex,DC=com". Null is returned as null.
		/// </summary>
		public static string AdjustUserPath(string strPath)
		{
			if(strPath != null)
			{
				// move up to the CN=Users level.
				MoveUpTheTree(ref strPath, string.Empty);
				// move up one more level.
				MoveUpTheTree(ref strPath, string.Empty);
			}
			return strPath;

		}

        #region Accessor methods.

        public bool PrependDomain		{ get { return m_bPrependDomain; } }
        public static string DirectoryName
        {
            get
            {
                return m_DirName;
            }
        }
        /// <summary>
        /// Throws while the shared directory name is still "None". Only "AD" and "ADAM" count as
        /// Windows directories.
        /// </summary>
        public static bool IsWindowsDirectory
        {
            get
            {
                if (m_DirName == "None")
                {
                    throw new RepositoryConfigurationException(LocalizationManager.GetString("WebService~Error.InvalidStorage"));
                }
                if (m_DirName == "ADAM" || m_DirName == "AD")
                {
                    return true;
                }
                return false;
            }
        }
        #endregion Accessor methods

		/// <summary>
		/// On every rejection, the name argument is replaced by the invalid-character set, so the
		/// caller gets the characters to report instead of the bad name. Names fail when they are
		/// empty, made only of dots and spaces such as ". .", or hold any invalid character. With
		/// the default set, "a/b" fails and "a.b" passes.
		/// </summary>
		public virtual bool IsValidName(ref string name, char[] invalidChars)
		{
			if(invalidChars == null)
                invalidChars = (InvalidChars).ToCharArray();

			if(string.IsNullOrEmpty(name))
			{
				name = new string(invalidChars);
				return false;
			}

			bool dotsOnly = true;
			foreach(char c in name)
				if(c != '.' && c != ' ')
					dotsOnly = false;

			if(dotsOnly)
			{
				name = new string(invalidChars);
				return false;
			}

			if(name.IndexOfAny(invalidChars) >= 0)
			{
				name = new string(invalidChars);
				return false;
			}

			return true;
		}

		public virtual string GetUserContainerName(string username, bool bPrependDomain)
		{
			return username;
		}

		/// <summary>
		/// The '@' form is checked first and splits at the last '@', so "a@b@c" gives user "a@b"
		/// and domain "c". Otherwise the first backslash splits "DOM\jsmith" into domain "DOM" and
		/// user "jsmith". True means a domain part was found. A plain name comes back as the user
		/// name with false, and null or empty gives two empty strings with false.
		/// </summary>
		public bool GetUserNameAndDomain(string strFQN, out string strUserName, out string strDomain)
		{
			strUserName = String.Empty;
			strDomain = String.Empty;
			if (String.IsNullOrEmpty(strFQN))
				return false;

			int iPos = strFQN.LastIndexOf('@');
			if (iPos > -1) //if userName with domain name
			{
				//get userName from (userName@domain)
				strUserName = strFQN.Remove(iPos);
				strDomain = strFQN.Remove(0, iPos + 1);
				return true;
			}
			else
			{
				//check on (domain\userName) format
				iPos = strFQN.IndexOf('\\');
				if (iPos > -1)
				{
					//get userName from (domain\userName)
					strUserName = strFQN.Remove(0, iPos + 1);
					strDomain = strFQN.Remove(iPos);
					return true;
				}

				//when just userName is provided;
				strUserName = strFQN;
				strDomain = String.Empty;
				return false;
			}
		}

		/// <summary>
		/// Applies when the name has no '@' or backslash and bPrependDomain is set. The text before
		/// the first dot is then taken as a domain prefix, so "CORP.jsmith" gives "jsmith". A
		/// dotless name, or any name when the flag is off, comes back unchanged.
		/// </summary>
		public virtual string GetUserName(string username, bool bPrependDomain)
		{
			String strUserName; String strDomain;
			if (GetUserNameAndDomain(username, out strUserName, out strDomain) == false)
			{
				if (!bPrependDomain)
					return username;

				string[] arNames = username.Split(new char[]{'.'}, 2);

				if (arNames.Length < 2)
					return username;

				return arNames[1];
			}

			return strUserName;
		}

		/// <summary>
		/// A plain name gets the computer's domain by default. With bPrependDomain and a dotted
		/// name, the prefix before the first dot is resolved as a domain, so "CORP.jsmith" yields
		/// the full name of the domain that "CORP" locates. If that lookup throws, the computer's
		/// domain is kept.
		/// </summary>
		public virtual string GetUserDomain(string username, bool bPrependDomain)
		{
			String strUserName; String strDomain;
			if (GetUserNameAndDomain(username, out strUserName, out strDomain) == false)
			{
				strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;

				if(!bPrependDomain)
					return strDomain;

				string[] arNames = username.Split(new char[]{'.'}, 2);

				if(arNames.Length == 1)
					return strDomain;

				try
				{
							System.DirectoryServices.ActiveDirectory.DirectoryContext ctx =
								new System.DirectoryServices.ActiveDirectory.DirectoryContext( System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, arNames[0]);
						
							strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(ctx).Name;
				}
				catch {}

				return strDomain;
			}

			return strDomain;
		}

		/// <summary>
		/// Reverses the prefix form that GetUserName reads. Only the first label of the domain is
		/// kept and upper-cased, so ("jsmith", "corp.example.com") gives "CORP.jsmith". With the
		/// flag off or no domain, the name is returned as given.
		/// </summary>
		public string RestoreUserWithDomainName(string username, string domain, bool bPrependDomain)
		{
			if(!bPrependDomain || string.IsNullOrEmpty(domain))
				return username;

			string[] arDomains = domain.Split(new char[] {'.'}, 2); //ignore TLD
			
			return string.Format("{0}.{1}", arDomains[0].ToUpper(), username);
		}


		/// <summary>
		/// Always returns the user@domain form. "DOM\jsmith" gives "jsmith@DOM", and a plain
		/// "jsmith" gets the computer's domain. With bPrependDomain, "CORP.jsmith" becomes
		/// "jsmith@" plus the domain resolved from "CORP", falling back to the computer's domain if
		/// that fails. With the flag off, a dotted name keeps its dot, as in "a.b@" plus the
		/// computer's domain.
		/// </summary>
		public string GetDomainUsername(string strUsername, bool bPrependDomain)
		{
			// ensure that user is provided as: userName@domain. when user token does not represent any prepended domain info.
			String strUserName; String strDomain;
			if (GetUserNameAndDomain(strUsername, out strUserName, out strDomain) == false)
			{
				strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;

				if (bPrependDomain)
				{
					string[] arNames = strUsername.Split(new char[]{'.'}, 2);

					if (arNames.Length > 1)
					{
						strUserName = arNames[1]; //strip domain prefix from userToken
						try
						{
							// local check whether prepended domain is valid or not with local machine.
							System.DirectoryServices.ActiveDirectory.DirectoryContext ctx =
								new System.DirectoryServices.ActiveDirectory.DirectoryContext( System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, arNames[0]);
						
							strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(ctx).Name;
						}
						catch {strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;}
					}
				}
			}

			return string.Format("{0}@{1}", strUserName, strDomain);
		}

		/// <summary>
		/// Escapes LDAP filter special characters as a backslash and two hex digits. The backslash
		/// must be replaced first. Done later, it would escape the backslashes the other
		/// replacements insert, turning "(" into \5c28 instead of \28.
		/// </summary>
		protected string EscapeName(string name)
		{
			name = name.Replace("\\", @"\5c");
			name = name.Replace("(", @"\28");
			name = name.Replace(")", @"\29");
			name = name.Replace("*", @"\2a");
			name = name.Replace("\0", @"\00");

			return name;
		}

		#region Registry Members

		/// <summary>
		/// An empty value counts as missing, so both cases raise MissingSettingException carrying
		/// the path.
		/// </summary>
		public static string GetRegistryValue(string path, RegistryValueCollection values)
		{
			RegistryValue v = values.FindByPath(path);

			if(v == null || v.Value == "")
			{
				throw new MissingSettingException(path);
			}

			return v.Value;
		}

		/// <summary>
		/// Each entry separated by ',' or ';' is either "host", which gets port 389, or
		/// "host:port". A port that does not parse, or an entry with two or more colons, throws
		/// InvalidSettingException naming that entry. For example, "dc1;dc2:636" gives (dc1, 389)
		/// and (dc2, 636). An empty entry, as after a trailing comma, becomes a server with an
		/// empty host. Repeated entries collapse to one through ServerCollection.Add.
		/// </summary>
		public static ServerCollection GetServers(string strServers)
		{
			ServerCollection arServers = new ServerCollection();

            // handle ";" delimiter also
            string[] arStrServers = strServers.Split(m_chServer);

			for(int i = 0; i < arStrServers.Length; i++)
			{
				Server server = new Server();
				string strServer = arStrServers[i];
				string[] arServerPort = strServer.Split(':');

				if(arServerPort.Length == 1)
				{
					server.strServer = arServerPort[0];
					server.iPort = DEFAULT_PORT_LDAP;
				}
				else if(arServerPort.Length == 2)
				{
					server.strServer = arServerPort[0];
					try
					{
						server.iPort = int.Parse(arServerPort[1]);
					}
					catch
					{
						throw new InvalidSettingException(strServer);
					}
				}
				else
					throw new InvalidSettingException(strServer);

				arServers.Add(server);
			}

			return arServers;
		}

		/// <summary>
		/// If an entry is malformed, rethrows with the setting path and "::" put before the inner
		/// message, so the failing setting can be found.
		/// </summary>
		public static ServerCollection GetServers(string path, RegistryValueCollection values)
		{
			string strServers = GetRegistryValue(path, values);

			ServerCollection servers = null;
			try
			{
				servers = GetServers(strServers);
			}
			catch(InvalidSettingException ise)
			{
				throw new InvalidSettingException(path + "::" + ise.Message);
			}
			return servers;
		}

		#endregion Registry Members

		#region Helper Methods
		/// <summary>
		/// Ordered list of Server values that skips a server equal to one already present. Struct
		/// equality compares every field, so "dc1" and "dc1:389" without handles are duplicates.
		/// </summary>
		public class ServerCollection :  IEnumerable
		{
            private ArrayList m_oColl;

            public ServerCollection()
			{
                m_oColl = new ArrayList();
			}
            public Server this[int index]
			{
				get
				{
					return (Server)m_oColl[index];
				}
			}

			public int Count
			{
				get
				{
					return m_oColl.Count;
				}
			}
			public void Add(Server server)
			{
				if (!(m_oColl.Contains(server)))
				{
					m_oColl.Add(server);
				}
			}
			public IEnumerator GetEnumerator()
			{
				return m_oColl.GetEnumerator();
			}

			/// <summary>
			/// Returns the inner list itself, not a copy, and the Connect helpers take this list.
			/// Items added through it skip the duplicate check.
			/// </summary>
			public ArrayList ServerArrayList()
			{
				return m_oColl;
			}
		}
	
		public struct Server
		{
			public string strServer;
			public int iPort;
			public IntPtr intPtr;
			public string strServerQualified;
        }

        /// <summary>
        /// Tries the servers in list order with the given credentials and returns the first that
        /// connects, with its handle left open for the caller. Null credentials throw before any
        /// attempt. An empty list, or no successful connection, throws
        /// RepositoryConfigurationException. The list must hold Server values, since the loop casts
        /// each item.
        /// </summary>
        public static Server ConnectToServer(ArrayList arServer, string strAdUser, string strAdPass, bool bUseSSL)
		{
			IntPtr ldap = IntPtr.Zero;
            Server resultServer = new Server();

            if (strAdUser == null )
			{
				throw new System.ArgumentNullException("strAdUser");
			}

			if( strAdPass == null)
			{
				throw new System.ArgumentNullException("strAdPass");
			}

			foreach (Server server in arServer)
			{
				ldap = LdapHelper.Connect(server.strServer, server.iPort, bUseSSL, strAdUser, strAdPass );
				if (ldap != IntPtr.Zero)
				{
					resultServer.strServer = server.strServer;
					resultServer.iPort = server.iPort;
					resultServer.strServerQualified = "LDAP://" + server.strServer + ":" + server.iPort + "/";
					resultServer.intPtr = ldap;
					return resultServer;
				}
			}
			throw new RepositoryConfigurationException("Can't connect to directory");
		}

		/// <summary>
		/// Walks the list the same way, but calls LdapHelper.Connect without credentials.
		/// </summary>
		public static Server ConnectToServer(ArrayList arServer, bool bUseSSL)
		{
			IntPtr ldap = IntPtr.Zero;
            Server resultServer = new Server();

            foreach (Server server in arServer)
			{
				ldap = LdapHelper.Connect(server.strServer, server.iPort, bUseSSL );
				if (ldap != IntPtr.Zero)
				{
					resultServer.strServer = server.strServer;
					resultServer.iPort = server.iPort;
					resultServer.strServerQualified = "LDAP://" + server.strServer + ":" + server.iPort + "/";
					resultServer.intPtr = ldap;
					return resultServer;
				}
			}
			throw new RepositoryConfigurationException("Can't connect to directory");
		}

        /// <summary>
        /// Walks the list the same way, but tries each server through LdapHelper.ConnectAnonymous.
        /// </summary>
        public static Server ConnectToServerLDAP(ArrayList arServer, bool bUseSSL)
		{
			IntPtr ldap = IntPtr.Zero;
            Server resultServer = new Server();

            foreach (Server server in arServer)
			{
				ldap = LdapHelper.ConnectAnonymous(server.strServer, server.iPort, bUseSSL);
				if (ldap != IntPtr.Zero)
				{
					resultServer.strServer = server.strServer;
					resultServer.iPort = server.iPort;
					resultServer.strServerQualified = "LDAP://" + server.strServer + ":" + server.iPort + "/";
					resultServer.intPtr = ldap;
					return resultServer;
				}
			}
			throw new RepositoryConfigurationException("Can't connect to directory");
		}

        /// <summary>
        /// Walks the list the same way through LdapHelper.ConnectADAM, passing the user name,
        /// password and domain to every server it tries.
        /// </summary>
        public static Server ConnectToADAM(ArrayList arServer, string strUserName, string strPassword, string strDomain, bool bUseSSL)
		{
			IntPtr ldap = IntPtr.Zero;
            Server resultServer = new Server();

            foreach (Server server in arServer)
			{
				ldap = LdapHelper.ConnectADAM(server.strServer, server.iPort, strUserName, strPassword, strDomain, bUseSSL) ;
				if (ldap != IntPtr.Zero)
				{
					resultServer.strServer = server.strServer;
					resultServer.iPort = server.iPort;
					resultServer.strServerQualified = "LDAP://" + server.strServer + ":" + server.iPort + "/";
					resultServer.intPtr = ldap;
					return resultServer;
				}
			}
			throw new RepositoryConfigurationException("Can't connect to directory");
		}

		/// <summary>
		/// The base storage opens nothing and hands back a zero handle.
		/// </summary>
		public virtual void Connect(out IntPtr ldap)
		{
			ldap = IntPtr.Zero;
		}

		/// <summary>
		/// Closes a handle that one of the Connect helpers returned.
		/// </summary>
		public void Disconnect(IntPtr ldap)
		{
			LdapHelper.Disconnect(ldap);
		} 

		public virtual void GrantRightsToUser(string strUsername, string strObjectDN)
		{
		}

		/// <summary>
		/// Reads the object's nTSecurityDescriptor over a fresh connection, merges a full-access
		/// entry for the user into its DACL, and writes the descriptor back with LdapHelper.Modify.
		/// Every failed step throws SetSecurityException. The finally block frees the binary value
		/// and search result and disconnects, whether or not the update succeeded.
		/// </summary>
		protected void GrantRightsToUser(string strUsername, string strObjectDN, string strServer, int nPort, bool bUseSSL)
		{
			IntPtr ehSearchResult = IntPtr.Zero;
			IntPtr securityValue = IntPtr.Zero;
			IntPtr szSecurity = IntPtr.Zero;
			IntPtr ldap = LdapHelper.Connect(strServer, nPort, bUseSSL);

			if (ldap == IntPtr.Zero)
				throw new SetSecurityException();

			try
			{
				// Active Directory and ADAM storages read the attribute through SearchAD and other
				// storages through SearchLDAP. Both searches cover only the object itself.
				if (this is ADStorage || this is ADAMStorage)
                {
					ehSearchResult = LdapHelper.SearchAD(ldap, strObjectDN, LDAP.LDAP_SCOPE_BASE, "(objectClass=*)", new string[] { "nTSecurityDescriptor" }, false);
				}
				else
					ehSearchResult = LdapHelper.SearchLDAP(ldap, strObjectDN, LDAP.LDAP_SCOPE_BASE, "(objectClass=*)", new string[] { "nTSecurityDescriptor" }, false);

				if (ehSearchResult == IntPtr.Zero)
					throw new SetSecurityException();

				IntPtr ehEntry = LdapHelper.GetFirstEntry(ldap, ehSearchResult);
				if (ehEntry == IntPtr.Zero)
				{
					// Cleared once freed, so the finally block does not free it a second time.
					LdapHelper.Free(ehSearchResult);
					ehSearchResult = IntPtr.Zero;
					throw new SetSecurityException();
				}

				securityValue = LdapHelper.GetBinaryValue(ldap, ehEntry, "nTSecurityDescriptor");
				if (securityValue == IntPtr.Zero)
					throw new SetSecurityException();
					
				// Get the pointer to the security descriptor obj
				szSecurity = Marshal.ReadIntPtr(new IntPtr(Marshal.ReadIntPtr(securityValue).ToInt64() + IntPtr.Size));
				var isValid = IsValidSecurityDescriptor(szSecurity);
				if (isValid == false)
					throw new SetSecurityException();

				IntPtr ehOldAces = IntPtr.Zero;
				IntPtr ehNewAces = IntPtr.Zero;

				int bDaclPresent, bDaclDefaulted;
				// ehOldAces receives the current DACL, which SetEntriesInAcl uses as the base for
				// the merged list.
				if (GetSecurityDescriptorDacl(szSecurity, out bDaclPresent, out ehOldAces, out bDaclDefaulted)==false)
					throw new SetSecurityException();

				LdapHelper.ACE ace = GetACE(strUsername);

				// SetEntriesInAcl returns a Win32 error code that is zero on success, so true here
				// means the merge failed. The ACE is freed right after the call, before the result
				// is checked, so it is released on both paths.
				bool failed = SetEntriesInAcl(1, ace.hAce.AddrOfPinnedObject(), ehOldAces, out ehNewAces);

				ace.Free();

				if(failed)
					throw new SetSecurityException();

				// From here on, ehOldAces holds the merged DACL that is installed below.
				ehOldAces = ehNewAces;

				IntPtr pHeaderSD = IntPtr.Zero,
					pOwnerSid = IntPtr.Zero,
					pGroup = IntPtr.Zero,
					pSACL = IntPtr.Zero,
					pDACL = IntPtr.Zero;

				IntPtr headerSDSize, ownerSidSize, groupSize, saclSize, daclSize;

				// The first call passes null buffers only to learn the five sizes, and the second
				// call fills buffers of those sizes. An absolute copy is built because
				// SetSecurityDescriptorDacl works on that form.
				MakeAbsoluteSD(szSecurity, IntPtr.Zero, out headerSDSize, IntPtr.Zero, out daclSize, IntPtr.Zero, out saclSize, IntPtr.Zero, out ownerSidSize, IntPtr.Zero, out groupSize);

				pHeaderSD = Marshal.AllocHGlobal(headerSDSize);
				pDACL = Marshal.AllocHGlobal(daclSize);
				pSACL = Marshal.AllocHGlobal(saclSize);
				pOwnerSid = Marshal.AllocHGlobal(ownerSidSize);
				pGroup = Marshal.AllocHGlobal(groupSize);
				
				isValid = MakeAbsoluteSD(szSecurity, pHeaderSD, out headerSDSize, pDACL, out daclSize, pSACL, out saclSize, pOwnerSid, out ownerSidSize, pGroup, out groupSize);
				if(isValid)
					isValid = SetSecurityDescriptorDacl(pHeaderSD, 1, ehOldAces, 0);

				IntPtr pSelfSD = IntPtr.Zero;
				IntPtr newSD = IntPtr.Zero;
				if(isValid)
				{
					// Uses the same two-call pattern. The first call reports the needed length in
					// newSD, then the buffer is allocated and filled. The result is the single
					// contiguous block written back as the attribute value.
					MakeSelfRelativeSD(pHeaderSD, pSelfSD, out newSD);
					pSelfSD = Marshal.AllocHGlobal(newSD);
					isValid = MakeSelfRelativeSD(pHeaderSD, pSelfSD, out newSD);
				}

				// The absolute parts are no longer needed once the self-relative copy exists, so
				// they are freed before the success check.
				Marshal.FreeHGlobal(pHeaderSD);
				Marshal.FreeHGlobal(pDACL);
				Marshal.FreeHGlobal(pSACL);
				Marshal.FreeHGlobal(pOwnerSid);
				Marshal.FreeHGlobal(pGroup);

				if(!isValid)
					throw new SetSecurityException();

				// newSD carries the byte length of pSelfSD. The buffer is freed right after the
				// write, before the result is checked.
				isValid = LdapHelper.Modify(ldap, strObjectDN, "nTSecurityDescriptor", pSelfSD, newSD.ToInt32());
				Marshal.FreeHGlobal(pSelfSD);

				if(!isValid)
					throw new SetSecurityException();
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (securityValue != IntPtr.Zero)
					LdapHelper.FreeBinaryValue(securityValue);

				if (ehSearchResult != IntPtr.Zero)
					LdapHelper.Free(ehSearchResult);

				LdapHelper.Disconnect(ldap);
			}
		}

        /// <summary>
        /// Builds the explicit-access entry that names the user's SID as trustee with
        /// LDAP.AD_FULL_ACCESS. The returned ACE owns the pinned handle and the SID, and its Free
        /// is called once SetEntriesInAcl has used the entry.
        /// </summary>
        protected LdapHelper.ACE GetACE(string strUser)
        {
            // A name with neither '@' nor '\' gets the computer's domain appended, unless it is a SID
            // string. For example, "jsmith" becomes "jsmith@<computer domain>" before the account lookup.
            if (!strUser.StartsWith(SID_PREFIX) && strUser.IndexOfAny(new char[] { '@', '\\' }) < 0)
            {
                // while adding security descriptor on the storages we know that all the existing objects in any storage must belongs to some domain.
                // hence provide correct default value while getting ACE. 
                // This device can be used when data provided is: userToken like: StorageLoginId  without any domain info. 
                strUser += "@" + System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
            }

            bool bStringSid = false;
            IntPtr secID = IntPtr.Zero;
            // A string starting with "S-" is first tried as a SID string. If that works, bStringSid
            // is true and the SID came from ConvertStringSidToSid, so it needs a different release
            // than memory from AllocHGlobal.
            if (strUser.StartsWith(SID_PREFIX) && ConvertStringSidToSid(strUser, out secID)) bStringSid = true;

            if (!bStringSid)
            {
                // get the size of the SID
                int secIDSize = 0, domSize = 0, sidUse = 0;
                // This first lookup passes no buffers and only receives the SID and domain-name
                // sizes. Either size left at zero means the account was not found.
                LookupAccountName(IntPtr.Zero, strUser, IntPtr.Zero, ref secIDSize, IntPtr.Zero, ref domSize, ref sidUse);

                if( secIDSize == 0 || domSize == 0)
                {
                    throw new UserNotFoundException(LocalizationManager.GetString("Storage~Error.WinUserNotFound"));
                }

                // allocated mem for sid
                secID = Marshal.AllocHGlobal(secIDSize); // memory freed after calling LdapHelper.ACE.Free()
                IntPtr domMem = Marshal.AllocHGlobal(domSize);

                // check if the sid really exists.
                var exists = LookupAccountName(IntPtr.Zero, strUser, secID, ref secIDSize, domMem, ref domSize, ref sidUse);
                Marshal.FreeHGlobal(domMem); // get rid of this mem. we don't need it anymore

                // On failure the SID buffer is freed here, since no ACE will take ownership of it.
                if (exists == false)
                {
                    Marshal.FreeHGlobal(secID);
                    throw new SetSecurityException();
                }
            }

            // create explicit access
            LdapHelper.EXPLICIT_ACCESS explicit_access = new LdapHelper.EXPLICIT_ACCESS();

            explicit_access.access_mode = 1;
            explicit_access.multiple_trustee = 0;
            explicit_access.multiple_trustee_operation = 0;
            explicit_access.trustee_form = 0;
            explicit_access.trustee_type = 1;
            explicit_access.name = secID;
            explicit_access.access_permissions = LDAP.AD_FULL_ACCESS;
            explicit_access.inheritance = 0x3;

            // The entry is pinned so that SetEntriesInAcl gets a fixed address for it.
            LdapHelper.ACE res = new LdapHelper.ACE(GCHandle.Alloc(explicit_access, GCHandleType.Pinned), secID, bStringSid);
            return res;
        }

		#endregion Helper Methods

		#region DirectoryEntry

		public virtual bool DirectoryEntryExists(string strPath)
		{
			return DirectoryEntryExists(strPath, null, null);
		}

		/// <summary>
		/// Reading Name below makes the DirectoryEntry bind. Any exception, such as for a missing
		/// object or bad credentials, returns false. Credentials are used only when both name and
		/// password are non-null.
		/// </summary>
		public virtual bool DirectoryEntryExists(string strPath, string strName, string strPass)
		{
			DirectoryEntry entry = null;
			try
			{
				if (strName != null && strPass != null)
				{
					entry = new DirectoryEntry(strPath, strName, strPass);
				}
				else
				{
					entry = new DirectoryEntry(strPath);
				}
				// pokes the Active Directory
				string sname = entry.Name;
			}
			catch
			{
				return false;
			}
			finally
			{
				if (entry != null)
					entry.Dispose();
			}
			// Object exists.
			return true;
		}

        /// <summary>
        /// Builds a filter that matches the user in three ways: by userPrincipalName as
        /// user@domain, by a userPrincipalName whose domain continues after a dot, or by
        /// sAMAccountName on an object whose sAMAccountType equals LDAP.LDAP_SAM_USER_OBJECT. For
        /// ("jsmith", "CORP"), the userPrincipalName tests are jsmith@CORP and jsmith@CORP.*. Both
        /// inputs are escaped first, so the only wildcard is the one in the template, and null
        /// counts as empty.
        /// </summary>
        protected string GetUserNameFilter(string strUserName, string strDomain)
        {
            return string.Format("( | ({2}={0}@{1}) ({2}={0}@{1}.*) ( & ({3}={0}) ({4}={5}) ) )", EscapeName(strUserName ?? string.Empty), EscapeName(strDomain ?? string.Empty),
                "userPrincipalName", "sAMAccountName", "sAMAccountType", LDAP.LDAP_SAM_USER_OBJECT
            );
        }
		#endregion DirectoryEntry


	}
}
