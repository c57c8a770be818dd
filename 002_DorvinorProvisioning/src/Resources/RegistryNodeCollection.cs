using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Collections;
using System.Text;


namespace Dorvinor.Provisioning.Resources
{
	/**
     * .class RegistryNodeCollection
	 * .group Resources
	 * 
	 * .summary
	 * This class represents a collection of registry nodes.
	 * It also encapsulates functionality that allow it to be loaded from XML.
	 * It is also responsible for handling all registry value I/O.
	 * 
	 * .see RegistryNode
	 * .see RegistryEntry
	 * .see RegistryValueCollection
	 */
	public class RegistryNodeCollection
	{
        /// <summary>
        /// The singleton and the cached machine values are shared by every caller; the value cache
        /// is static, so it outlives any one instance.
        /// </summary>
        private static RegistryNodeCollection m_oInstance = null;
        private static RegistryValueCollection m_oValues = null;
		private Hashtable	m_oNodes;

		public RegistryNodeCollection()
		{
			m_oNodes = new Hashtable();
		}

		/// <summary>
		/// Lookups are case-insensitive because Add stores every node under its lower-cased path; a
		/// missing path gives null.
		/// </summary>
		public RegistryNode this[string path]
		{
			get { 
				string lowerPath = path.ToLower();
				return (RegistryNode)m_oNodes[lowerPath]; 
			}
		}

        /**
         * .property Instance
         * .group Static Methods
         * 
         * .summary
         * Returns the singleton instance.  Before this property is accessed the IsInitialized method should be
         * called and if it returns false the LoadXml method should be called to load the nodes from the resources.
         * 
         * .see IsInitialized
         * .see LoadXml
         */
        public static RegistryNodeCollection Instance
        {
            get
            {
                // Each access while no instance exists makes a fresh, empty collection, which must
                // then be filled with LoadXml.
                if (!RegistryNodeCollection.IsInitialized)
                {
                    m_oInstance = new RegistryNodeCollection();
                }
                return m_oInstance;
            }
        }

        /**
         * .property IsInitialized
         * .group Static Methods
         * 
         * .summary
         * Returns true whether if the singleton instance has been initialized.  Before accessing the Instance property
         * this property should be checked and if this returns false the LoadXml method shoudl be called to load the
         * nodes from the resources.
         * 
         * .see Instance
         * .see LoadXml
         */
        public static Boolean IsInitialized
        {
            get { return (m_oInstance != null) ? true : false; }
        }

		/// <summary>
		/// A node whose path is already present is not replaced: its entries are appended to the
		/// node already stored, so several XML sources can add to one node.
		/// </summary>
		public void Add(RegistryNode node)
		{
			string lowerPath = node.Path.ToLower();

			if(m_oNodes.ContainsKey(lowerPath))
			{
				RegistryNode oldNode = (RegistryNode)m_oNodes[lowerPath];

				foreach(RegistryEntry entry in node.Entries)
				{
					oldNode.Entries.Add(entry);
				}
			}
			else
			{
				m_oNodes.Add(lowerPath, node);
			}

		}

