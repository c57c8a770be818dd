using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dorvinor.Provisioning.Storage {
	/// <summary>
	/// Summary description for TextConvert
	/// Converts between Unicode strings and multibyte code page bytes
	/// </summary>
	public class TextConverter {
		//Multibytes Flags
		private const int WC_COMPOSITECHECK = 0x00000200; // convert composite to precomposed
		private const int WC_DISCARDNS = 0x00000010; // discard non-spacing chars
		private const int WC_SEPCHARS = 0x00000020; // generate separate chars
		private const int WC_DEFAULTCHAR = 0x00000040; // replace w/ default char

		private uint iCodePage;

		[DllImport("kernel32.dll", EntryPoint = "MultiByteToWideChar", SetLastError = true)]
		static extern private int MultiByteToWideChar(
			uint CodePage, uint dwFlags,
			[MarshalAs(UnmanagedType.LPArray)] byte[] lpMultiByteStr,
			int cbMultiByte,
			[Out, MarshalAs(UnmanagedType.LPArray)] byte[] lpWideCharStr,
			int cchWideChar
			);
		[DllImport("kernel32.dll", EntryPoint = "WideCharToMultiByte", SetLastError = true)]
		static extern private int WideCharToMultiByte(
			uint CodePage, uint dwFlags,
			[MarshalAs(UnmanagedType.LPArray)] byte[] lpWideCharStr,
			int cchWideChar,
			[Out, MarshalAs(UnmanagedType.LPArray)]	byte[] lpMultiByteStr,
			int cbMultibyte,
			IntPtr lpDefaultChar,
			IntPtr lpUsedDefaultChar
			);

		public TextConverter() {
			this.Init();
		}
		public TextConverter(uint iCP) {
			this.iCodePage = iCP;
		}

		private void Init() {
			if (this.iCodePage == 0) {
				// Zero means no code page set; the system ANSI code page is then used.
				this.iCodePage = (uint) Encoding.Default.WindowsCodePage;
			}
		}
		public void SetCodePage(uint iCP) {
			this.iCodePage = iCP;
		}
		public void ResetCodePage() {
			this.iCodePage = (uint) Encoding.Default.WindowsCodePage;
		}

		/// <summary>
		/// Gets the code page property.
		/// </summary>
		/// <returns></returns>
		public uint GetCodePage() {
			return this.iCodePage;
		}

		/// <summary>
		/// Convert a text string into a multibye byte array
		/// </summary>
		/// <param name="strIn"></param>
		/// <returns></returns>
		public byte[] MultibyteConvert(string strIn) {
			byte[] btUTFIn = null;
			// Sized at 4 bytes per UTF-16 unit as room for the multibyte output.
			byte[] btMB = new byte[strIn.Length * 4];
			byte[] btOut = null;
			int iOutBytes = 0;
			
			//convert string to UTF16 bytes
			btUTFIn = Encoding.Unicode.GetBytes(strIn);
			//convert to multibytes
			iOutBytes = WideCharToMultiByte(this.iCodePage, WC_COMPOSITECHECK,
				btUTFIn, strIn.Length, btMB, btMB.Length,
				IntPtr.Zero, IntPtr.Zero);
			// UTF-8 and some other code pages take no conversion flags and fail with them.
			if (iOutBytes == 0)
				iOutBytes = WideCharToMultiByte(this.iCodePage, 0, btUTFIn, strIn.Length, btMB, btMB.Length,
					IntPtr.Zero, IntPtr.Zero);
			
			// Only the bytes actually written are returned; a failed conversion returns 0 and
			// gives an empty array.
			btOut = new byte[iOutBytes];
			//copy btMB to btOut
			for (int x=0; x < iOutBytes; x++) {
				btOut[x] = btMB[x];
			}

			return btOut;
		}

		/// <summary>
		/// Convert a byte array into a string
		/// </summary>
		/// <param name="bIn"></param>
		/// <returns></returns>
		public string UnicodeConvert(byte[] bIn) {
			string strOut = null;
			// One byte gives at most one UTF-16 unit, so bIn.Length units are room enough.
			byte[] btUTF = new byte[bIn.Length * 2];

			//convert to unicode from the converter's code page
			int iChars = MultiByteToWideChar(this.iCodePage, 0, bIn, bIn.Length, btUTF, bIn.Length);
			strOut = Encoding.Unicode.GetString(btUTF, 0, iChars * 2);
			return strOut;
		}
	}
}
