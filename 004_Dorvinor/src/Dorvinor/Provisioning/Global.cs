/*
 * Shared pieces for an ASP.NET admin UI: a result struct for web calls, an abstract user control
 * that pages find and use for navigation and helpers, a user model with name checks and a list,
 * and static utilities for trimming exception messages, cookie storage and passcode labels. A page
 * locates its frame with GetFrame among its top-level controls, then uses the static helpers to
 * read posted fields and show validation errors in a label. All cookie helpers share one lazily
 * built cookie name held in a static field, so every read and write in the running application
 * uses the same cookie. Passcode labels come from localized resources through LM.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Resources;
using System.Text;
using Microsoft.Win32;
using System.Security;
using System.Security.Principal;
using System.IO.Compression;
using System.DirectoryServices;

namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Overload choice decides the meaning: new WebResult("text") binds to the string constructor
	/// and yields a failure with that message, not a success carrying the string as Object. A
	/// default(WebResult) has Success false and a null ErrorMessage.
	/// </summary>
	public struct WebResult
	{
		public bool Success;
		public string ErrorMessage;
		public object Object;

		public WebResult(bool success)
		{
			Success = success;
			ErrorMessage = string.Empty;
			Object = null;
		}

		public WebResult(object obj)
		{
			Success = true;
			ErrorMessage = string.Empty;
			Object = obj;
		}

		public WebResult(string errorMessage)
		{
			Success = false;
			ErrorMessage = errorMessage;
			Object = null;
		}
	}

    /// <summary>
    /// Base for the page frame control; derived frames supply the selected navigation, the content
    /// placeholder, the help link and the header text and image.
    /// </summary>
    public abstract class AdminFrame : System.Web.UI.UserControl
    {
        public const string EVENTTARGET = "__EVENTTARGET";

        public enum BannerImage { Logon, Autoplay };
        public enum BannerRegion { Pane, Main };
        public enum TopNav { None = -1, Status, Settings, Users, ReportsAndLogs, Logon };
        /// <summary>
        /// None is -1, so the first real entry, Status_Overview, is 0; each name is prefixed by the
        /// TopNav item it belongs under.
        /// </summary>
        public enum SubNav { None = -1, Status_Overview,
                             Settings_WebServiceAccount,
                             Settings_Storage,
                             Settings_EventLog,
                             Users_ManageUsers,
                             Users_AddNewUser,
							 Users_AddLogon,
                             Users_ModifyLogon,
							 Users_EditUser,
							 Users_AdvancedDelete,
                             ReportsAndLogs_GenerateReport,
                             ReportsAndLogs_EventLog,
                             Logon_Logon //secret nav for the login form -- used to personalized login form
        }

        public abstract TopNav SelectedTopNav { get; set; }
        public abstract SubNav SelectedSubNav { get; set; }
        public abstract System.Web.UI.WebControls.PlaceHolder PlaceHolder { get; }
        public abstract string HelpURL { get; set; }
        public abstract string HeaderText { get; }
        public abstract string HeaderImage(BannerRegion brgn);
        public abstract string HelpPage { get; }

        /// <summary>
        /// Backslashes are doubled first so that the backslash added before a quote in the third
        /// step is not doubled again; for example a"b becomes a\"b and O'Neil becomes
        /// O&amp;apos;Neil.
        /// </summary>
        public static string EncodeName(string name)
        {
            //Replace any escaped characters here...
            string strEncoded = name;

            strEncoded = strEncoded.Replace(@"\", @"\\");
            strEncoded = strEncoded.Replace("\'", "&apos;");
            strEncoded = strEncoded.Replace("\"", "\\\"");

            return strEncoded;
        }

        /// <summary>
        /// Undoes the three replacements in the same order as EncodeName; for example a\"b becomes
        /// a"b and O&amp;apos;Neil becomes O'Neil.
        /// </summary>
        public static string DecodeName(string encoded_name)
        {
            //Replace any escaped characters here...
            string strDecoded = encoded_name;

            strDecoded = strDecoded.Replace(@"\\", @"\");
            strDecoded = strDecoded.Replace("&apos;", "\'");
            strDecoded = strDecoded.Replace("\\\"", "\"");

            return strDecoded;
        }

        public static string EscapeHtmlString(string data)
        {
            string strEscaped = data;

            // Ampersand goes first so the entities produced by the later steps are not escaped a
            // second time; for example a&<b becomes a&amp;&lt;b. Only these four characters are
            // replaced.
            strEscaped = strEscaped.Replace("&", "&amp;");
            strEscaped = strEscaped.Replace("<", "&lt;");
            strEscaped = strEscaped.Replace("\'", "&apos;");
            strEscaped = strEscaped.Replace("\"", "&quot;");

            return strEscaped;
        }

        /// <summary>
        /// Matches on a substring of the posted key, so with '$' and "txtName" a key like
        /// "ctl00$Main$txtName" matches; the first matching key in form order wins, and null comes
        /// back when none matches.
        /// </summary>
        public static string GetFormValue(string strControl, System.Web.HttpRequest request, char chSeparator)
        {
            foreach (string strItem in request.Form)
            {
                if (strItem.IndexOf(chSeparator + strControl) >= 0)
                {
                    return request.Form[strItem];
                }
            }
            return null;
        }

        /// <summary>
        /// Only the page's direct children are searched, so a frame nested inside another control
        /// is not found and null is returned.
        /// </summary>
        public static AdminFrame GetFrame(System.Web.UI.Page oPage)
        {
            foreach (System.Web.UI.Control oControl in oPage.Controls)
            {
                if (oControl is AdminFrame)
                {
                    return oControl as AdminFrame;
                }
            }
            return null;
        }

        public static void ShowError(string strError, System.Web.UI.WebControls.Label oLabel)
        {
            oLabel.Text = strError;
            oLabel.ForeColor = System.Drawing.Color.Red;
        }

        public static bool IsNumeric(string strNumber)
        {
            try
            {
                // Any input outside 0..4294967295, empty input, or null makes Parse throw, so each
                // of these gives false.
                uint.Parse(strNumber);          //Use unsigned int version of Parse to catch signed N(+-N).
                return true;
            }
            catch
            {
                //Return false if Parse fails
                return false;
            }
        }

        /// <summary>
        /// Validate runs every validator first; on failure the label gets the message of the first
        /// failed validator in the page's Validators order, and true comes back when the page is
        /// valid.
        /// </summary>
        public static bool ValidatePage(System.Web.UI.Page oPage, System.Web.UI.WebControls.Label oLabel)
        {
            oPage.Validate();

            if (!oPage.IsValid)
            {
                foreach (System.Web.UI.WebControls.BaseValidator oValidator in oPage.Validators)
                {
                    //Find the first validator that failed
                    if (!oValidator.IsValid)
                    {
                        oLabel.Text = oValidator.ErrorMessage;
                        return false;
                    }
                }
            }
            return true;
        }
    }

	/// <summary>
	/// Holds a name with its own logon and instruction collections, created empty in the
	/// constructor.
	/// </summary>
	public class User
	{
		public const string InvalidChars = "/\"[]:|<>+=;,?*@";
		private string m_strName;
		private LogonCollection m_oLogons;
		private InstructionCollection m_oInstructions;

		public User(string name)
		{
			m_strName = name;
			m_oLogons = new LogonCollection();
			m_oInstructions = new InstructionCollection();
		}

		public string Name { get { return m_strName; } }
		public LogonCollection Logons { get { return m_oLogons; } }
		public InstructionCollection Instructions { get { return m_oInstructions; } }

		/// <summary>
		/// Rejects null or blank names, names made only of dots and spaces such as ". .", and any
		/// name with a character from InvalidChars; for example "john.doe" passes and "a@b" fails.
		/// </summary>
		public static bool IsValidName(string name)
		{
			//Reject empty names
			if (name == null || name.Trim() == "")
			{
				return false;
			}

			//Reject "....."
			bool f = true;
			foreach (char c in name)
			{
				if (c != '.' && c != ' ')
				{
					f = false;
					break;
				}
			}
			if (f)
				return false;


			//Reject "/\"[]:|<>+=;,?*@"
			foreach (char c in InvalidChars)
			{
				if (name.IndexOf(c) >= 0)
				{
					return false;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Summary description for UserCollection.
	/// </summary>
	public class UserCollection : System.Collections.IEnumerable
	{
		/// <summary>
		/// Public range fields, both set to zero by the constructor.
		/// </summary>
		public int iStartIndex;
		public int iFinishIndex;

		private System.Collections.ArrayList m_oUsers;



		public UserCollection()
		{
			m_oUsers = new System.Collections.ArrayList();
			iStartIndex=0;
			iFinishIndex=0;
		}

		public int Count { get { return m_oUsers.Count; } }

		/// <summary>
		/// Casts on read, so the list holds only what Add accepted, which is always a User.
		/// </summary>
		public User this[int index] { get { return (User)m_oUsers[index]; } }

		/// <summary>
		/// Add a User to the collection
		/// </summary>
		/// <param name="user">User to be added.</param>
		public void Add(User user)
		{
			m_oUsers.Add(user);
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_oUsers.GetEnumerator();
		}
	}

	/// <summary>
	/// Only static members do real work; Instance lazily creates one shared object on first access.
	/// </summary>
	public sealed class Utils
	{
		private static Utils m_single;
        private const string DEFAULT_COOKIE_BASE = "MyCookie";
        private static string m_strCookieName;

		private Utils()
		{
		}

		/// <summary>
		/// Tries the platform newline first, then a bare '\n'; on Windows "a\nb" has no "\r\n", so
		/// the fallback gives 1.
		/// </summary>
		private static int IndexOfNewLine(string strMessage)
		{
			int iIndex;
			iIndex = strMessage.IndexOf(System.Environment.NewLine);
			if (iIndex < 0)
				iIndex = strMessage.IndexOf('\n');
			return iIndex;
		}

		/// <summary>
		/// Finds the first line of an embedded stack trace, trying a three-space indent and then a
		/// two-space one.
		/// </summary>
		private static int IndexOfAt(string strMessage)
		{
			int iIndex;
			iIndex = strMessage.IndexOf("\n   at ");
			// Mono indents its stack trace lines by two spaces.
			if (iIndex < 0)
				iIndex = strMessage.IndexOf("\n  at ");
			return iIndex;
		}

		public static Utils Instance
		{
			get{
				if (m_single == null)
					m_single = new Utils();
				return m_single;
			}
		}

		/// <summary>
		/// Cuts the message at its embedded stack trace; "Failed\n   at X.Y()" becomes "Failed",
		/// and a message without one is returned whole.
		/// </summary>
		public static string GetMessage(System.Exception ex)
		{
			int iIndex;
			iIndex = IndexOfAt(ex.Message);
			if (iIndex <= -1)
				return ex.Message;
			return ex.Message.Substring(0,iIndex);
		}

		/// <summary>
		/// "Line1\nLine2" gives "Line1"; text without a newline is returned unchanged.
		/// </summary>
		public static string GetFirstLine(string strMessage)
		{
			int iIndex;
			iIndex = IndexOfNewLine(strMessage);
			if (iIndex <= -1)
				return strMessage;
			return strMessage.Substring(0, iIndex);
		}

        /// <summary>
        /// Sets the current Cookie name.
        /// </summary>
        private static void SetCookieName()
        {
            // Built once from the base name plus the current UTC file time, so the name changes
            // whenever the application restarts and cookies written under an earlier name are no
            // longer read.
            if (m_strCookieName == null)
            {
                // Use unique cookie name to identifying temporary user settings  
                m_strCookieName = string.Format("{0}{1}", DEFAULT_COOKIE_BASE, DateTime.Now.ToFileTimeUtc());
            }
        }

        /// <summary>
        /// Get the value of a bool cookie value.
        /// <param name="Request">Reference to the Http Request object.</param>
        /// <param name="strKey">Name of the bool to fetch a value for.</param>
        /// <param name="fDefault">Value to default to if there is no cookie or key.</param>
        /// </summary>
        public static bool GetCookieBool(HttpRequest Request, string strKey, bool fDefault)
        {
            // Every getter and setter calls this first so the shared name is set before the cookie
            // is looked up.
            SetCookieName();
            HttpCookie cookMap = Request.Cookies[m_strCookieName];
            if (cookMap != null)
            {
                string strValue = cookMap[strKey];
                // A missing cookie, a missing or empty key, or text Convert.ToBoolean rejects such
                // as "yes" all end in fDefault; "True" and "false" parse regardless of case.
                if ((strValue != null) && (strValue.Length > 0))
                {
                    try
                    {
                        return Convert.ToBoolean(strValue);
                    }
                    catch 
                    {
                        // ignore
                    }
                }
            } 
            return fDefault;
        }

        /// <summary>
        /// Set a bool cookie value.
        /// </summary>
        public static void SetCookieBool(HttpResponse Response, string strKey, bool fValue)
        {
            SetCookieName();
            // Writes one key into the shared multi-value cookie; bool.ToString gives "True" or
            // "False", which GetCookieBool reads back.
            Response.Cookies[m_strCookieName][strKey] = fValue.ToString();
        }

        /// <summary>
        /// Get the value of a long Cookie value.
        /// <param name="Request">Reference to the Http Request object.</param>
        /// <param name="strKey">Name of the long to fetch a value for.</param>
        /// <param name="in_iDefault">Value to default to if there is no cookie or key.</param>
        /// </summary>
        public static long GetCookieLong(HttpRequest Request, string strKey, long in_iDefault)
        {
            SetCookieName();
            HttpCookie cookMap = Request.Cookies[m_strCookieName];
            if (cookMap != null)
            {
                string strValue = cookMap[strKey];
                if ((strValue != null) && (strValue.Length > 0))
                {
                    try
                    {
                        // Non-numeric text or a value outside the long range throws here and falls
                        // through to the default.
                        return Convert.ToInt64(strValue);
                    }
                    catch 
                    {
                        // ignore
                    }
                }
            } 
            return in_iDefault;
        }

        /// <summary>
        /// Set a long cookie value.
        /// </summary>
        public static void SetCookieLong(HttpResponse Response, string strKey, long in_iValue)
        {
            SetCookieName();
            // Stored as decimal text, which Convert.ToInt64 in GetCookieLong parses back.
            Response.Cookies[m_strCookieName][strKey] = in_iValue.ToString();
        }

        /// <summary>
        /// Get the text that should be displayed for a given passcode type.
        /// </summary>
        public static string GetPasscodeText(int nPassKeyType)
        {
            // Values 1 through 4 map to the PassKeyType labels; 0, meaning not set, and any other
            // number get the plain password label.
            switch (nPassKeyType)
            {
                case (int)PassKeyType.StaticPasscode:
                    return LM.GetString("AddLogon~SA_Passcode");
                case (int)PassKeyType.HardwareToken:
                    return LM.GetString("AddLogon~SA_Tokencode");
                case (int)PassKeyType.DynamicPasscode:
                    return LM.GetString("AddLogon~SA_NextPasscode");
                case (int)PassKeyType.HardwareDynamicToken:
                    return LM.GetString("AddLogon~SA_NextTokencode");
                default:
                    return LM.GetString("AddLogon~Password");
            }
        }
    }

    /// <summary>
    /// The application's INI PassKeyType as the service sends it; 0 means not set.
    /// </summary>
    public enum PassKeyType { StaticPasscode = 1, HardwareToken, DynamicPasscode, HardwareDynamicToken }

    /// <summary>
    /// Has only a parameterless constructor, so it carries the base default message and no inner
    /// exception; catch blocks tell it apart by type.
    /// </summary>
    public class InvalidCredentialsException : Exception
	{
		public InvalidCredentialsException() : base() { }
	}

	/// <summary>
	/// Like InvalidCredentialsException, it has no message or inner exception of its own and is
	/// identified only by its type.
	/// </summary>
	public class WebServiceNotFoundException : Exception
	{
		public WebServiceNotFoundException() : base() { }
	}
}
