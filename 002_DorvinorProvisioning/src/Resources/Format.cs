/*
 * Shared constants for formatting dates and times, along with fixed status, instruction-type and
 * encryption-setting strings. It also provides a property that works out the path of the Resources
 * folder from where the executing assembly sits.
 */
using System;
using System.Reflection;

namespace Dorvinor.Provisioning.Resources
{
	/**
	 * .group Values
	 * Frequently used values and strings are defined in this implied class.
	 */
	public abstract class FORMAT
	{		
		/// <summary>
		/// The quoted '-', ':' and 'Z' are written out literally, so the Z is plain text and the
		/// value passed in is not converted to UTC.
		/// </summary>
		public const string DATE_TIME = "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'";
		public const string DATE_TIME_NO_MS  = "yyyy'-'MM'-'dd HH':'mm':'ss'Z'";
		public const string DATE_TIME_FOR_SQL = "MM/dd/yyyy HH:mm:ss:fff";
		/// <summary>
		/// This string uses Oracle format-model tokens (HH24, MI, SS) rather than .NET ones, so it
		/// only reads correctly inside SQL text, while the client string below uses .NET tokens.
		/// </summary>
		public const string DATE_TIME_FOR_ORACLE_S = "yyyy/MM/DD:HH24:MI:SS"; //Server time
		public const string DATE_TIME_FOR_ORACLE_C = "yyyy/MM/dd:HH:mm:ss"; //Client time
		/// <summary>
		/// "u" is the .NET universal sortable pattern, which produces the same shape as
		/// DATE_TIME_NO_MS but with a T-less space and a trailing Z.
		/// </summary>
		public const string DATE_TIME_FROM_AGENT = "u";
		public const string DATE_TIME_TO_AGENT   = "u";
	}

	/**
	 * .group Values
	 * Frequently used values and strings are defined in this implied class.
	 */
	public abstract class VALUE
	{ 
		public static readonly System.DateTime NO_DATE = System.DateTime.MinValue;
		public static readonly string STATUS_PENDING = "Pending";
		public static readonly string INSTR_TYPE_ADD = "ADD";
		public static readonly string INSTR_TYPE_DEL = "DELETE";
		public static readonly string INSTR_TYPE_MOD = "MODIFY";
		public static readonly string CONFIG_ENCRYPTION = "EncryptionAlgorithm";
		public static readonly string CONFIG_3DES = "3DES";
        public static readonly string CONFIG_AES_256 = "AES_256";

		public static readonly int MAJOR_OS_VER = 5;	// MAJOR_OS_VER.MINOR_OS_VER = 5.1
		public static readonly int MINOR_OS_VER = 1;

		public static string RESOURCES_PATH
		{
			get 
			{
				string strPath = Assembly.GetExecutingAssembly().CodeBase;
				// CodeBase is a file URI. Skipping 3 characters past "///" keeps a drive path such
				// as C:/App/bin/Tool.dll, and skipping 2 keeps the leading slash where '/' is the
				// separator. The two cuts that follow drop the file name and then its folder,
				// giving C:/App and finally C:/App/Resources/.
				strPath = strPath.Substring(strPath.IndexOf("///") + (System.IO.Path.DirectorySeparatorChar == '/' ? 2 : 3));
				strPath = strPath.Substring(0, strPath.LastIndexOf('/'));
				strPath = strPath.Substring(0, strPath.LastIndexOf('/'));
				strPath += "/Resources/";
				return strPath;
			}
		}

        public const string TOKEN_SETTING = "$SETTING";
    }
}
