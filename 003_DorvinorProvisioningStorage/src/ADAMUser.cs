/*
 * Wraps one directory entry for a single-sign-on user. The entry supplies the user's stored
 * logons, pending provisioning instructions and encryption keys. Constructors only record the
 * entry, the storage and an existence flag. The logon and instruction collections are searched
 * lazily on first access and then cached in fields, so later directory changes are not seen by the
 * same instance. New instructions are written under the user's "CN=SSOProvisioning" child, with
 * sensitive fields encrypted by a public key. That key is read from, or first generated and stored
 * under, the same child.
 */
using System;
using System.Text;
using System.DirectoryServices;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.Storage
{
	public class ADAMUser : IUser
	{
		#region Protected fields

		protected const string STR_GUID = "GUID";
		protected const int MAX_KEY_LENGTH = 150;
		protected const string STRING_TERM = "\0";
		/// <summary>
		/// Set only when the wrapped entry was found to exist; UserPath, GetPublicKey and Delete
		/// depend on it.
		/// </summary>
		protected bool m_bExists;
		protected string m_strUserId;
		protected DirectoryEntry m_oEntry;
		protected byte[] m_arrPublicKey;
		protected BaseStorage m_oStorage;
		protected const string STR_LOCAL_APPS = "-local-";
		protected const string SECTION_DELETED_UIDS = "SectionName=DeletedUIDs";

		#region Sets
		/// <summary>
		/// Null until first built; null means "not yet searched", so the lazy getters search only
		/// once per instance.
		/// </summary>
		private SSODataCollection m_oLogons;
		private SSODataCollection m_oInstructions;

		#endregion

		/// <summary>
		/// Names of applications known for this user, built once by EnsureApplicationDictionary.
		/// AddLogon uses it to decide whether a logon's application gets the local prefix.
		/// </summary>
		private System.Collections.Specialized.StringDictionary m_appDict;

		#endregion

		#region Constructor
		/// <summary>
		/// Existence comes from the presence of a CN value. Any exception while reading properties
		/// is swallowed, so an unreachable entry yields an object with a null UserId and Exists
		/// false.
		/// </summary>
		public ADAMUser(DirectoryEntry entry, BaseStorage storage)
		{
			bool bExists = false;
			string strUserId = null;
			try
			{
				if (entry.Properties.Contains("CN"))
				{
					strUserId = entry.Properties["CN"][0] as String;
					bExists = true;
				}
			}
			catch {}

			InitObject(entry, storage, strUserId, bExists);
		}

		/// <summary>
		/// The caller supplies the user name. Existence is inferred from the entry having any
		/// property at all, and a failure while reading counts as non-existent.
		/// </summary>
		public ADAMUser(DirectoryEntry entry, BaseStorage storage, string username)
		{
			bool bExists = false;
			try {bExists = (entry.Properties.Count > 0);}catch{}
			InitObject(entry, storage, username, bExists);
		}

		public ADAMUser(SearchResult sr, BaseStorage storage)
		{
			bool bExists = false;
			string szUserId = String.Empty;
			DirectoryEntry de = sr.GetDirectoryEntry();
			if (sr.Properties.Contains("CN"))
			{
				szUserId = sr.Properties["CN"][0] as String;
				bExists = true;
			}

			InitObject(de, storage, szUserId, bExists);
		}

		/// <summary>
		/// Creates an empty wrapper with no entry; SetDirectoryInfo is expected to attach one
		/// before directory-backed members are used.
		/// </summary>
		internal ADAMUser(BaseStorage storage)
		{
			this.InitObject(null, storage, null, false);
		}

		/// <summary>
		/// Replaces the entry and identity from a search result. A result without CN resets UserId
		/// to empty and marks the user as not existing.
		/// </summary>
		internal void SetDirectoryInfo(SearchResult sr)
		{
			m_oEntry = sr.GetDirectoryEntry();
			if (sr.Properties.Contains("CN"))
			{
				m_strUserId = sr.Properties["CN"][0] as String;
				m_bExists = true;
			}
			else
			{
				m_strUserId = String.Empty;
				m_bExists = false;
			}
		}

		/// <summary>
		/// Shared by every constructor. Cached collections, key and dictionary are cleared so each
		/// is rebuilt lazily from the new entry.
		/// </summary>
		private void InitObject(DirectoryEntry entry, BaseStorage storage, string strUserId, bool bExists)
		{
			m_oEntry = entry;
			m_oStorage = storage;
			m_strUserId = strUserId;
			m_bExists = bExists;
			m_arrPublicKey = null;
			m_oLogons = null;
			m_oInstructions = null;
			m_appDict = null;
		}
		#endregion

		#region Utility methods

		/// <summary>
		/// Converts a logon or instruction CN into a Guid. Null, empty or unparsable text yields
		/// false with Guid.Empty, and no exception escapes.
		/// </summary>
		private bool ParseGuid(string strGuid, out Guid guid)
		{
			if (!String.IsNullOrEmpty(strGuid))
			{
				try
				{
					guid = new Guid(strGuid);
					return true;
				}
				catch
				{
				}
			}
			guid = System.Guid.Empty;
			return false;
		}

		#endregion

		#region Methods - IUser interface

		/// <summary>
		/// This property deals specifically with abstract ADAM paths.
		/// If the user does not exist at any point in the paths, then an empty string
		/// is supplied for the path.  
		/// This would otherwise be a true relative path, however with LDP.exe the only 
		/// way to begin a search is with the root node where the application partition is.
		/// </summary>
		public virtual string UserPath
		{
			get
			{
				if (!m_bExists)
				{
					return string.Empty;
				}
				if (m_oEntry == null)
				{
					return string.Empty;
				}

				if (string.IsNullOrEmpty(m_oEntry.Path))
				{
					return string.Empty;
				}
				return m_oEntry.Path;
			}
		}

		/// <summary>
		/// UserId
		/// </summary>
		public string UserId
		{
			get{return m_strUserId;}
		}

		/// <summary>
		/// Exists
		/// </summary>
		public bool Exists
		{
			get{return m_bExists;}
		}

		/// <summary>
		/// Logons
		/// </summary>
		public virtual SSODataCollection Logons
		{
			get 
			{
				SearchForLogonsIfEmpty();
				return m_oLogons;
			}
		}

		/// <summary>
		/// Searches only the direct children of the user entry for secret objects and loads just CN
		/// and the secret data. The collection is created inside the using block, so a search with
		/// no hits still leaves an empty, non-null collection and is not repeated.
		/// </summary>
		private void SearchForLogonsIfEmpty()
		{
			if (m_oLogons == null)
			{
				DirectorySearcher search = new DirectorySearcher("(objectClass=vGOSecret)");
				search.SearchRoot = this.m_oEntry;
				search.SearchScope = SearchScope.OneLevel;
				search.PropertiesToLoad.Add("CN");
				search.PropertiesToLoad.Add("vGOSecretData");
				search.CacheResults = false;
				search.PageSize = 1000;

				using (SearchResultCollection results = search.FindAll())
				{
					EnsureLogonsCollection();

					foreach (SearchResult result in results)
					{
						AddLogon(result);
					}
				}
			}
		}

		/// <summary>
		/// Loads the application list for the user's root once. Any failure is swallowed and leaves
		/// the dictionary empty, so every logon then gets the local prefix. StringDictionary keys
		/// are case-insensitive, and a duplicate application name throws from Add, which ends the
		/// fill early through the same catch.
		/// </summary>
		private void EnsureApplicationDictionary()
		{
			if (m_appDict == null)
			{
				string root = this.m_oStorage.GetUserRoot(this.m_strUserId);

				this.m_appDict = new System.Collections.Specialized.StringDictionary();
				try
				{
					ApplicationCollection list = this.m_oStorage.GetApplicationList(root);
					foreach (Application app in list)
					{
						m_appDict.Add(app.Name, String.Empty);
					}
					list.Clear();
				}
				catch (Exception)
				{
				}
			}
		}

		private void EnsureLogonsCollection()
		{
			if (m_oLogons == null)
			{
				m_oLogons = new SSODataCollection();
			}
		}

		/// <summary>
		/// AddLogon
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		public bool AddLogon(SearchResult result)
		{
			// Rejects, with false rather than an exception, results that are not logons. These are
			// missing CN or data, the two reserved CNs, a deleted-UIDs section, data with neither
			// ConfigKey nor ConfigName, and a CN that is not a Guid.
			if (result == null)
				return false;
			if (!result.Properties.Contains("CN"))
				return false;
			string guid = result.Properties["CN"][0] as String;
			if (guid == "SyncState" || guid == "SSOProvisioning")
				return false;
			if (!result.Properties.Contains("vGOSecretData"))
				return false;
			string data = result.Properties["vGOSecretData"][0] as String;
			// A secret holding the deleted-UIDs section is not a logon.
			if (data.IndexOf(SECTION_DELETED_UIDS) >= 0)
				return false;
			if (data.IndexOf("ConfigKey") < 0 && data.IndexOf("ConfigName") < 0)
				return false;

			Guid uid;
			if (!ParseGuid(guid, out uid))
				return false;

			SSOData secret = new SSOData(uid, data);

			// The application name comes from ConfigKey; for the three generic web or mainframe
			// keys it is the URL instead. ConfigName is used only when ConfigKey is absent.
			// Example: ConfigKey "*Web Site" with URL "portal" gives "portal", and if "portal" is
			// not a known application it becomes "-local-portal".
			string strApplication = String.Empty;
			string szKey = secret.GetString("ConfigKey");
			if (szKey != null)
			{
				switch(szKey)
				{
					case "*Other Webs":
					case "*Mainframe":
					case "*Web Site":
						strApplication = secret.GetString("URL");
						break;
					default:
						strApplication = szKey;
						break;
				}
			}
			else
			{
				string szName = secret.GetString("ConfigName");
				if (szName != null)
					strApplication = szName;
			}
			if (String.IsNullOrEmpty(strApplication))
				return false;
			EnsureApplicationDictionary();
			if (!m_appDict.ContainsKey(strApplication))
			{
				strApplication = STR_LOCAL_APPS + strApplication;
			}
			// The derived name is stored on the secret itself under "_APP_NAME", so callers read
			// it from each logon rather than recomputing it.
			secret.Add("_APP_NAME", strApplication);

			EnsureLogonsCollection();
			this.m_oLogons.Add(secret);

			return true;
		}

		/// <summary>
		/// Instructions
		/// </summary>
		public virtual SSODataCollection Instructions
		{
			get 
			{
				SearchForInstructionsIfEmpty();
				return m_oInstructions;
			}
		}

		private void EnsureInstructionsCollection()
		{
			if (m_oInstructions == null)
			{
				m_oInstructions = new SSODataCollection();
			}
		}

		/// <summary>
		/// The collection is created before the folder lookup. A user without an SSOProvisioning
		/// child therefore gets an empty collection and is not searched again. Key objects (type
		/// KEYS) are excluded by the filter, so only real instructions are loaded.
		/// </summary>
		private void SearchForInstructionsIfEmpty()
		{
			if (m_oInstructions == null)
			{
				DirectoryEntry instructions = null;
				EnsureInstructionsCollection();
				try
				{
					instructions = m_oEntry.Children.Find("CN=SSOProvisioning", "vGOSecret");
				}
				catch
				{
					return;
				}
				
				DirectorySearcher search = new DirectorySearcher("(&(objectClass=vGOConfig)(!(vGOConfigType=KEYS)))");
				search.SearchRoot = instructions;
				search.SearchScope = SearchScope.OneLevel;
				search.PropertiesToLoad.Add("CN");
				search.PropertiesToLoad.Add("vGOConfigData");
				search.PropertiesToLoad.Add("vGOConfigType");
				search.CacheResults = false;
				search.PageSize = 1000;

				using (SearchResultCollection results = search.FindAll())
				{

					foreach (SearchResult result in results)
					{
						AddPendingInstruction(result);
					}
				}
			}
		}

		/// <summary>
		/// AddPendingInstruction
		/// </summary>
		/// <param name="result"></param>
		/// <returns></returns>
		public bool AddPendingInstruction(SearchResult result)
		{
			// Any failure, such as a missing CN, type or data value, or an unparsable Guid, is
			// caught and reported as false, so one malformed entry does not stop the caller's
			// loop.
			try
			{
				string strData = string.Empty;
				String szGuid = result.Properties["CN"][0] as String;
				String szType = result.Properties["vGOConfigType"][0] as String;
				ResultPropertyCollection coll = result.Properties;
				object o = coll["vGOConfigData"][0];
				Type t = o.GetType();
				// The directory may return the data as a byte array; it is decoded as ASCII, and
				// any other value is used through ToString.
				if (t.IsArray)
				{
					System.Text.ASCIIEncoding enc = new ASCIIEncoding();
					byte[] arr = (byte[])o;
					char[] charArr = enc.GetChars(arr);
					strData = new string(charArr);
				}
				else
				{
                    strData = result.Properties["vGOConfigData"][0].ToString();
				}

				Guid g;
				if (!ParseGuid(szGuid, out g))
					return false;

				SSOData instProperties = new SSOData(g, strData);
				instProperties.Add("vGOConfigType", szType);
				// PM_SORT_DATE is a sortable copy of EXECUTIONTIME. The stored text must match
				// year-month-day hour:minute:second.milliseconds with a trailing Z. When it is
				// missing or does not match, the current UTC time is used instead, which places
				// such instructions among the newest.
				DateTime d;
				try
				{
					d = DateTime.ParseExact(instProperties.GetString("EXECUTIONTIME"),"yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null);
					instProperties.Add("PM_SORT_DATE",d.ToString("u"));
				}
				catch {instProperties.Add("PM_SORT_DATE", DateTime.UtcNow.ToString("u"));}

				EnsureInstructionsCollection();
				this.m_oInstructions.Add(instProperties);
			}
			catch 
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gives both collections empty instances without searching, so later Add calls have
		/// something to add to.
		/// </summary>
		internal void EnsureCollectionsExist()
		{
			EnsureLogonsCollection();
			EnsureInstructionsCollection();
		}

		/// <summary>
		/// AddInstruction
		/// </summary>
		/// <param name="data"></param>
		public virtual void AddInstruction(SSOData data)
		{
			// Validation happens before any encryption or directory write, so a rejected
			// instruction leaves the directory unchanged.
			if (data == null)
				throw new NullReferenceException();
			if (data.Guid == Guid.Empty)
				throw new MissingOrInvalidFieldException(STR_GUID);
			if (!data.Contains("PROVISIONINGAGENT"))
				throw new MissingOrInvalidFieldException("PROVISIONINGAGENT");
			if (!data.Contains("ConfigKey"))
				throw new MissingOrInvalidFieldException("ConfigKey");
			if (!data.Contains("INSTRUCTIONTYPE"))
				throw new MissingOrInvalidFieldException("INSTRUCTIONTYPE");
			// The key is looked up or created on every call, which may also create the
			// SSOProvisioning folder and a key object as a side effect.
			byte[] arrPublicKey = GetPublicKey();

			Encryption enc = new Encryption(arrPublicKey);

			// Each credential field gets a terminating null character appended before encryption,
			// and its value is replaced in place on the caller's SSOData.
			if (data.Contains("USERID"))
				data.Add("USERID", enc.EncryptFields(data.GetString("USERID") + STRING_TERM));
			if (data.Contains("PASSWORD"))
				data.Add("PASSWORD", enc.EncryptFields(data.GetString("PASSWORD") + STRING_TERM));
			if (data.Contains("THIRDFIELD"))
				data.Add("THIRDFIELD", enc.EncryptFields(data.GetString("THIRDFIELD") + STRING_TERM));
			if (data.Contains("FOURTHFIELD"))
				data.Add("FOURTHFIELD", enc.EncryptFields(data.GetString("FOURTHFIELD") + STRING_TERM));
			if (!data.Contains("DESCRIPTION"))
				data.Add("DESCRIPTION", String.Empty);
			if (!data.Contains("CREATIONTIME"))
				data.Add("CREATIONTIME", DateTime.UtcNow);
			if (!data.Contains("EXECUTIONTIME"))
				data.Add("EXECUTIONTIME", DateTime.UtcNow);
			if (!data.Contains("UID"))
				data.Add("UID", data.Guid.ToString());
			// These values are always overwritten, unlike the defaults above, which are only added
			// when absent.
			data.Add("SSOUSERID", this.UserId);
			data.Add("INSTRUCTIONCSP", enc.InstructionCSP);
			data.Add("INSTRUCTIONKEY", enc.EncryptedInstructionKey, MAX_KEY_LENGTH);
			data.Add("ConfigName", String.Empty);

			// The folder must already exist; GetPublicKey has created it for an existing user.
			DirectoryEntry ssoFolder = this.m_oEntry.Children.Find("CN=SSOProvisioning");
			DirectoryEntry instruction  = ssoFolder.Children.Add("CN=" + data.Guid.ToString(), "vGOConfig");
			
			instruction.Properties["CN"].Add(data.Guid.ToString());
			instruction.Properties["vGOConfigType"].Add(VALUE.STATUS_PENDING);
			instruction.Properties["vGOConfigData"].Add(data.ToINIString());
				
			// Changes must be committed before distinguishedName can be read back for the rights
			// grant.
			instruction.CommitChanges();
			string szDN = (String)instruction.Properties["distinguishedName"].Value;
			instruction.Close();
			// When the user entry has an owner, that owner is granted rights on the new
			// instruction object.
			string szOwner = LdapHelper.AdsGetOwner(this.m_oEntry);
			if (!String.IsNullOrEmpty(szOwner))
				m_oStorage.GrantRightsToUser(szOwner, szDN);
		}

		/// <summary>
		/// ReadInstruction
		/// </summary>
		/// <param name="instruction_id"></param>
		/// <returns></returns>
		public virtual SSOData ReadInstruction(Guid instruction_id)
		{
			DirectoryEntry sso_folder = null;
			DirectoryEntry instruction= null;

			try 
			{ 
				// A missing folder or instruction is reported as EntryNotFoundException, not as
				// the directory exception.
				sso_folder = this.m_oEntry.Children.Find("CN=SSOProvisioning","vGOSecret");
			}
			catch 
			{
				throw new EntryNotFoundException();
			}
			try
			{
				instruction = sso_folder.Children.Find("CN=" + instruction_id.ToString(), "vGOConfig");
			}
			catch 
			{
				sso_folder.Close();
				throw new EntryNotFoundException();
			}
			return new SSOData(instruction_id, instruction.Properties["vGOConfigData"].Value.ToString());
		}

		/// <summary>
		/// CancelInstruction
		/// </summary>
		/// <param name="instruction_id"></param>
		public virtual void CancelInstruction(Guid instruction_id)
		{
			DirectoryEntry sso_folder     = null;
			DirectoryEntry instruction    = null;

			try             {   sso_folder     = this.m_oEntry.Children.Find("CN=SSOProvisioning","vGOSecret"); }
			catch           {   throw new EntryNotFoundException();}
			try             {   instruction    = sso_folder.Children.Find("CN=" + instruction_id.ToString(), "vGOConfig");}
			catch           {   sso_folder.Close();  throw new EntryNotFoundException();}
			// DeleteTree removes the instruction together with any children.
			instruction.DeleteTree();
			sso_folder.Close();
			instruction.Close();
		}

		/// <summary>
		/// Delete
		/// </summary>
		public virtual void Delete()
		{
			// Removes the user entry and everything beneath it; the cached collections are left as
			// they were.
			m_oEntry.DeleteTree();
			m_bExists = false;
		}
		#endregion

		#region Methods possibly overridden by derived classes
		/// <summary>
		/// GetPublicKey
		/// </summary>
		/// <returns></returns>
		protected virtual byte[] GetPublicKey()
		{
			// A non-existent user has no key, so null is returned without touching the directory.
			if (!m_bExists)
			{
				return null;
			}
			
			DirectoryEntry dirSSOFolder;
			try
			{
				// A missing SSOProvisioning folder is created here, so later instruction writes
				// can find it.
				dirSSOFolder = m_oEntry.Children.Find("CN=SSOProvisioning");
			}
			catch
			{
				dirSSOFolder	= m_oEntry.Children.Add("CN=SSOProvisioning", "vGOSecret");
				dirSSOFolder.CommitChanges();
			}

			DirectorySearcher search = new DirectorySearcher(dirSSOFolder, 
				"(&(objectClass=vGOConfig)(vGOConfigType=KEYS))",
				new string[]{"vGOConfigData"},
				SearchScope.OneLevel);
			
			SearchResultCollection results  = search.FindAll();

			// When several key objects exist, a KEYTYPE of USER wins. Otherwise the key from the
			// last result examined is kept.
			if (results.Count > 0)
			{
				byte[] publicKey = null;
				string strData = string.Empty;
				// iterate through them for a KEYTYPE = USER
				foreach(SearchResult result in results)
				{
					ResultPropertyCollection coll = result.Properties;
					object o = coll["vGOConfigData"][0];
					Type t = o.GetType();
					if (t.IsArray)
					{
						System.Text.ASCIIEncoding enc = new ASCIIEncoding();
						byte[] arr = (byte[])o;
						char[] charArr = enc.GetChars(arr);
						strData = new string(charArr);
					}
					else
					{
                        strData = result.Properties["vGOConfigData"][0].ToString();
					}
					SSOData data  = new SSOData(Guid.Empty, strData);
					publicKey			  = data.GetBytes("PublicKey");

					string strType = string.Empty;
					if (data.Contains("KEYTYPE"))
					{
						strType = data.GetString("KEYTYPE");
					}
					if (strType == "USER")
					{
						break;
					}
				}

				m_arrPublicKey		 = publicKey;
			}
			else
			{
				// With no key objects, a new pair is generated and both halves are stored under
				// the folder. Only the public half is cached in the field and returned.
				PublicPrivateKeyGenerator keyGen = new PublicPrivateKeyGenerator();
				keyGen.GenerateNewKey();
				m_arrPublicKey = keyGen.PublicKey;

				StorePublicPrivateKey(dirSSOFolder, keyGen.PublicKey, keyGen.PrivateKey);

				keyGen.Dispose();
			}
			results.Dispose();
			dirSSOFolder.Close();
			return m_arrPublicKey;
		}

		protected virtual void StorePublicPrivateKey(string strParent, byte[] arrPublicKey, byte[] arrPrivateKey)
		{
		}

		/// <summary>
		/// The key pair is stored as a KEYS object marked KEYTYPE TEMP. This object is what the
		/// next GetPublicKey call finds in place of generating again.
		/// </summary>
		protected virtual void StorePublicPrivateKey(DirectoryEntry oParent, byte[] arrPublicKey, byte[] arrPrivateKey)
		{
			Guid guid = Guid.NewGuid();
			SSOData secret = new SSOData();
			secret.Guid = guid;
			secret.Add("UID", guid.ToString());
			secret.Add("MainSectionName", "ProvManager");
			secret.Add("ResultCode", "KEYS");
			secret.Add("KEYTYPE", "TEMP");

			secret.Add("PublicKey", arrPublicKey, MAX_KEY_LENGTH);
			secret.Add("PrivateKey", arrPrivateKey, MAX_KEY_LENGTH);
			
			DirectoryEntry keyInstruction  = oParent.Children.Add("CN=" + guid.ToString(), "vGOConfig");
			keyInstruction.Properties["CN"].Add(guid.ToString());
			keyInstruction.Properties["vGOConfigType"].Add("KEYS");
			keyInstruction.Properties["vGOConfigData"].Add(secret.ToINIString());
			keyInstruction.CommitChanges();
			keyInstruction.Close();
		}
		#endregion

		#region Methods - helper methods
		public static string GetDNFromPath(string szPath)
		{
			int indx = szPath.IndexOf("//");
			if (indx < 0)
				return szPath;		// not a path, just return the DN
			int sindx = szPath.IndexOf('/', indx + 2);
			if (sindx < 0)
				return szPath;		// an entry in the root?

			return szPath.Substring(sindx + 1);
		}

		public static string GetServerFromPath(string szPath)
		{
			int indx = szPath.IndexOf("//");
			if (indx < 0)
				return szPath;		// not a path, just return the DN
			int sindx = szPath.IndexOf('/', (indx+2));
			if (sindx < 0)
				return szPath;		// an entry in the root?
			int pos = (indx + sindx - 4);
			return szPath.Substring(0, pos);
		}

		#endregion
	}
}
