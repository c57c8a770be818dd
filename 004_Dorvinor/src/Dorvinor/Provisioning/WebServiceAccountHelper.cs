using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Web.Services;

namespace Dorvinor.Provisioning
{
    public abstract class WebServiceAccountHelper
    {
        #region Constants
        private const String KEY_SERVICE_URL = "localhost.UP";
        /// <summary>
        /// Metabase property names for the anonymous user identity and password of the application.
        /// </summary>
        private const String KEY_USERID = "AnonymousUserName";
        private const String KEY_PASSWORD = "AnonymousUserPass";
        /// <summary>
        /// Set to 0 by SetAccount so the stored password is used rather than one synchronised by
        /// IIS.
        /// </summary>
        private const String KEY_PASS_SYNC = "AnonymousPasswordSync";
        private const Int32 LOGON32_PROVIDER_DEFAULT = 0;
        private const Int32 LOGON32_LOGON_NETWORK = 3;
        #endregion

        #region Methods
        /// <summary>
        /// Gets the user/account name of that the web service application uses to access the IIS Metabase.
        /// </summary>
        /// <remarks>
        /// This is the account/user name that is associated with the anonymous user access.
        /// </remarks>
        /// <param name="strApplMdPath">The LM-relative path to the web service application within the Metabase</param>
        /// <returns>The user/account name used by the web service</returns>
        public static String GetAccountName(String strApplMdPath)
        {
            using (DirectoryEntry deWebSvc = GetWebServiceEntry(strApplMdPath))
            {
                if (deWebSvc == null) { throw new WebServiceNotFoundException(); }

                if (deWebSvc.Properties.Contains(KEY_USERID))
                {
                    // Returns the account name exactly as stored, domain part included if present.
                    return deWebSvc.Properties[KEY_USERID].Value.ToString();
                }

                return String.Empty;
            };
        }

        /// <summary>
        /// Determines if the current Web Service is available to the client console via the url
        /// </summary>
        /// <param name="strInstanceMetaPath">The path to metabase for the instance.</param>
        /// <returns>True, if the logon instance represented by this helper 
        /// class are accessible to the user else false.</returns>
        public static Boolean HasAccess(String strInstanceMetaPath)
        {
            if (String.IsNullOrEmpty(strInstanceMetaPath)) { return false; }

            String strServiceUrl = ConfigurationManager.AppSettings[KEY_SERVICE_URL];
            Uri uriServiceUrl;

            try
            {
                uriServiceUrl = new Uri(strServiceUrl);
                // "/LM/" is replaced with the host from the configured service URL, so the path
                // points at that machine's metabase.
                strInstanceMetaPath =
                    strInstanceMetaPath.Replace("/LM/", String.Format("/{0}/", uriServiceUrl.Host));
                strInstanceMetaPath = "IIS:/" + strInstanceMetaPath;
            }
            catch
            {
                return false;
            }

            using (DirectoryEntry eServEntry = new DirectoryEntry(strInstanceMetaPath))
            {
                try
                {
                    // RefreshCache binds to the entry; a failure (missing path, denied access)
                    // means no access.
                    eServEntry.RefreshCache();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the user account used by the web service application when accessing the IIS Metabase.
        /// </summary>
        /// <param name="strUserId">The user/account name to use</param>
        /// <param name="strPassword">The password for the account</param>
        /// <param name="strApplMdPath">The LM-relative path to the web service application within the Metabase</param>
        /// <exception cref="WebServiceNotFoundException">The web service is not installed</exception>
        /// <exception cref="InvalidCredentialsException">The user credentials specified in <paramref name="strUserId"/> and <paramref name="strPassword"/> were invalid</exception>
        /// <exception cref="ArgumentException"><paramref name="strUserId"/> contains an invalid domain specified, or is null or empty</exception>
        /// <exception cref="ArgumentNullException"><paramref name="strPassword"/> is null</exception>
        public static void SetAccount(String strUserId, String strPassword, String strApplMdPath)
        {
            // Validate the credentials.
            String[] strUser = strUserId.Split('\\');
            if (strUser.Length != 2)
            {
                throw new ArgumentException();
            }

            // Credentials are checked before anything is written, so the metabase is never set to
            // an account that cannot log on.
            SSPIAuthenticator auth = new SSPIAuthenticator(strUser[1], strPassword, strUser[0]);
            if (!auth.Authenticate())
            {
                throw new InvalidCredentialsException();
            }

            using (DirectoryEntry deWebSvc = GetWebServiceEntry(strApplMdPath))
            {
                if (deWebSvc == null) { throw new WebServiceNotFoundException(); }

                deWebSvc.Properties[KEY_USERID].Value = strUserId;
                deWebSvc.Properties[KEY_PASSWORD].Value = strPassword;
                deWebSvc.Properties[KEY_PASS_SYNC].Value = 0;

                // Nothing is written to the metabase until CommitChanges.
                deWebSvc.CommitChanges();
            }
        }

        /// <summary>
        /// Gets the web service DirectoryEntry from IIS Metabase using the service URL.
        /// </summary>
        /// <remarks>
        /// Search the Metabase for the web service that uses the service URL. Once a match
        /// is found, this method returns an opened DirectoryEntry for the web service.
        /// 
        /// Arguments and return values may be invalid if the web service is not installed. 
        /// </remarks>
        /// <param name="strApplMdPath">The LM-relative path to the web service application within the Metabase</param>
        /// <returns>An opened DirectoryEntry for the web service or null</returns>
        private static DirectoryEntry GetWebServiceEntry(String strApplMdPath)
        {
            if (String.IsNullOrEmpty(strApplMdPath)) { return null; }
            strApplMdPath = "IIS:/" + strApplMdPath;

            Int32 index = strApplMdPath.LastIndexOf('/');
            if (index > -1)
            {
                // Drops the last path segment, so the service URL segments are appended to the
                // parent of the given path.
                strApplMdPath = strApplMdPath.Remove(index);

                try
                {
                    String strServiceUrl = ConfigurationManager.AppSettings[KEY_SERVICE_URL];
                    Uri uriServiceUrl = new Uri(strServiceUrl);

                    strApplMdPath = strApplMdPath.Replace("/LM/",
                        String.Format("/{0}/", uriServiceUrl.Host));
                    String[] strUrlSegs = uriServiceUrl.Segments;
                    if (strUrlSegs.Length > 0)
                    {
                        foreach (String strSeg in strUrlSegs)
                        {
                            // Segments stop at the .asmx file so only the virtual directory part
                            // joins the path.
                            if (strSeg.EndsWith(".asmx"))
                            {
                                break;
                            }

                            strApplMdPath += Uri.UnescapeDataString(strSeg);
                        }

                        strApplMdPath = strApplMdPath.TrimEnd('/');
                        if (PathExists(strApplMdPath))
                        {
                            return new DirectoryEntry(strApplMdPath);
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Attempts to determine if the specified metabase path exists.
        /// </summary>
        private static Boolean PathExists(String strPath)
        {
            try
            {
                return DirectoryEntry.Exists(strPath);
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
