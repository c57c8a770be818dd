using System;
using System.Collections;
using System.Text;

namespace Dorvinor.Provisioning.Storage {
	/// <summary>
	/// Summary description for SSOData.
	/// </summary>
	public class SSOData : IEnumerable {
		#region Members

		private Guid m_oGuid;
		private Hashtable m_oHashTable;

		#endregion Members

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="SSOData"/> class.
		/// </summary>
		public SSOData() {
			m_oGuid = new Guid();
			m_oHashTable = new Hashtable();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SSOData"/> class.
		/// </summary>
		/// <param name="guid">The GUID.</param>
		public SSOData(Guid guid) : this() {
			m_oGuid = guid;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SSOData"/> class.
		/// </summary>
		/// <param name="guid">The GUID.</param>
		/// <param name="data">The data.</param>
		public SSOData(Guid guid, string data) : this() {
			m_oGuid = guid;
			// Parses "key=value" lines; only the first '=' splits, so "a=b=c" gives key "a" and
			// value "b=c". Lines without '=' are ignored.
			StringBuilder sbKey = new StringBuilder(10);
			StringBuilder sbVal = new StringBuilder(10);
			bool seenEqualChar = false;

			foreach (char c in data) {
				if (c == '\n') {
					// we're done with the row, add it to the hash
					if (seenEqualChar) {
						string strTmpKey = sbKey.ToString().Trim();
						string strTmpVal = sbVal.ToString().Trim();
						// On a duplicate key the first occurrence wins and later ones are dropped.
						if (!m_oHashTable.ContainsKey(strTmpKey)) {
							m_oHashTable.Add(strTmpKey, strTmpVal);
						}
					}
					// Both builders are cleared on every newline, so a line without '=' never
					// leaks text into the next entry.
					sbKey.Remove(0, sbKey.Length);
					sbVal.Remove(0, sbVal.Length);
					seenEqualChar = false;
				} else if (c == '=' && !seenEqualChar) {
					seenEqualChar = true;
				} else {
					if (!seenEqualChar) {
						sbKey.Append(c);
					} else {
						sbVal.Append(c);
					}
				}
			}
			// Text after the last newline would otherwise be lost.
			if (seenEqualChar) {	// If we were in the middle of building up an entry, we don't have a \n at the end
				string strTmpKey = sbKey.ToString().Trim();
				string strTmpVal = sbVal.ToString().Trim();
				if (!m_oHashTable.ContainsKey(strTmpKey)) {
					m_oHashTable.Add(strTmpKey, strTmpVal);
				}
			}
		}
		#endregion Construction

		#region Public Methods

		/// <summary>
		/// Gets or sets the GUID.
		/// </summary>
		/// <value>The GUID.</value>
		public Guid Guid {
			get { return m_oGuid; }
			set { m_oGuid = value; }
		}

		/// <summary>
		/// Gets the number of items.
		/// </summary>
		/// <value>The number of items.</value>
		public int Count {
			get { return m_oHashTable.Count; }
		}

		/// <summary>
		/// Gets or sets the string associated with the specified key.
		/// </summary>
		/// <value></value>
		public string this[string key] {
			// Returns the stored text as is; values added through Add are base64, so use GetString
			// or GetBytes to decode them.
			get {
				String data = null;
				Object o = m_oHashTable[key];
				if (o != null) {
					data = o.ToString();
				}
				return data;
			}
			set {
				m_oHashTable[key] = value;
			}
		}

		/// <summary>
		/// Adds the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="data">The data.</param>
		public void Add(string key, string data) {
			string strKey = key;
			if (m_oHashTable.Contains(strKey)) {
				m_oHashTable.Remove(strKey);
			}
			// A trailing NUL is appended before encoding; GetString trims it off again.
			byte[] b = System.Text.Encoding.Default.GetBytes(data + '\0');
			m_oHashTable.Add(strKey, Convert.ToBase64String(b));
		}

		/// <summary>
		/// Adds the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="date">The date.</param>
		public void Add(string key, DateTime date) {
			string strKey = key;
			if (m_oHashTable.Contains(strKey)) {
				m_oHashTable.Remove(strKey);
			}
			// Stored without a trailing NUL, e.g. "2000-01-02 03:04:05.006Z"; the 'Z' is literal,
			// so the DateTime is not converted to UTC here.
			string data = date.ToString("yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'");
			m_oHashTable.Add(strKey, Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(data)));
		}

		/// <summary>
		/// Adds the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="data">The data.</param>
		public void Add(string key, byte[] data) {
			string strKey = key;
			if (m_oHashTable.Contains(strKey)) {
				m_oHashTable.Remove(strKey);
			}
			string strTemp = Convert.ToBase64String(data);
			m_oHashTable.Add(strKey, strTemp);
		}

		/// <summary>
		/// Adds the specified SSO data.
		/// </summary>
		/// <param name="key">The SSO data.</param>
		/// <param name="data">The data.</param>
		/// <param name="chunk_size">Size of the chunk.</param>
		public void Add(string key, byte[] data, int chunk_size) {
			// Splits data into chunks stored as key0, key1, ...; e.g. 10 bytes with chunk_size 4
			// give key0 (4), key1 (4), key2 (2). The plain key and the chunks of an earlier value
			// are removed first. Empty data stores nothing, and chunk_size must be positive or the
			// loop never advances.
			string strKey = key;
			if (m_oHashTable.Contains(strKey)) {
				m_oHashTable.Remove(strKey);
			}
			for (int i = 0; m_oHashTable.Contains(strKey + i.ToString()); i++) {
				m_oHashTable.Remove(strKey + i.ToString());
			}
			int iKey = 0;
			for (int i = 0; i < data.Length; ) {
				int iRem = data.Length - i;
				int iReadSize = (iRem > chunk_size) ? chunk_size : iRem;
				string val = Convert.ToBase64String(data, i, iReadSize);
				m_oHashTable.Add(strKey + iKey.ToString(), val);
				++iKey;
				i += iReadSize;
			}
		}

		/// <summary>
		/// Determines whether the specified key contains key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>
		/// 	<c>true</c> if the specified key contains key; otherwise, <c>false</c>.
		/// </returns>
		public bool Contains(string key) {
			return m_oHashTable.ContainsKey(key);
		}

		/// <summary>
		/// Removes the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		public void Remove(string key) {
			m_oHashTable.Remove(key);
		}

