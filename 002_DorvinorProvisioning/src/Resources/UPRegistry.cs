/*
 * Holds the registry path, storage-type and value-name constants for the server settings, plus a
 * model of setting descriptions read from XML. A RegistryNode reads a Path element and the Entry
 * elements under RegistryEntries, builds a RegistryEntry for each and keeps them in a
 * RegistryEntryCollection keyed by RegName. Each RegistryEntry takes its registry location,
 * default, display text, flags and data type from child elements; an Enum element instead makes it
 * an enum entry with a value-to-text table. The two helper classes turn RegType and DataType text
 * into enum values.
 */
using System;
using System.Xml;
using System.Collections;

namespace Dorvinor.Provisioning.Resources
{
	/// <summary>
	/// Defines constants used for interacting with the UP registry
	/// </summary>
	public abstract class UPRegistry
	{
		/// <summary>
		/// Registry paths relative to a hive, which the caller chooses. For example, PATH_STORAGE
		/// is "Software\Dorvinor\PM\Server\Storage".
		/// </summary>
		public const string PATH_UP_ROOT = @"Software\Dorvinor\PM\Server";
		public const string PATH_STORAGE = PATH_UP_ROOT + "\\Storage";
		public const string PATH_EVENT_LOG = PATH_UP_ROOT + "\\EventLog";

		//storage types
		public const string DIR_AD = "AD";
		/// <summary>
		/// Apart from DIR_NONE, each storage type matches the last segment of one SUBPATH_STORAGE_
		/// constant below, for example DIR_ADAM and "Storage\\ADAM".
		/// </summary>
		public const string DIR_ADAM = "ADAM";
		public const string DIR_SUNONE = "SunOne";
		public const string DIR_IBM_TIVOLI = "IBMTivoli";
		public const string DIR_NOVELL_ED = "NovellED";
		public const string DIR_ORACLE_ID = "OracleID";
		public const string DIR_NONE = "None";

		//subpaths
		public const string SUBPATH_STORAGE = "Storage";
		public const string SUBPATH_EVENT_LOG = "EventLog";
		public const string SUBPATH_MACHINE_STORE = "IsMachineStoreUsed";

		//directory-specific
		public const string SUBPATH_STORAGE_AD 	 = "Storage\\AD";
		/// <summary>
		/// These subpaths are literals, not concatenations of SUBPATH_STORAGE and the DIR_
		/// constants, so renaming a storage type means changing both places.
		/// </summary>
		public const string SUBPATH_STORAGE_ADAM = "Storage\\ADAM";
		public const string SUBPATH_STORAGE_SUNONE = "Storage\\SunOne";
		public const string SUBPATH_STORAGE_IBMTIVOLI = "Storage\\IBMTivoli";
		public const string SUBPATH_STORAGE_NOVELLED = "Storage\\NovellED";
		public const string SUBPATH_STORAGE_ORACLEID = "Storage\\OracleID";

		//boolean datatype keys
		public const string BOOL_FALSE = "0";
		/// <summary>
		/// Both are one-character strings, not numbers, so a value compared against them must be
		/// text.
		/// </summary>
		public const string BOOL_TRUE  = "1";

		//string datatype keys
		public const string KEY_SERVER           = "Server";
		/// <summary>
		/// The value name is "Root"; the constant's own name is not part of it, and the same goes
		/// for KEY_USER_PASSWORD, whose value is "UserPass".
		/// </summary>
		public const string KEY_ROOT_DN          = "Root";
		public const string KEY_PREPEND_DOMAIN    = "PrependDomain";
		public const string KEY_STORAGE_TYPE      = "StorageType";
		public const string KEY_LOCATE_IN_USER    = "LocateInUser";
		public const string KEY_USER_PREPEND      = "UserPrePend";
		public const string KEY_STOP_AT_ROOT      = "StopAtRoot";
		public const string KEY_USE_SSL           = "UseSSL";
		public const string KEY_USER_PATH         = "UserPath";
		public const string KEY_USER_NAME         = "UserName";
		public const string KEY_USER_PASSWORD     = "UserPass";
		public const string KEY_USE_CO            = "UseCO";
		public const string KEY_ROLE_GROUP        = "RoleGroup";
		public const string KEY_ROOT_CO           = "RootCO";
		public const string KEY_GROUP_DN          = "GroupDN";
		public const string KEY_INITIALIZE		  = "Initialize";

		#region constructors

		// We want this class to be an abstract so make the only constructor to be protected
		// This will allow Intellisense to still be able to find the class
		//
		protected UPRegistry() {}

		#endregion
	}

	/// <summary>
	/// Describes one registry value: where it lives, its default, how it is shown, its flags and
	/// its data type. Every property is read-only, so an entry cannot change after construction.
	/// </summary>
	public class RegistryEntry
	{
		private string m_strRegPath;
		private string m_strRegName;
		private RegistryType m_nRegType;
		private string m_strRegDefault;
		private string m_strDisplayName;
		private string m_strDisplayDesc;
		private PMDataType m_nDataType;
		private Hashtable m_oEnums;
		private RegistryFlags m_nFlags;
		private bool m_fRequired;

