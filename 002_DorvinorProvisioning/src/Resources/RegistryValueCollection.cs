/*
 * Stores registry values as path and text pairs in a hashtable keyed by the lower-cased path, so
 * lookup, removal and merging ignore case while each value keeps its own spelling of the path.
 * Collections can be copied, merged, checked with VerifySection, and turned to and from a
 * RegistryValues XML string in which each child holds the path as an attribute and the text as
 * content. Enumeration returns the RegistryValue objects in hashtable order, not in the order they
 * were added.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;

namespace Dorvinor.Provisioning.Resources
{
	public class RegistryValue
	{
		private string m_strPath;
		private string m_strValue;

		/// <summary>
		/// Both fields start as empty strings rather than null, so a value made this way can still
		/// be keyed through Path.ToLower.
		/// </summary>
		public RegistryValue()
		{
			m_strPath = "";
			m_strValue = "";
		}

		public RegistryValue(string path, string val) : this()
		{
			m_strPath = path;
			m_strValue = val;
		}

		public string Path
		{
			get { return this.m_strPath; }
			set { m_strPath = value; }
		}

		public string Value
		{
			get { return this.m_strValue; }
			set { m_strValue = value; }
		}

	}

	public class RegistryValueCollection : IEnumerable
	{
		private const string ROOT_ELEMENT = "RegistryValues";
		private const string ITEM_ELEMENT = "RegistryValue";
		private	const string PATH_ATTR = "path";

		private Hashtable m_oColl;

		public RegistryValueCollection()
		{
			m_oColl = new Hashtable();
		}

		/// <summary>
		/// Each item is copied into a new RegistryValue, so changing an item in the copy leaves the
		/// source's objects untouched.
		/// </summary>
		public RegistryValueCollection(RegistryValueCollection extValues)
		{
			m_oColl = new Hashtable();
			foreach (Object obj in extValues)
			{
				if (obj is RegistryValue)
				{
                    RegistryValue extVal = obj as RegistryValue;
                    String strPath = extVal.Path.ToLower();
                    RegistryValue val = new RegistryValue(extVal.Path, extVal.Value);
                    m_oColl.Add(strPath, val);
				}
			}
		}

		public int Count
		{
			get { return this.m_oColl.Count; }
		}

        /// <summary>
        /// Returns false when some value has no path segment equal to strPartPath and a value text
        /// that also differs, ignoring case.
        /// </summary>
        public Boolean VerifySection(String strPartPath)
        {
            Boolean bResult = true;
            String strTmp = String.Empty;
            char[] splitchar = { '\\' };

            // Example: a value at Storage\NovellED\UserPass passes for "novelled" because a path
            // segment matches. A value at General\Mode passes only if its text equals "novelled".
            // An empty collection returns true.
            foreach (Object obj in this)
            {
                if (obj is RegistryValue)
                {
                    RegistryValue val = obj as RegistryValue;
                    strTmp = String.Empty;
                    String strVal = val.Path;
                    String[] paths = strVal.Split(splitchar);
                    foreach (String strPath in paths)
                    {
                        if (strPath.ToLower() == strPartPath.ToLower())
                        {
                            strTmp = strPartPath;
                            break;
                        }
                    }
                    if (strTmp == String.Empty)
                    {
                        String strInput = val.Value;
                        if (strInput.ToLower() != strPartPath.ToLower())
                        {
                            bResult = false;
                            break;
                        }
                    }
                }
            }
            return bResult;
        }

		/// <summary>
		/// Because Hashtable.Add throws when the key already exists, an existing path is removed
		/// before being added again. A later value therefore replaces an earlier one with the same
		/// path, ignoring case.
		/// </summary>
		public void Merge(RegistryValueCollection extValues)
		{
			foreach(Object obj in extValues)
			{
				if(obj is RegistryValue)
				{
					RegistryValue extVal = obj as RegistryValue;

					string strPath = extVal.Path.ToLower();

                    RegistryValue val = new RegistryValue(extVal.Path, extVal.Value);

					if(m_oColl.ContainsKey(strPath))
					{
						//replace the value in the collection
						this.m_oColl.Remove(strPath);
						this.m_oColl.Add(strPath, val);
					}
					else
					{
						//add it normally
						this.m_oColl.Add(strPath, val);
					}
				}
			}
		}

		/// <summary>
		/// Hashtable.Add throws ArgumentException if the same path is already present, ignoring
		/// case; use Merge when the value should be replaced instead.
		/// </summary>
		public void Add(RegistryValue val)
		{
			m_oColl.Add(val.Path.ToLower(), val);
		}

		public void Remove(String key)
		{
			// Removing a path that is not present does nothing.
			m_oColl.Remove(key.ToLower());
		}

		public RegistryValue FindByEntry(RegistryEntry entry)
		{
			if(entry == null)
				return null;

			// This builds the same RegPath\RegName form that RegistryNodeCollection.AddValue uses
			// when it stores values read from the registry.
			return this.FindByPath(entry.RegPath + "\\" + entry.RegName);
		}

		public RegistryValue FindByPath(string path)
		{
			string strPath = path.ToLower();

			if(!m_oColl.ContainsKey(strPath))
				return null;

			return (RegistryValue)m_oColl[strPath];
		}

		/// <summary>
		/// The output has no XML declaration and puts a newline after each element. Path and text
		/// both go through EscapeXml, so &amp;, &lt; and " in them cannot break the markup.
		/// </summary>
		public string Serialize()
		{
			string xmlOut = "";

			foreach(RegistryValue val in m_oColl.Values)
			{
				xmlOut += "" + 
                            "<RegistryValue path=\"" + EscapeXml(val.Path) + "\">" + 
                            EscapeXml(val.Value) + 
                            "</RegistryValue>" + "\n";
			}

			xmlOut =	"" + 
						"<RegistryValues>" + 
						xmlOut  +
						"</RegistryValues>";

			return xmlOut;
		}

		/// <summary>
		/// The collection is cleared first, so input with no RegistryValues element leaves it
		/// empty. Only direct RegistryValue children of the first such element are read. A child
		/// without a path attribute throws NullReferenceException, and a repeated path throws from
		/// Add.
		/// </summary>
		public void Deserialize(string xml)
		{
			this.m_oColl.Clear();
			XmlDocument doc = new XmlDocument();

			doc.LoadXml(xml);

			XmlNodeList list = doc.GetElementsByTagName(ROOT_ELEMENT);

			if(list.Count == 0)
				return;

			foreach(XmlNode n in list[0].SelectNodes("child::*[name()='RegistryValue']"))
			{
				RegistryValue val = new RegistryValue();
				val.Path = n.Attributes[PATH_ATTR].Value;
				val.Value = n.InnerText;
				Add(val);
			}
		}

		private string EscapeXml(string strXml)
		{
			string strOut = strXml;

			// & is replaced first so that the entities added by the later replacements are not
			// escaped again. For example, "a<b" becomes "a&lt;b", not "a&amp;lt;b".
			strOut = strOut.Replace("&", "&amp;");
			strOut = strOut.Replace("<", "&lt;");
			strOut = strOut.Replace("\"", "&quot;");

			return strOut;
		}

		public IEnumerator GetEnumerator()
		{
			return this.m_oColl.Values.GetEnumerator();
		}


	}
}
