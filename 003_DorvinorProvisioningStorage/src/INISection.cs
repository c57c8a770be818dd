using System.Collections;

namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// INIData is an aggregation of all the key-value pairs in a given section
    /// of an INI file - specifically representing a Section.
    ///
    /// Visually, it looks like this:
    ///
    /// Section Name: m_Name - no brackets
    /// Section Contents: m_Items
    /// 
    /// [apps]
    /// setup=C:\setup.exe
    /// uri=c:\winnt\app.exe
    /// label="App"
    /// 
    /// </summary>
    public class INISection : IEnumerable
    {
        private string m_Name;
        private Hashtable m_Items;

        ///--------------------------------------------------
        /// Constructors, Destructors
        /// -------------------------
        ///
        ///--------------------------------------------------
        /// <summary>
        /// Standard constructor.
        /// </summary>
        public INISection()
        {
            m_Name = "";
            m_Items = new Hashtable();
        }
        /// <summary>
        /// Constructor that takes a Name as its first parameter
        /// </summary>
        /// <param name="Name">Name of the Section</param>
        public INISection(string Name)
            : this()
        {
            m_Name = Name;
        }

        ///---------------------------------------------------
        /// 
        /// Properties
        /// ----------
        ///
        ///---------------------------------------------------
        /// <summary>
        /// Name property accesses the Name of the Section
        /// </summary>
        #region Overridables

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        #endregion

        #region Overridables
        /// <summary>
        /// Count() property returns the number of items in the Section
        /// </summary>
        public int Count
        {
            get { return m_Items.Count; }
        }
        #endregion

        #region Overridables
        /// <summary>
        /// Item() property accesses the item whose Key that matches the
        /// incoming key.
        /// </summary>
        public string this[string key]
        {
            // A missing key gives null.
            get
            {
                if (m_Items.ContainsKey(key))
                    return (string)m_Items[key];

                return null;
            }
            // Setting an indexer overwrites an existing key, unlike the parser, which keeps the
            // first value.
            set { Add(key, value); }
        }
        #endregion

        ///---------------------------------------------------
        /// 
        /// Methods
        /// -------
        ///
        ///---------------------------------------------------
        /// <summary>
        /// Add() adds a value to the Section
        /// </summary>
        #region Helpers
        public void Add(string key, string val)
        {
            if (m_Items.ContainsKey(key))
            {
                m_Items[key] = val;
            }
            else
            {
                m_Items.Add(key, val);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Remove() removes an item from the section.
        /// </summary>
        public void Remove(string key)
        {
            if (m_Items.ContainsKey(key))
            {
                m_Items.Remove(key);
            }

        }
        #endregion
        /// <summary>
        /// Contains() checks to see if an item/key exists in the section.
        /// </summary>
        ///
        #region Helpers
        public bool Contains(string key)
        {
            return m_Items.ContainsKey(key);
        }
        #endregion

        #region IEnumerable Members
        /// <summary>
        /// GetEnumerator lets you iterate through m_Items
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }
        #endregion
    }
}
