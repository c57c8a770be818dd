/*
 * Holds a console user's credentials and splits the name into user and domain. It checks them
 * through SSPIAuthenticator, and Logon records the result in the ASP.NET session and the
 * forms-authentication cookie. The constructor parses the name, and so does every set, so
 * Authenticate always uses a user and domain that match the full name. Logon stores the object
 * under SESSION_KEY so that GetLogon can read it on later requests.
 */
using System;
using System.Web;
using System.Diagnostics;
using System.Web.Security;
using System.Web.SessionState;

namespace Dorvinor.Provisioning
{
	public class ConsoleLogon
	{
		public	const string	SESSION_KEY		= "ConsoleLogon";
		public	const string	INVALID_CHARS	= "\\/\"[]:|<>+=;,?*@";

		protected string m_strFullUserName;
		protected string m_strPassword;
		protected string m_strUserName;
		protected string m_strDomain;

		public ConsoleLogon(string strUsername, string strPassword)
		{
			// Only the constructor trims the name, and a malformed name throws ArgumentException
			// here.
			m_strFullUserName	= strUsername.Trim();
			m_strPassword		= strPassword;
			ParseUserName();
		}

		public string Username 
		{
			get{return m_strFullUserName;}
			// Re-parses on every set so the user and domain stay in step with the full name. An
			// unacceptable name throws ArgumentException and leaves the previous name in place.
			set{string strOld = m_strFullUserName; m_strFullUserName = value; try{ParseUserName();} catch{m_strFullUserName = strOld; throw;}}
		}
		
		public string Password 
		{
			get{return m_strPassword;}
			set{m_strPassword = value;}
		}

		public	bool Authenticate()
		{
			SSPIAuthenticator oSSPI = new SSPIAuthenticator(m_strUserName, Password, m_strDomain);
			return oSSPI.Authenticate();
		}
		
		private		char[]	InvalidCharArray
		{
			get{return INVALID_CHARS.ToCharArray();}
		}

		private	void ParseUserName()
		{
			// A name beginning with uid= or cn=, in any case, is not split or checked for invalid
			// characters. It is used whole as the user, with an empty domain.
			if ( m_strFullUserName.StartsWith("uid=", StringComparison.OrdinalIgnoreCase) || m_strFullUserName.StartsWith("cn=", StringComparison.OrdinalIgnoreCase) )
			{
				m_strUserName	= m_strFullUserName;
				m_strDomain		= string.Empty;
				return;
			}

			string[] astrTokens = m_strFullUserName.Split(new char[]{'\\'});
			if ( astrTokens.Length == 2 )
			{
				if ( astrTokens[0].Length == 0 || astrTokens[1].Length == 0 )
				{
					throw new ArgumentException();
				}
				if ( astrTokens[0].IndexOfAny(InvalidCharArray) >= 0 || astrTokens[1].IndexOfAny(InvalidCharArray) >= 0 )
				{
					throw new ArgumentException();
				}
				m_strUserName	= astrTokens[1];
				m_strDomain		= astrTokens[0];
				return;
			}
			throw new ArgumentException();
		}

		public	static ConsoleLogon GetLogon(System.Web.SessionState.HttpSessionState Session)
		{
			// Returns null when nothing is stored under the key or when the stored object is of
			// another type.
			return Session[SESSION_KEY] as ConsoleLogon;
		}

		public	void Logon(System.Web.SessionState.HttpSessionState Session, bool fRedirect)
		{
			Session.Add(SESSION_KEY, this);
			if ( fRedirect ) {FormsAuthentication.RedirectFromLoginPage(Username, false);}
			else			 {FormsAuthentication.SetAuthCookie(Username, false);}
		}
		
		public	static	void	Logoff(System.Web.SessionState.HttpSessionState Session)
		{
			Session.RemoveAll();
			Session.Abandon();
			GC.Collect();
			FormsAuthentication.SignOut();
			FormsAuthentication.RedirectToLoginPage();
			Process oProcess = Process.GetCurrentProcess();
			oProcess.Close();
		}
	}
}
