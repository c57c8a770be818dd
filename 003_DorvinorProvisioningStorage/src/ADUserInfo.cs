/*
 * Looks up one Active Directory user by a name that may be a common name, a user principal name or
 * a SAM account name, and keeps a few of its attributes as read-only strings. FindCN is the only
 * source of instances: it builds an LDAP filter from the escaped name and domain, tries each
 * search root in turn until one matches, and copies the found attributes into a new object. The
 * user's domain comes from the UPN after its last '@', or else is resolved from the requested
 * domain or the computer's own domain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;

namespace Dorvinor.Provisioning.Storage
{
    public class ADUserInfo
    {
        #region Constants
        private const string ATTR_NAME = "name";
        private const string ATTR_UPN = "userPrincipalName";
        private const string ATTR_SAMACCOUNTNAME = "sAMAccountName";
        private const string ATTR_SAMACCOUNTTYPE = "sAMAccountType";
        private const string ATTR_DN = "distinguishedName";

        /// <summary>
        /// Used in the filter's SAM-account-name branch, so a bare account-name match counts only
        /// for objects whose sAMAccountType equals exactly this value.
        /// </summary>
        private const uint FLAG_SAM_USER_OBJECT = 805306368;
        #endregion

        #region Fields
        /// <summary>
        /// Fields start empty and keep that value when the search result lacks the attribute.
        /// </summary>
        private string m_strPath = String.Empty;
        private string m_strName = String.Empty;
        private string m_strUPN = String.Empty;
        private string m_strSAMAccountName = String.Empty;
        private uint m_nSAMAccountType = 0;
        private string m_strDN = String.Empty;
        private string m_strDomain = String.Empty;
        #endregion

        #region Constructors
        private ADUserInfo() 
        {
        }
        #endregion

        #region Properties
        public string Path
        {
            get { return m_strPath; }
        }

        public string Name
        {
            get { return m_strName; }
        }

        public string UniversalPrincipalName
        {
            get { return m_strUPN; }
        }

        public string SAMAccountName
        {
            get { return m_strSAMAccountName; }
        }

        public uint SAMAccountType
        {
            get { return m_nSAMAccountType; }
        }

        public string DistinguishedName
        {
            get { return m_strDN; }
        }

        public string UserDomain
        {
            get { return m_strDomain; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns null when nothing matches or when any exception occurs while searching or
        /// reading the result; only an empty user name and a failure to find the computer's domain
        /// reach the caller as exceptions.
        /// </summary>
        public static ADUserInfo FindCN(string strUserName, string strDomain, string strFQPath, string[] rgSearchPath)
        {
            string[] rgProperties = { ATTR_NAME, ATTR_UPN, ATTR_SAMACCOUNTNAME, ATTR_SAMACCOUNTTYPE, ATTR_DN };

            if (String.IsNullOrEmpty(strUserName))
                throw new ArgumentNullException("strUserName");

            // This call sits outside the try, so its failure propagates instead of producing null.
            if (String.IsNullOrEmpty(strDomain))
                strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
                
            SearchResult oResult = null;
            string strFilter = GetUserNameFilter(strUserName, strDomain);
            // Loads only the five listed attributes; with no search paths SearchRoot stays unset
            // and the searcher uses the default domain root.
            DirectorySearcher oSearcher = new DirectorySearcher(strFilter, rgProperties, SearchScope.Subtree);
                      
            try
            {
                if (rgSearchPath != null)
                {
                    foreach (string strSearchPath in rgSearchPath)
                    {
                        oSearcher.SearchRoot = new DirectoryEntry(strFQPath + strSearchPath);
                        oResult = oSearcher.FindOne();
                        oSearcher.SearchRoot.Dispose();

                        if (oResult != null)
                            break;
                    }
                }
                else
                {
                    oResult = oSearcher.FindOne();
                }

                if (oResult != null)
                {
                    ADUserInfo oUserInfo = new ADUserInfo();
                    
                    oUserInfo.m_strPath = oResult.Path;

                    if (oResult.Properties.Contains(ATTR_DN))
                        oUserInfo.m_strDN = oResult.Properties[ATTR_DN][0] as String;
                    if (oResult.Properties.Contains(ATTR_NAME))
                        oUserInfo.m_strName = oResult.Properties[ATTR_NAME][0] as String;
                    if (oResult.Properties.Contains(ATTR_UPN))
                        oUserInfo.m_strUPN = oResult.Properties[ATTR_UPN][0] as String;
                    if (oResult.Properties.Contains(ATTR_SAMACCOUNTNAME))
                        oUserInfo.m_strSAMAccountName = oResult.Properties[ATTR_SAMACCOUNTNAME][0] as String;
                    if (oResult.Properties.Contains(ATTR_SAMACCOUNTTYPE))
                        oUserInfo.m_nSAMAccountType = Convert.ToUInt32(oResult.Properties[ATTR_SAMACCOUNTTYPE][0]);

                    int nAtIndex = oUserInfo.UniversalPrincipalName.LastIndexOf('@');

                    if (nAtIndex > -1)
                    {
                        oUserInfo.m_strDomain = oUserInfo.UniversalPrincipalName.Substring(nAtIndex + 1);
                    }
                    else
                    {
                        try
                        {
                            // Resolves the requested domain name through the directory to its
                            // canonical name; if that fails, the computer's domain is used
                            // instead.
                            DirectoryContext oContext = new DirectoryContext(DirectoryContextType.Domain, strDomain);
                            oUserInfo.m_strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(oContext).Name;
                        }
                        catch
                        {
                            oUserInfo.m_strDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
                        }
                    }

                    return oUserInfo;
                }
            }
            catch 
            {
                
            }
            finally
            {
                oSearcher.Dispose();
            }

            return null;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Puts a backslash before each '/' and ',' and leaves existing escape pairs alone: "a/b"
        /// becomes "a\/b", "a\,b" stays as it is because a backslash skips the next character, and
        /// a lone trailing backslash is dropped, so "abc\" becomes "abc".
        /// </summary>
        private static string EscapeUserName(
            string strUserName
            )
        {
            StringBuilder sbUserName = new StringBuilder(strUserName);
            int nIndex = 0;

            while (nIndex < sbUserName.Length)
            {
                char cCurrent = sbUserName[nIndex];

                switch (cCurrent)
                {
                    case '/':
                    case ',':
                        //insert backslash
                        sbUserName.Insert(nIndex, '\\');
                        // Steps past both the inserted backslash and the escaped character, which
                        // has moved one place right.
                        nIndex += 2;
                        break;

                    case '\\':
                        //remember we're escaped, and move to the next character
                        nIndex++;
                        //well, we might not be because this is the last character in the string
                        if (nIndex == sbUserName.Length)
                            sbUserName.Remove(nIndex - 1, 1);
                        else
                            nIndex++;
                        break;

                    default:
                        nIndex++;
                        break;
                }                    
            }

            return sbUserName.ToString();
        }

        /// <summary>
        /// Turns the five characters that LDAP filters treat specially into a backslash plus two
        /// hex digits, so they match literally rather than acting as wildcards or grouping; e.g.
        /// "a*(b)" becomes "a\2a\28b\29". Null gives null.
        /// </summary>
        private static string EscapeFilterValue(string strValue)
        {
            if (strValue == null)
                return null;

            StringBuilder sbValue = new StringBuilder(strValue.Length);

            foreach (char cCurrent in strValue)
            {
                switch (cCurrent)
                {
                    case '\\':
                        sbValue.Append("\\5c");
                        break;
                    case '*':
                        sbValue.Append("\\2a");
                        break;
                    case '(':
                        sbValue.Append("\\28");
                        break;
                    case ')':
                        sbValue.Append("\\29");
                        break;
                    case '\0':
                        sbValue.Append("\\00");
                        break;
                    default:
                        sbValue.Append(cCurrent);
                        break;
                }
            }

            return sbValue.ToString();
        }

        private static string GetUserNameFilter(string strUserName, string strDomain)
        {
            return String.Format("( " +
                                "& (objectClass=user) " +
                                    "( " +
                                        "| " +
                                            "(CN={0}) " +
                                            "({2}={0}@{1}) " +
                                            "({2}={0}@{1}.*) " +
                                            "( " +
                                                "& " +
                                                "({3}={0}) " +
                                                "({4}={5}) " +
                                            ") " +
                                    ") " +
                                ")",
                                EscapeFilterValue(strUserName),
                                EscapeFilterValue(strDomain),
                                ATTR_UPN,
                                ATTR_SAMACCOUNTNAME,
                                ATTR_SAMACCOUNTTYPE,
                                FLAG_SAM_USER_OBJECT);
        }
        #endregion
    }
}