		/// <summary>
		/// Sets every field to an empty string, Unknown, None, null or false. The other
		/// constructors chain here, so anything they leave unset, such as Flags after a failed
		/// parse, keeps these values.
		/// </summary>
		public RegistryEntry() 
		{
			m_strRegPath = "";
			m_strRegName = "";
			m_nRegType = RegistryType.Unknown;
			m_strRegDefault = "";
			m_strDisplayName = "";
			m_strDisplayDesc = "";
			m_nDataType = PMDataType.Unknown;
			m_oEnums = null;
			m_nFlags = RegistryFlags.None;
			m_fRequired = false;
		}

		/// <summary>
		/// RegPath, RegName, RegType, RegDefault, DisplayName and DisplayDesc must each exist as a
		/// child element. If one is missing, SelectSingleNode returns null and reading InnerText
		/// throws NullReferenceException. Matching uses name(), so a prefixed element such as
		/// x:RegPath does not match.
		/// </summary>
		public RegistryEntry(XmlNode oNode) : this()
		{
			m_strRegPath = oNode.SelectSingleNode("child::*[name()='RegPath']").InnerText;
			m_strRegName = oNode.SelectSingleNode("child::*[name()='RegName']").InnerText;
			// Unrecognised RegType text gives RegistryType.Unknown rather than an error.
			m_nRegType = RegistryTypeHelper.StringToEnum(oNode.SelectSingleNode("child::*[name()='RegType']").InnerText);
			m_strRegDefault = oNode.SelectSingleNode("child::*[name()='RegDefault']").InnerText;
			m_strDisplayName = oNode.SelectSingleNode("child::*[name()='DisplayName']").InnerText;
			m_strDisplayDesc = oNode.SelectSingleNode("child::*[name()='DisplayDesc']").InnerText;
			// Flags is optional; without it the entry keeps None and is not required.
			XmlNode flags = oNode.SelectSingleNode("child::*[name()='Flags']");
			if (flags != null)
			{
				try
				{
					// Any numeric text is cast without a range check. For example "5" becomes
					// value 5, which counts as Hidden and MustExist because bits 1 and 4 are set.
					m_nFlags = (RegistryFlags)UInt32.Parse(flags.InnerText);
				}
				catch{/* ignore for now, will be none */}
			}
			// Tested as a bit, so any flag value with bit 4 set makes the entry required.
			m_fRequired = (m_nFlags & RegistryFlags.MustExist) == RegistryFlags.MustExist;
			// An Enum element takes precedence: the DataType element is then never read and may be
			// absent.
			XmlNode enumNode = oNode.SelectSingleNode("child::*[name()='Enum']");
			if (enumNode != null)
			{
				m_nDataType = PMDataType.Enum;
				m_oEnums = new Hashtable();
				string key;
				string val;
				foreach(XmlNode itemNode in enumNode.SelectNodes("child::*[name()='Item']"))
				{
					// Each Item needs a value attribute, or the indexer returns null and InnerText
					// throws. Two Items with the same value make Hashtable.Add throw
					// ArgumentException. For example, <Item value="1">On</Item> maps key "1" to
					// "On".
					key = itemNode.Attributes["value"].InnerText;
					val = itemNode.InnerText;
					m_oEnums.Add(key, val);
				}
			}
			else
			{
				// Without Enum, the DataType element is required; unknown text gives
				// PMDataType.Unknown.
				m_nDataType = PMDataTypeHelper.StringToEnum(oNode.SelectSingleNode("child::*[name()='DataType']").InnerText); 
			}
		}

		/// <summary>
		/// Builds an entry directly from values. It never has an enum table, and Required comes
		/// from the MustExist bit the same way as in the XML constructor.
		/// </summary>
		public RegistryEntry(PMDataType in_eDataType, RegistryFlags in_eFlags, string in_sDisplayDesc, string in_sDisplayName, string in_sRegDefault, string in_sRegName, string in_sRegPath, RegistryType in_eRegType) : this()
		{
			this.m_nDataType = in_eDataType;
			this.m_nFlags = in_eFlags;
			this.m_strDisplayDesc = in_sDisplayDesc;
			this.m_strDisplayName = in_sDisplayName;
			this.m_strRegDefault = in_sRegDefault;
			this.m_strRegName = in_sRegName;
			this.m_strRegPath = in_sRegPath;
			this.m_nRegType = in_eRegType;
			this.m_oEnums = null;
			this.m_fRequired = (m_nFlags & RegistryFlags.MustExist) == RegistryFlags.MustExist;
		}

		public string RegPath
		{
			get { return m_strRegPath; }
		}

		public string RegName
		{
			get { return m_strRegName; }
		}

		public RegistryType RegType
		{
			get { return m_nRegType; }
		}

		public string RegDefault
		{
			get { return m_strRegDefault; }
		}