		/// <summary>
		/// Gets the string value.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns></returns>
		public string GetString(string key) {
			if (m_oHashTable[key] == null) {
				return null;
			}
			string val = m_oHashTable[key].ToString();
			byte[] bTmp = Convert.FromBase64String(val);
			TextConverter tc = new TextConverter();
			string data = tc.UnicodeConvert(bTmp);
			// The first conversion is overwritten; only the trimmed second result is used.
			data = tc.UnicodeConvert(bTmp).TrimEnd(new char[] { '\0' });
			// If decoding leaves nothing after trimming NULs, ASCII is tried as a fallback.
			if (data.Length == 0) {
				data = System.Text.Encoding.ASCII.GetString(bTmp);
				return data.TrimEnd(new char[] { '\0' });
			} else {
				return data;
			}
		}

		/// <summary>
		/// Gets the bytes.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns></returns>
		public byte[] GetBytes(string key) {
			int trailing = 0;
			ArrayList arList = new ArrayList();
			while (true) {
				string strKey = key + trailing.ToString();
				if (!m_oHashTable.Contains(strKey)) {
					// Reads numbered chunks first; the plain key is used only when key0 is absent,
					// and it then looks for key1 next.
					if (trailing == 0 && m_oHashTable.Contains(key)) {
						strKey = key;
					} else {
						break;
					}
				}
				string data = m_oHashTable[strKey].ToString();
				try {
					byte[] temp = Convert.FromBase64String(data);
					arList.Add(temp);
				} catch {
					// One chunk that is not valid base64 makes the whole result null rather than
					// partial.
					return null; // if conversions failed, ignore them - acscli bug..
				}
				++trailing;
			}

			// this section is pure redundancy because we could just copy the
			// arraylist into a byte array itself.
			int i = 0x0;
			foreach (byte[] bar in arList) {
				i = i + bar.Length;
			}
			// The chunks are joined in key order; a missing key returns an empty array, not null.
			byte[] b = new byte[i];
			int offset = 0x0;
			foreach (byte[] temp in arList) {
				Array.Copy(temp, 0, b, offset, temp.Length);
				offset += temp.Length;
			}
			return b;
		}

		/// <summary>
		/// Transforms the hashtable data into an ini string.
		/// </summary>
		/// <returns>string of ini data</returns>
		public string ToINIString() {
			// Values are written as stored, i.e. base64, so the constructor that takes data can
			// read this output back in. Hashtable order is not defined.
			string strRetVal = "";
			foreach (DictionaryEntry de in m_oHashTable) {
				strRetVal = strRetVal + de.Key.ToString() + "=" + de.Value + "\n";
			}
			return strRetVal;
		}

		#endregion Methods

		#region IEnumerable implementation

		/// <summary>
		/// Gets an <see cref="T:System.Collections.IEnumerator"></see> that can iterate through the collection.
		/// </summary>
		/// <returns></returns>
		/// <filterpriority>2</filterpriority>
		public IEnumerator GetEnumerator() {
			return m_oHashTable.GetEnumerator();
		}

		#endregion IEnumerable implementation
	}
}
