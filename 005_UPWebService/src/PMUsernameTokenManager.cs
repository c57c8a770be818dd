/*
 * Validates WS-Security username tokens for the web service. VerifyToken rejects tokens that are
 * not username tokens, then GetStorage tries to resolve a storage for the token's credentials.
 * With a storage, the user is checked against it and then against the role named in the
 * WseSecurityRole setting. Without one, after a fallback logon, only the role check runs. Failures
 * reach the caller as SecurityFault with a localized message. The constructor also loads the
 * registry schema XML into a static string and RegistryNodeCollection, unless that collection is
 * already initialized.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Text;
using System.Web.Services;
using System.Configuration;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;


namespace UPWebService
{
    /// <summary>
    /// Summary description for PMUsernameTokenManager
    /// </summary>
    public sealed class PMUsernameTokenManager : UsernameTokenManager
    {
        /// <summary>
        /// Raw text of PMRegistry.xml, set by the first load that reads the file. It stays empty if
        /// RegistryNodeCollection was initialized by other code before any manager was constructed.
        /// </summary>
        static string m_strSchemaXml = string.Empty;

        public static string SchemaXml
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return m_strSchemaXml; }
        }

        public PMUsernameTokenManager()
        {
            // Runs on every construction, but returns at once when RegistryNodeCollection already
            // reports that it is initialized.
            LoadRegistryDotXml();
        }

        /// <summary>
        /// Initialize registry collection from the registry schema file
        /// </summary>
        private void LoadRegistryDotXml()
        {
            // Check to see if already initialized
            if (RegistryNodeCollection.IsInitialized == true)
                return;
            // Any failure to read or parse the file is swallowed, so construction still succeeds.
            // SchemaXml may then be empty, or may hold text that LoadXml did not accept.
            try
            {
                // Read the registry schema file
                StreamReader reader = new StreamReader(VALUE.RESOURCES_PATH + "PMRegistry.xml");
                m_strSchemaXml = reader.ReadToEnd();
                reader.Close();

                // Generate collections
                RegistryNodeCollection.Instance.LoadXml(m_strSchemaXml);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the storage for the token's user. If UPBase.GetStorageUP succeeds, that storage
        /// is returned, after a base token check when the storage is a Windows directory. If the
        /// outer block throws, the token is checked by the base manager and by
        /// UserLogon.Authenticate instead, and null is returned. Failures in that fallback become
        /// an InvalidUser SecurityFault.
        /// </summary>
        private IStorage GetStorage(UsernameToken ut)
        {
            ConnectAsId connID;
            connID = new ConnectAsId();
            connID.usrName = ut.Username;
            connID.usrPass = ut.Password;
            try
            {
                IStorage iStor = UPBase.GetStorageUP(connID);

                // With a Windows directory storage, the credentials are also verified through the
                // base UsernameTokenManager before the storage is handed back.
                if (BaseStorage.IsWindowsDirectory)
                { // Validate ut against the Windows directory
                    try
                    {
                        base.VerifyToken(ut);
                    }
                    catch (Exception)
                    {
                        throw new SecurityFault(LocalizationManager.GetString("WebService~Error.InvalidUser"));
                    }
                }
                return iStor;
            }
            catch
            {
                try
                {
                    // authenticate token
                    base.VerifyToken(ut);

                    //authenticate against role
                    UserLogon ln = new UserLogon(connID);
                    // A failed role logon becomes the InvalidUser fault through the catch below.
                    if (!ln.Authenticate()) throw new WebSrvException();
                    // Null tells VerifyToken to skip the storage credential check and run only the
                    // role check against the token's Principal.
                    return null;
                }
                catch (Exception)
                {
                    throw new SecurityFault(LocalizationManager.GetString("WebService~Error.InvalidUser"));
                }
            }
        }

        /// <summary>
        /// Checks the credentials against the storage through IsValidUser. Only an exception counts
        /// as a failure here. A RepositoryConfigurationException yields a CannotConnect fault, with
        /// the storage type substituted for $SETTING. Any other exception yields InvalidUser.
        /// </summary>
        private void AuthUserAgainstStorage(IStorage iStor, UsernameToken ut)
        {
            try
            {
                iStor.IsValidUser(ut.Username, ut.Password);
            }
            catch (RepositoryConfigurationException)
            {
                string strEr = LocalizationManager.GetString("WebService~Error.CannotConnect");
                throw new SecurityFault(strEr.Replace("$SETTING", BaseStorage.GetStorageType(null)));
            }
            catch (Exception)
            {
                throw new SecurityFault(LocalizationManager.GetString("WebService~Error.InvalidUser"));
            }
        }

        /// <summary>
        /// Enforces the WseSecurityRole app setting; an empty value or "*" turns the check off.
        /// With no storage, or with a Windows directory, the token's Principal must be in the role.
        /// Otherwise the storage's IsValidGroup decides by throwing. Example: with
        /// WseSecurityRole="Admins" and a principal outside Admins, a
        /// RepositoryConfigurationException is raised, which becomes an InvalidLogon fault naming
        /// the storage type.
        /// </summary>
        private static void AuthUserAgainstRole(IStorage iStor, UsernameToken ut)
        {
            // authenticate against role
            try
            {
                string strRole = ConfigurationManager.AppSettings["WseSecurityRole"];
                if (!String.IsNullOrEmpty(strRole) && !strRole.Equals("*"))
                {
                    if ((iStor == null) || BaseStorage.IsWindowsDirectory)
                    {
                        if ((ut.Principal == null) ||
                            (ut.Principal.IsInRole(strRole) == false)
                            )
                        {
                            throw new RepositoryConfigurationException();
                        }
                    }
                    else
                    {
                        iStor.IsValidGroup(ut.Username, strRole);
                    }
                }
            }
            catch (RepositoryConfigurationException)
            {
                // If even the storage type cannot be read, the fault falls back to the plain
                // InvalidUser message.
                string strType = null;
                try
                {
                    strType = BaseStorage.GetStorageType(null);
                }
                catch (Exception)
                {
                    throw new SecurityFault(LocalizationManager.GetString("WebService~Error.InvalidUser"));
                }

                string strEr = LocalizationManager.GetString("WebService~Error.InvalidLogon").Replace("$SETTING", strType);
                throw new SecurityFault(strEr);
            }
            catch (Exception)
            {
                throw new SecurityFault(LocalizationManager.GetString("WebService~Error.InvalidUser"));
            }
        }

        /// <summary>
        /// Verifies the username token against the storage and the configured role
        /// </summary>
        /// <param name="token">the username token that has the username to look for</param>
        public override void VerifyToken(SecurityToken token)
        {
            //check if the supplied token is an instance of a username token
            UsernameToken ut = token as UsernameToken;
            if (ut == null)
            {
                //if you cannot get UsernameToken, throw a security fault
                string strEr = LocalizationManager.GetString("WebService~Error.MissingUser");
                throw new SecurityFault(strEr);
            }

            // Null here means the fallback logon path was taken; that path has already verified
            // the credentials.
            IStorage iStor = GetStorage(ut);
            if (iStor != null)
            {
                AuthUserAgainstStorage(iStor, ut);
                AuthUserAgainstRole(iStor, ut);
            }
            else
                AuthUserAgainstRole(null, ut);
        }
    }
}