		public RegistryFlags Flags
		{
			get {return m_nFlags;}
		}
		public string DisplayName
		{
			get { return m_strDisplayName; }
		}

		public string DisplayDesc
		{
			get { return m_strDisplayDesc; }
		}

		public PMDataType DataType
		{
			get {return m_nDataType;}
		}

		public Hashtable Enums
		{
			get {return m_oEnums;}
		}

		public bool Required
		{
			get {return m_fRequired;}
		}
	}

	/// <summary>
	/// Keeps each entry twice: a Hashtable for lookup by RegName and an ArrayList that fixes the
	/// enumeration order. Add updates both, so each RegName appears at most once in each.
	/// </summary>
	public class RegistryEntryCollection : IEnumerable
	{
		Hashtable m_oHash;
		ArrayList m_oEntries;

		public RegistryEntryCollection() 
		{
			m_oHash = new Hashtable();
			m_oEntries = new ArrayList();
		}

		/// <summary>
		/// Returns null for an unknown name instead of throwing. Lookup is case-sensitive, and a
		/// null name throws ArgumentNullException from the Hashtable.
		/// </summary>
		public RegistryEntry this[string regName]
		{
			get 
			{
				object oReturn = m_oHash[regName];
				if (oReturn == null)
				{
					return null;
				}
				return (RegistryEntry)oReturn;
			}
		}
		/// <summary>
		/// Replaces any entry with the same RegName in both stores and moves the new one to the end
		/// of the list. Adding A, B, then a new A enumerates B followed by the new A. The list scan
		/// makes each Add linear in the count, and an entry whose RegName is null throws from
		/// ContainsKey.
		/// </summary>
		public void Add(RegistryEntry entry)
		{
			string key = entry.RegName;
			// Hashtable has it's own way of doing replacements
			//
			if (m_oHash.ContainsKey(key))
			{
				m_oHash[key] = entry;
			}
			else
			{
				m_oHash.Add(key, entry);
			}
			RegistryEntry entryFound = null;
			foreach (RegistryEntry oCurEntry in m_oEntries)
			{	
				if (oCurEntry.RegName == entry.RegName)
				{
					entryFound = oCurEntry;
					break;
				}
			}
			if (entryFound != null)
			{
				m_oEntries.Remove(entryFound);
			}
			m_oEntries.Add(entry);
		}

		/// <summary>
		/// Enumerates in list order, not hash order. Calling Add during enumeration makes the
		/// ArrayList enumerator throw InvalidOperationException on its next step.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return m_oEntries.GetEnumerator();
		}
	}

	public class RegistryTypeHelper
	{
		/// <summary>
		/// Matches "string" or "dword" in any letter case; other text gives Unknown, and null
		/// throws NullReferenceException from ToLower.
		/// </summary>
		public static RegistryType StringToEnum(string type)
		{
			if (type.ToLower().Equals("string"))
			{
				return RegistryType.String;
			}
			else if (type.ToLower().Equals("dword"))
			{
				return RegistryType.Dword;
			}
			return RegistryType.Unknown;
		}

	}

	public class PMDataTypeHelper
	{
		/// <summary>
		/// Maps "bool", "int", "password" and "string" in any letter case; other text gives
		/// Unknown. "enum" is not accepted here, because enum entries are recognised only by their
		/// Enum element in RegistryEntry.
		/// </summary>
		public static PMDataType StringToEnum(string type)
		{
			if (type.ToLower().Equals("bool"))
			{
				return PMDataType.Bool;
			}
			else if (type.ToLower().Equals("int"))
			{
				return PMDataType.Int;
			}
			else if (type.ToLower().Equals("password"))
			{
				return PMDataType.Password;
			}
			else if (type.ToLower().Equals("string"))
			{
				return PMDataType.String;
			}
			return PMDataType.Unknown;
		}
	}

	public class RegistryNode
	{
		private string m_strPath;
		private RegistryEntryCollection m_oEntries;

		public RegistryNode()
		{
			m_strPath = "";
			m_oEntries = new RegistryEntryCollection();
		}

		/// <summary>
		/// Path is required. Without a RegistryEntries element the node keeps an empty collection.
		/// If two Entry elements share a RegName, the later one wins and sits last in the order.
		/// </summary>
		public RegistryNode(XmlNode node) : this()
		{
			m_strPath = node.SelectSingleNode("child::*[name()='Path']").InnerText;
			XmlNode entriesNode = node.SelectSingleNode("child::*[name()='RegistryEntries']");
			if (entriesNode == null)
			{
				return;
			}

			XmlNodeList oEntries = entriesNode.SelectNodes("child::*[name()='Entry']");
			
			RegistryEntry oEntry;
			foreach (XmlNode oCurEntry in oEntries)
			{
				oEntry = new RegistryEntry(oCurEntry);
				m_oEntries.Add(oEntry);
			}
		}

		public string Path
		{
			get { return m_strPath; }
		}

		public RegistryEntryCollection Entries
		{
			get {return m_oEntries;}
		}
	}
}