		/// <summary>
		/// The path is split at the last backslash: "Storage\IBMTivoli\UserPass" gives node
		/// "Storage\IBMTivoli" and entry "UserPass". A path with no backslash gives null.
		/// </summary>
		public RegistryEntry FindEntry(string fullPath)
		{
			RegistryEntry entry = null;
			RegistryNode node;
			int nlast = fullPath.LastIndexOf(@"\");
			if(nlast < 0) 
				return null;

			string nodePath  = fullPath.Substring(0, nlast);
			string entryPath = fullPath.Substring(nlast+1);

			node = this[nodePath];
			
			if(node == null)
				return null;
			
			entry = node.Entries[entryPath];

			return entry;
		}
		
		/**
		 * .method LoadXml
		 * .param xml
		 * .group Member Methods
		 * 
		 * .summary
		 * LoadXml will parse and load the collection based on the XML provided.
		 */
		public void LoadXml(string xml)
		{
			XmlDocument doc = new XmlDocument();

			doc.LoadXml(xml);
			
			// Only a root element named RegistryTree is read; any other document loads nothing and
			// raises no error.
			XmlNode nodeTree = doc.SelectSingleNode("child::*[name()='RegistryTree']");

			if(nodeTree == null) return;		//No registry tree found, just ignore it.

			foreach(XmlNode n in nodeTree.SelectNodes("child::*[name()='RegistryNode']"))
			{
				RegistryNode node = new RegistryNode(n);

				this.Add(node);
			}
		}

        public RegistryValueCollection GetMachineValues()
        {
            return GetMachineValues(false);
        }

        /// <summary>
        /// Values come from the in-memory cache unless forceFromRegistry is set or the cache is
        /// empty.
        /// </summary>
        public RegistryValueCollection GetMachineValues(Boolean forceFromRegistry)
        {
            //Already in memory
            if (!forceFromRegistry && m_oValues != null)
                return m_oValues;

            m_oValues = new RegistryValueCollection();

            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Dorvinor\\PM\\Server", false);

            // A missing server key gives an empty collection, which is also cached, so defaults
            // are not filled in and later calls keep returning it until a forced reload.
            if (key == null)
                return m_oValues;

            foreach (RegistryNode node in m_oNodes.Values)
            {
                foreach (RegistryEntry entry in node.Entries)
                {
                    RegistryKey subKey = key.OpenSubKey(entry.RegPath, false);

                    // The specified key path was not found so skip it.
                    if (subKey == null)
                    {
                        // A missing subkey, a missing value or an empty string all fall back to
                        // the entry default; an empty default adds nothing.
                        AddDefaultValue(entry);
                        continue;
                    }

                    object obj = subKey.GetValue(entry.RegName);

                    if (obj != null)
                    {
                        RegistryValueKind kind = subKey.GetValueKind(entry.RegName);
                        // Only string values are checked for emptiness; other kinds are stored as
                        // their ToString text.
                        if (kind == RegistryValueKind.String)
                        {
                            if (String.IsNullOrEmpty(obj.ToString()))
                                AddDefaultValue(entry);
                            else
                                AddValue(entry, obj.ToString());
                        }
                        else
                            AddValue(entry, obj.ToString());
                    }
                    else
                    {
                        AddDefaultValue(entry);
                    }

                    subKey.Close();
                }
            }

            key.Close();

            // Passwords are decrypted only after every value is read, so the cache holds plain
            // text while the registry holds protected text.
            m_oValues = DecryptNodes(m_oValues);

            return m_oValues;
        }

        #region Encrypt/Decrypt Methods
        /// <summary>
        /// Storage types whose UserPass value is kept under Windows data protection in the
        /// registry.
        /// </summary>
        private static readonly String[] m_rgUseDPAPI = {"IBMTivoli", "OracleID", "NovellED"};
        
        /// <summary>
        /// Returns the path "Storage\&lt;type&gt;\&lt;node&gt;" only when both Storage\StorageType
        /// and that node are present, otherwise an empty string.
        /// </summary>
        public static String IsNodeExist(RegistryValueCollection oValues, String strStorageType, String strNodeName)
        {
            String strPath = @"Storage\StorageType";
            RegistryValue oVal = oValues.FindByPath(strPath);
            if (oVal == null)
                return String.Empty;
            
            strPath = @"Storage\" + strStorageType + "\\" + strNodeName;
            oVal = oValues.FindByPath(strPath);
            if (oVal == null)
                return String.Empty;
            else
                return strPath;
        }

        /// <summary>
        /// Strips the protected passwords, for example before a value set is saved or shown.
        /// </summary>
        public static void RemovePasswordNodes(RegistryValueCollection oValues)
        {
            foreach (String strStorageType in m_rgUseDPAPI)
            {
                String strPath = IsNodeExist(oValues, strStorageType, @"UserPass");
                if (!String.IsNullOrEmpty(strPath))
                    oValues.Remove(strPath);
            }            
        }

        /// <summary>
        /// Returns a copy of the collection with the value replaced by its protected Base64 form,
        /// or null when the node is absent or empty; callers keep the original on null. A failure
        /// to protect is thrown, so the plain text is never written.
        /// </summary>
        private RegistryValueCollection NodeDataEncrypt(RegistryValueCollection oValues, String strStorageType, String strNodeName)
        {
            String strPath = IsNodeExist(oValues, strStorageType, strNodeName);
            if (String.IsNullOrEmpty(strPath))
                return null;
            
            RegistryValue oVal = oValues.FindByPath(strPath);
            if (oVal == null || String.IsNullOrEmpty(oVal.Value))
                return null;

            try
            {
                DataProtector oDP = new DataProtector(DataProtector.Store.USE_USER_STORE);
                UTF8Encoding oUtf8Enc = new UTF8Encoding();

                byte[] rgPlain = oUtf8Enc.GetBytes(oVal.Value);
                byte[] rgEncrypted = oDP.Encrypt(rgPlain, null);
                String strTemp = System.Convert.ToBase64String(rgEncrypted);
                oVal = new RegistryValue(strPath, strTemp);

                RegistryValueCollection oRVColl = new RegistryValueCollection(oValues);
                oRVColl.Remove(strPath);
                oRVColl.Add(oVal);
                return oRVColl;
            }
            catch (Exception)
            {
                throw; //keep the stack trace
            }
        }

        /// <summary>
        /// Reverse of NodeDataEncrypt. A value that is not Base64 or cannot be unprotected makes it
        /// return null, so the stored text is left as it is.
        /// </summary>
        private RegistryValueCollection NodeDataDecrypt(RegistryValueCollection oValues, String strStorageType, String strNodeName)
        {
            String strPath = IsNodeExist(oValues, strStorageType, strNodeName);
            if (String.IsNullOrEmpty(strPath))
                return null;
            
            RegistryValue oVal = oValues.FindByPath(strPath);
            if (oVal == null || String.IsNullOrEmpty(oVal.Value))
                return null;

            try
            {
                DataProtector oDP = new DataProtector(DataProtector.Store.USE_USER_STORE);
                UTF8Encoding oUtf8Enc = new UTF8Encoding();

                byte[] rgEncrypted = System.Convert.FromBase64String(oVal.Value);
                byte[] rgPlain = oDP.Decrypt(rgEncrypted, null);
                String strTemp = oUtf8Enc.GetString(rgPlain);
                oVal = new RegistryValue(strPath, strTemp);

                RegistryValueCollection oRVColl = new RegistryValueCollection(oValues);
                oRVColl.Remove(strPath);
                oRVColl.Add(oVal);
                return oRVColl;
            }
            catch 
            {
                return null;
            }
        }

        private RegistryValueCollection EncryptNodes(RegistryValueCollection oValues)
        {
            foreach (String strStorageType in m_rgUseDPAPI)
            {
                RegistryValueCollection coll = NodeDataEncrypt(oValues, strStorageType, @"UserPass");
                if (coll != null)
                    oValues = coll;
            }            
            return oValues;
        }

        private RegistryValueCollection DecryptNodes(RegistryValueCollection oValues)
        {
            foreach (String strStorageType in m_rgUseDPAPI)
            {
                RegistryValueCollection coll = NodeDataDecrypt(oValues, strStorageType, @"UserPass");
                if (coll != null)
                    oValues = coll;
            }            
            return oValues;
        }

        #endregion

        public void SetMachineValues(RegistryValueCollection values)
		{
            // Protection has to happen before the write so the registry never receives plain text.
            values = EncryptNodes(values);

            foreach (RegistryValue val in values)
            {
                // Values whose path matches no known entry are skipped without error.
                RegistryEntry entry = FindEntry(val.Path);
                if (entry != null)
                    WriteRegistryEntry(entry, val);
            }

            //Force the next GetMachineValues to requery the registry
            m_oValues = null;
            // Reloads at once so the cache again holds decrypted values that match what was
            // written.
            this.GetMachineValues();
        }

        private void AddDefaultValue(RegistryEntry entry)
        {
            if(entry.RegDefault.Length > 0)
                this.AddValue(entry, entry.RegDefault);
        }

        private void AddValue(RegistryEntry entry, string val)
        {
            RegistryValue rval = new RegistryValue();
            rval.Path = entry.RegPath + "\\" + entry.RegName;
            rval.Value = val;
            m_oValues.Add(rval);
        }

        private void WriteRegistryEntry(RegistryEntry entry, RegistryValue val)
        {
            //we can't write a non persistent value!
            if ((entry.Flags & RegistryFlags.NonPersistent) == RegistryFlags.NonPersistent)
                return;

            RegistryKey key = null;

            try
            {
                // CreateSubKey opens the key or creates it, so new subkeys appear on first save.
                key = Registry.LocalMachine.CreateSubKey("Software\\Dorvinor\\PM\\Server"
                    + @"\" + entry.RegPath);

                if(entry.RegType == RegistryType.Dword)
                    key.SetValue(entry.RegName, int.Parse(val.Value));
                else
                    key.SetValue(entry.RegName, val.Value);

                key.Close();
            }
            catch (Exception)
            {
                throw; //keep the stack trace
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }  
    }
}
