/*
 * Checks a connect-as identity against Windows. The constructor splits the stored user name into
 * domain and user, and Authenticate passes those parts with the password to SSPIAuthenticator,
 * returning its true or false result.
 */
using System;
using Microsoft.Win32.SafeHandles;
using Dorvinor.Provisioning;

namespace Dorvinor.Provisioning.Resources
{
    public class UserLogon
    {
        protected String m_strFullUserName;
        protected String m_strPassword;
        protected String m_strUserName;
        protected String m_strDomain;
        protected String m_strMachineName;

        public UserLogon(ConnectAsId asId)
        {
            m_strFullUserName = asId.usrName;
            m_strPassword = asId.usrPass;
            m_strMachineName = System.Environment.MachineName;

            this.ParseUserName();
        }

        public Boolean Authenticate()
        {
            SSPIAuthenticator oAuth = new SSPIAuthenticator(m_strUserName, m_strPassword, m_strDomain);
            return oAuth.Authenticate();
        }

        private void ParseUserName()
        {
            String[] strParts = m_strFullUserName.Split('\\');
            if (strParts.Length == 2)
            {
                m_strUserName = strParts[1];
                m_strDomain = strParts[0];
            }
            else if (strParts.Length == 1)
            {
                m_strUserName = strParts[0];
                m_strDomain = String.Empty;
            }
            else
                throw new ArgumentException();
        }
    }
}
