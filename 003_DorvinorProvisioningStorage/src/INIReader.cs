using System;
using System.IO;
using System.Collections;

namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// INIReader is a class to read all the information from an INI file
    ///		into a container of Sections, each of which contains Keys and Values.
    ///		
    /// Each Key-Value pair is contained in an INISection object accessible
    ///		from the collection for easy iteration.
    /// </summary>

    public class INISections
    {
        public INISections()
        {
        }

        /// <summary>
        /// Section names for special application groups, stored with their leading asterisk.
        /// </summary>
        public static readonly string Web = "*Other Webs";
        public static readonly string Windows = "*Other Apps";
        public static readonly string Mainframe = "*Mainframe";
        public static readonly string CO_ApplicationConfiguration = "ApplicationConfiguration";
        public static readonly string CO_WindowsApplication = "Windows Application";
        public static readonly string CO_WebApplication = "Web Application";
        public static readonly string CO_JavaLogin = "Java Login";
    }

    public class INIReader : IEnumerable
    {
        private ArrayList m_Sections;

        //--------------------------------------------------
        //
        // Constructors, Destructors
        // -------------------------
        //
        //--------------------------------------------------
        // Name - INIReader Default Constructor
        //--------------------------------------------------
        // Creates a new instance of INIReader.
        //
        public INIReader()
        {
            m_Sections = new ArrayList();
        }
        //--------------------------------------------------
        //
        // Name - INIReader Constructor
        //--------------------------------------------------
        ///	strData is the INI String of data
        ///	
        /// Creates a new INIReader with the data from the input
        ///	string into the container.
        ///
        public INIReader(string strData) : this()
        {
            ProcessINIFile(strData);
        }

        //---------------------------------------------------
        //
        // Properties
        // ----------
        //
        //---------------------------------------------------
        /// <summary>
        /// The INISection accessor function, returns "null" if 
        /// there is no match for the given section name/
        /// </summary>

        #region Overridables

        public INISection this[string Section]
        {
            // Returns the first section whose name matches ignoring case, or null.
            get
            {
                foreach (INISection s in m_Sections)
                {
                    if (s.Name.ToLower() == Section.ToLower())
                        return s;
                }

                return null;
            }
        }
        #endregion

        #region Overridables

        public INISection this[int nIndex]
        {
            get
            {
                // Out-of-range indexes give null rather than an exception.
                if (nIndex >= 0 && nIndex < m_Sections.Count)
                {
                    return (INISection)m_Sections[nIndex];
                }

                return null;
            }
        }
        #endregion

        #region Overridables

        public bool SectionExists(string strSection)
        {
            return (this[strSection] != null);
        }
        #endregion

        #region IEnumerable Members
        //--------------------------------------------------
        // GetEnumerator method
        //--------------------------------------------------
        // Returns an IEnumerator for iterating through the INISections in the INIReader.
        //
        public IEnumerator GetEnumerator()
        {
            return m_Sections.GetEnumerator();
        }

        #endregion

        //---------------------------------------------------
        //
        // Methods
        // -------
        //
        //---------------------------------------------------
        /// <summary>
        /// The core function that parses an entire INI Stream into 
        /// a collection INISections
        /// </summary>

        #region Helpers

        private void ProcessINIFile(string strData)
        {
            string line;
            INISection CurrentSection = null;

            StringReader sr = new StringReader(strData);

            while ((line = sr.ReadLine()) != null)
            {
                // Blank lines and lines starting with ';' are skipped; a line with leading spaces
                // before ';' is not treated as a comment.
                if (line.Trim().Length > 0 && line[0] != ';')
                {
                    /// check for a section first
                    if (IsSection(line))
                    {
                        /// have we been building a section?  if so, it's time to append it to the collection
                        if (CurrentSection != null && this[CurrentSection.Name] == null)
                            m_Sections.Add(CurrentSection);

                        /// get a new section name - this will also catch a section that we already read in progress before.
                        string strName = GetSectionName(line);
                        if (this[strName] != null)
                            CurrentSection = this[strName];
                        else
                            CurrentSection = new INISection(strName);
                        continue;
                    }

                    // A key needs at least one character before '='; lines before any section
                    // header are dropped.
                    if (line.IndexOf('=') > 0)
                    {
                        if (CurrentSection != null)
                        {
                            // Only the first '=' splits, so values may contain '='; keys and
                            // values are not trimmed.
                            string[] s = line.Split(new Char[] { '=' }, 2);
                            string strKey = s[0];
                            string strVal = s[1];

                            // The first value for a key wins within a file.
                            if (!CurrentSection.Contains(strKey))
                                CurrentSection.Add(strKey, strVal);
                        }
                    }
                }
            }

            /// the file is done - add the last in-process section
            if (CurrentSection != null && this[CurrentSection.Name] == null)
                m_Sections.Add(CurrentSection);

            sr.Close();
        }
        #endregion

        #region Helpers

        private bool IsSection(string line)
        {
            // "[]" is not a section; the shortest is "[x]".
            if (line.Length < 3)
                return false;

            if (line[0] == '[' && line[line.Length - 1] == ']')
                return true;

            return false;
        }
        #endregion

        #region Helpers

        private string GetSectionName(string line)
        {
            if (!IsSection(line))
                return "";

            return line.Substring(1, line.Length - 2).Trim();
        }

        #endregion
    }
}
