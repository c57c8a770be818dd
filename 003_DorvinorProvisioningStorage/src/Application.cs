/*
 * Describes sign-on applications by name, by which credential fields they carry, by whether they
 * are SecurID-typed and by a pass-key type, and gathers them from INI text into a collection
 * sorted by name with no duplicate names. ApplicationCollection parses the text with INIReader,
 * walks the numbered Section entries of each list section to reach per-application sections, and
 * maps their keys onto an Application through three near-identical builders. The
 * configuration-object path instead reads a single application named by an ApplicationName entry.
 * Add drops any application whose name is already present, so the first occurrence wins.
 */
using System;
using System.Collections;

namespace Dorvinor.Provisioning.Storage
{
	public class Application : ICloneable	
	{
		private string m_strName;		
		/// <summary>
		/// Capability flags start false and the pass-key type starts at 0 until INI parsing sets
		/// them.
		/// </summary>
		private bool m_bHasUserId = false, m_bHasPassword = false, m_bHasThirdField = false, m_bHasFourthField = false, m_bSecurID = false;
		private int m_pwdType;

		public Application() : this(string.Empty)
		{

		}

		public Application(string name)
		{
			m_strName = name;
		}
		
		#region Properties
		public string Name
		{
			get {return m_strName;}
			set {m_strName = value;}
		}

		public bool HasUserId
		{
			get {return m_bHasUserId;}
			set {m_bHasUserId = value;}
		}

		public bool HasPassword
		{
			get {return m_bHasPassword;}
			set {m_bHasPassword = value;}
		}

		public bool HasThirdField
		{
			get {return m_bHasThirdField;}
			set {m_bHasThirdField = value;}
		}

		public bool HasFourthField
		{
			get {return m_bHasFourthField;}
			set {m_bHasFourthField = value;}
		}

		public bool IsSecurID
		{
			get {return m_bSecurID;}
			set {m_bSecurID = value;}
		}

		public int PassKeyType
		{
			get { return m_pwdType; }
			set { m_pwdType = value; }
		}
		#endregion


		/// <summary>
		/// Copies every field into a new Application; the name string reference is shared.
		/// </summary>
		public object Clone()
		{
			Application oClone = new Application(m_strName);
			
			oClone.HasUserId = m_bHasUserId;
			oClone.m_bHasPassword = m_bHasPassword;
			oClone.HasThirdField = m_bHasThirdField;
			oClone.m_bHasFourthField = m_bHasFourthField;
			oClone.m_bSecurID = m_bSecurID;
			oClone.m_pwdType = m_pwdType;

			return oClone;
		}
	}

	public class ApplicationCollection : IEnumerable, IComparer
	{
		private ArrayList m_oList;

		public ApplicationCollection()
		{
			m_oList = new ArrayList();
		}

		/// <summary>
		/// Lists are read in Windows, Web, Mainframe order; because Add keeps the first name, a
		/// Windows entry shadows a Web or Mainframe entry with the same name.
		/// </summary>
		public ApplicationCollection(string strINIData) : this()
		{
			INIReader oReader = new INIReader(strINIData);

			AddApplications(oReader, INISections.Windows);
			AddApplications(oReader, INISections.Web);
			AddApplications(oReader, INISections.Mainframe);
		}
        public ApplicationCollection(string strINIData, string strINISection)
            : this()
        {
            INIReader oReader = new INIReader(strINIData);
            // The configuration-object section names a single application; any other section name
            // goes to AddApplications, which builds entries only for the Windows, Web and
            // Mainframe list names.
            if (strINISection == INISections.CO_ApplicationConfiguration)
            {
                AddApplicationCO(oReader, strINISection);
                return;
            }
            AddApplications(oReader, strINISection);
        }
		public int Count
		{
			get
			{
				return m_oList.Count;
			}
		}

		public Application this[int index]
		{
			get
			{
				return (Application)m_oList[index];
			}
		}

		/// <summary>
		/// Names are compared with ordinal, case-sensitive ==, so "Mail" and "mail" both stay; the
		/// linear scan makes each Add proportional to the current count, and items added here are
		/// not re-sorted.
		/// </summary>
		public void Add(Application app)
		{
			if (app == null)
				return;
			
			for (int i=0; i<Count; i++)
			{
				if (this[i].Name == app.Name)
					return;
			}
			m_oList.Add(app);
		}

		public void Add(ApplicationCollection apps)
		{			
			if (apps == null)
				return;

			foreach (Application oApp in apps)
			{
				Add(oApp);
			}
		}

		public void Clear()
		{
			m_oList.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			return m_oList.GetEnumerator();
		}

