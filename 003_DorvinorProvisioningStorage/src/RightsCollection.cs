using System;
using System.Collections;

namespace Dorvinor.Provisioning.Storage {
	/// <summary>
	/// Summary description for RightsCollection.
	/// </summary>
	public class RightsCollection {
		private ArrayList m_oList;

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="RightsCollection"/> class.
		/// </summary>
		public RightsCollection() {
			m_oList = new ArrayList();
		}


		#endregion Construction

		#region Public Methods

		/// <summary>
		/// Gets the number of items.
		/// </summary>
		/// <value>The number of items.</value>
		public int Count {
			get { return m_oList.Count; }
		}

		/// <summary>
		/// Gets the rights.
		/// </summary>
		/// <value>The rights.</value>
		public ArrayList Rights {
			get { return m_oList; }
		}

		public void Clear() {
			m_oList.Clear();
		}


		/// <summary>
		/// Only a section named by strGUID counts; a missing section or a missing AT_RightsGranted
		/// key adds nothing and is not an error.
		/// </summary>
		public void AddRightsToCollection(string strINIData, string strGUID) {
			INIReader iniRead = new INIReader(strINIData);
			string strRights = null;
			uint iRetVal = 0x0;

			if (!iniRead.SectionExists(strGUID)) {
				return; // no rights
			}
			INISection oSection = iniRead[strGUID];

			if (oSection != null) {
				strRights = oSection["AT_RightsGranted"];
				if (strRights != null) {
					try {
						// A value that is not a plain unsigned integer is swallowed here, leaving
						// iRetVal at zero so nothing is added.
						iRetVal = Convert.ToUInt32(strRights);
					}
					catch {
					}
					// Zero means no rights, so a granted value of "0" is dropped just like an
					// unparsable one.
					if (iRetVal != 0x0) {
						m_oList.Add(iRetVal);
					}
				}
			}
		}

		#endregion Methods

	}
}
