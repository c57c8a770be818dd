using System;
using System.Collections;

namespace Dorvinor.Provisioning.Storage {
	/// <summary>
	/// Summary description for SSODataCollection.
	/// </summary>
	public class SSODataCollection : IEnumerable {
		/// <summary>
		/// Orders entries by the decoded string of one key; an entry that lacks the key yields
		/// null, which sorts first.
		/// </summary>
		class SortByKey : IComparer {
			string m_strKey;
			public SortByKey(string key) {
				m_strKey = key;
			}
			public int Compare(Object x, Object y) {
				SSOData xx = (SSOData) x;
				SSOData yy = (SSOData) y;
				string xs = xx.GetString(m_strKey);
				string ys = yy.GetString(m_strKey);
				int retval = String.Compare(xs, ys);
				return retval;
			}
		}
		#region Members

		private ArrayList m_oArray;

		#endregion Members

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="SSODataCollection"/> class.
		/// </summary>
		public SSODataCollection() {
			m_oArray = new ArrayList();
		}

		#endregion Construction

		#region Public Methods

		/// <summary>
		/// Gets the number of items.
		/// </summary>
		/// <value>The number of items.</value>
		public int Count {
			get { return m_oArray.Count; }
		}

		/// <summary>
		/// Adds the specified data.
		/// </summary>
		/// <param name="data">The data.</param>
		public void Add(SSOData data) {
			m_oArray.Add(data);
		}

		/// <summary>
		/// Removes the specified data.
		/// </summary>
		/// <param name="data">The data.</param>
		public void Remove(SSOData data) {
			m_oArray.Remove(data);
		}
		public void Clear() {
			m_oArray.Clear();
		}
		/// <summary>
		/// ArrayList.Sort is not stable, so entries with equal values may swap.
		/// </summary>
		public void Sort(string key) {
			m_oArray.Sort(new SortByKey(key));

		}

		#endregion Methods

		#region IEnumerable implementation

		/// <summary>
		/// Gets an <see cref="T:System.Collections.IEnumerator"></see> that can iterate through the collection.
		/// </summary>
		/// <returns></returns>
		/// <filterpriority>2</filterpriority>
		public IEnumerator GetEnumerator() {
			return m_oArray.GetEnumerator();
		}

		#endregion IEnumerable implementation
	}
}