		//helper functions
		private void AddApplications(INIReader oReader, string strApplicationListSection)
		{
			if (!oReader.SectionExists(strApplicationListSection))
				return;

			INISection oAppListSect = oReader[strApplicationListSection];
			// Numbering starts at 1 and stops at the first missing key. Example: Section1=Notes,
			// Section2=Calc, Section4=Web reads Notes and Calc, then stops at Section3, so
			// Section4 is never reached.
			int nIndex=1;

			while (true)
			{				
				string strSectionKey = "Section" + nIndex.ToString();
				if (!oAppListSect.Contains(strSectionKey))
					break;
				
				INISection oAppSect = oReader[oAppListSect[strSectionKey]];
				
				// A null section is skipped, and the scan continues with the next number.
				if (oAppSect != null)
				{
                    if (strApplicationListSection == INISections.Windows)
                    {
                        AddWindowsApp(oReader, oAppSect);
                    }
                    else if (strApplicationListSection == INISections.Web)
                    {
                        AddWebApp(oReader, oAppSect);
                    }
                    else if (strApplicationListSection == INISections.Mainframe)
                    {
                        AddHostApp(oReader, oAppSect);
                    }						
				}
				nIndex++;
			}

			// Sorts with this collection's Compare after each list section, so the whole list ends
			// sorted once the constructor has read all three.
			m_oList.Sort(this);			
		}
        private void AddApplicationCO(INIReader oReader, string strApplicationListSection)
        {
            if (!oReader.SectionExists(strApplicationListSection))
                return;

            INISection oAppListSect = oReader[strApplicationListSection];
            string strApplicationName = oAppListSect["ApplicationName"];
            if (strApplicationName == null)
                return;

            INISection oAppSect = oReader[strApplicationName];
            if (oAppSect != null)
            {
                Application oApp = new Application();

                //Win32
                if (oAppSect.Contains("IDCtrl") || oAppSect.Contains("PassKeyCtrl"))
                {
                    oApp.HasUserId = HasWinControl(oAppSect, "IDCtrl");
                    oApp.HasPassword = HasWinControl(oAppSect, "PassKeyCtrl");
                    oApp.HasThirdField = HasWinControl(oAppSect, "OtherCtrl1");
                    oApp.HasFourthField = HasWinControl(oAppSect, "OtherCtrl2");
                }
                else //Web or HLLAPI
                {
                    oApp.HasUserId = oAppSect.Contains("IDField");
                    oApp.HasPassword = oAppSect.Contains("PassField");
                    oApp.HasThirdField = oAppSect.Contains("OtherField1");
                    oApp.HasFourthField = oAppSect.Contains("OtherField2");
                }
                // True only when AppSubType parses to exactly 2; a missing or non-numeric value
                // gives 0.
                oApp.IsSecurID = GetInteger(oAppSect, "AppSubType") == 2;
                oApp.PassKeyType = GetPassKeyType(oReader, oAppSect, "PassKeyType");
                oApp.Name = oAppSect.Name;
                Add(oApp);
            }
            m_oList.Sort(this);
        }
		private void AddWindowsApp(INIReader oReader, INISection s)
		{
			Application oApp = new Application();
			oApp.Name = s.Name;
			oApp.HasUserId  = HasWinControl(s, "IDCtrl");
			oApp.HasPassword = HasWinControl(s, "PassKeyCtrl");
			oApp.HasThirdField = HasWinControl(s, "OtherCtrl1");
			oApp.HasFourthField = HasWinControl(s, "OtherCtrl2");
			oApp.IsSecurID = GetInteger(s, "AppSubType") == 2;
			oApp.PassKeyType = GetPassKeyType(oReader, s, "PassKeyType");
            Add(oApp);
		}

		private void AddWebApp(INIReader oReader, INISection s)
		{
			Application oApp = new Application();
			oApp.Name = s.Name;
			oApp.HasUserId  = s.Contains("IDField");
			oApp.HasPassword = s.Contains("PassField");
			oApp.HasThirdField = s.Contains("OtherField1");
			oApp.HasFourthField = s.Contains("OtherField2");
			oApp.IsSecurID = GetInteger(s, "AppSubType") == 2;
			oApp.PassKeyType = GetPassKeyType(oReader, s, "PassKeyType");
            Add(oApp);
		}

		private void AddHostApp(INIReader oReader, INISection s)
		{
			Application oApp = new Application();
			oApp.Name = s.Name;
			oApp.HasUserId  = s.Contains("IDField");
			oApp.HasPassword = s.Contains("PassField");
			oApp.HasThirdField = s.Contains("OtherField1");
			oApp.HasFourthField = s.Contains("OtherField2");
			oApp.IsSecurID = GetInteger(s, "AppSubType") == 2;
			oApp.PassKeyType = GetPassKeyType(oReader, s, "PassKeyType");
            Add(oApp);
		}

		/// <summary>
		/// True when the key exists and is not -1; a value that does not parse as an integer still
		/// counts as present. Examples: IDCtrl=1001 gives true, IDCtrl=-1 false, IDCtrl=abc true,
		/// no IDCtrl false.
		/// </summary>
		private bool HasWinControl(INISection s, string key)
		{
			if (s.Contains(key))
			{
				try
				{
					int v = int.Parse(s[key]);
					if (v == -1)
						return false;
				}
				catch
				{}
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Missing keys and values that int.Parse rejects, such as "abc" or an overflowing
		/// "99999999999", all yield 0.
		/// </summary>
		private int GetInteger(INISection s, string key)
		{
			if (s.Contains(key))
			{
				try
				{
					return int.Parse(s[key]);
				}
				catch {}
			}

			return 0;
		}

		/// <summary>
		/// When the section has no PassKeyType, the value is looked up in the section that its
		/// Section1 entry names. It is 0 if neither section has one or that section is missing.
		/// </summary>
		private int GetPassKeyType(INIReader oReader, INISection s, string key)
		{
			if (!s.Contains(key))
			{
				// The format produces "Section1", so only the first Section entry is followed, and
				// only one level deep.
				string rootKey = String.Format("{0}1", "Section");
				if (s.Contains(rootKey))
				{
					s = oReader[s[rootKey]];
				}
				else
				{
					return 0;
				}
			}

			if (s != null && s.Contains(key))
			{
				try
				{
					return GetInteger(s, "PassKeyType");
				}
				catch {}
			}

			return 0;
		}

		/// <summary>
		/// Orders by String.Compare on names, which is culture-sensitive and places a null name
		/// before any other; an item that is not an Application throws InvalidCastException.
		/// </summary>
		public int Compare(object x, object y)
		{
			Application oApp1	= (Application)x;
			Application oApp2	= (Application)y;
			
			return String.Compare(oApp1.Name, oApp2.Name);
		}
	}
}
