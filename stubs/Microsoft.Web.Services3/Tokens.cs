// Stand-in for WSE 3.0 (Microsoft.Web.Services3) for running here. Windows sign-in is a plain
// stand-in too: the accounts are the lines "DOMAIN\user:password[:group,...]" of the text file
// named by the environment variable DORVINOR_ACCOUNTS ("\user" or "user" for no domain).
using System;
using System.IO;
using System.Security.Principal;

namespace Microsoft.Web.Services3.Security.Tokens
{
    public abstract class SecurityToken
    {
        /// <summary>Set by the token manager that verified the token.</summary>
        public IPrincipal Principal { get; set; }
    }

    public class UsernameToken : SecurityToken
    {
        internal const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public UsernameToken(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }

        /// <summary>The password in clear (PasswordText).</summary>
        public string Password { get; }
    }

    public class UsernameTokenManager
    {
        public UsernameTokenManager() { }

        /// <summary>
        /// Succeeds when the user name (case-insensitive) and password match an account line and
        /// sets the token's principal with the line's groups; otherwise throws a SecurityFault.
        /// </summary>
        public virtual void VerifyToken(SecurityToken token)
        {
            UsernameToken ut = token as UsernameToken;
            string file = Environment.GetEnvironmentVariable("DORVINOR_ACCOUNTS");
            if (ut != null && !string.IsNullOrEmpty(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] p = line.Split(new[] { ':' }, 3);
                    if (p.Length >= 2 && string.Equals(p[0].TrimStart('\\'), ut.Username, StringComparison.OrdinalIgnoreCase)
                        && p[1] == ut.Password)
                    {
                        string[] groups = p.Length > 2 ? p[2].Split(',') : new string[0];
                        ut.Principal = new GenericPrincipal(new GenericIdentity(ut.Username), groups);
                        return;
                    }
                }
            }
            throw new SecurityFault("The security token could not be authenticated or authorized");
        }
    }
}
