/*
 * Exposes the provisioning SOAP operations and runs each one through a single shared pipeline.
 * Every web method locks on the UserProvisioning type, builds a message processor from its command
 * name and a fresh GUID, and calls ProcessMessage. ProcessMessage opens storage with the caller's
 * username-token credentials, checks the encryption setting, validates and parses the SPML
 * request, checks access rights, executes the request, maps any exception to a Result, builds the
 * XML response and logs the event. The schema and settings operations call ProcessMessage in
 * parse-only mode with a prepared payload, and they return that payload even when storage cannot
 * be opened. SetSettings checks new settings with CheckStorage and CheckRoleAndCO before writing
 * them to the machine registry values.
 */
using System;
using System.Web;
using System.IO;
using System.Collections;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Collections.Generic;
using System.Xml;

using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Messaging;
using Microsoft.Web.Services3.Security.Tokens;

using UPWebService;

using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;

namespace UPWebService
{
    /// <summary>
    /// Result of executing a provisioning message.
    /// </summary>
    public enum Result
    {
        /// <summary>
        /// Chooses the response builder in ProcessMessage: success builds a success response,
        /// malformed builds a malformed response, and every other value builds an error response.
        /// RESULT_MISSING_RIGHT is also the only failure that is not logged.
        /// </summary>
        RESULT_SUCCESS = 1,
        RESULT_MALFORMED = 2,
        RESULT_CUSTOM_ERROR = 3,

        /// <summary>
        /// Used for missing settings and repository configuration errors. It has no case of its own
        /// in the response switch and is answered by the default error response.
        /// </summary>
        RESULT_ERROR_MSG = 4,
        RESULT_CANCELED = 5,
        RESULT_MISSING_RIGHT = 6
    }

    /// <summary>
    /// The security access flag.
    /// </summary>
    public enum SecurityAccess
    {
        /// <summary>
        /// Username + password.
        /// </summary>
        AddLogon = 0x00010000,

        /// <summary>
        /// Username + password.
        /// </summary>
        ModifyLogon = 0x00020000,

        /// <summary>
        /// Delete a username.
        /// </summary>
        DeleteLogon = 0x00040000,

        /// <summary>
        /// Destroy SSO username and password.
        /// </summary>
        DeleteSSOUser = 0x00080000
    }

    /// <summary>
    /// The web service entry.
    /// </summary>
    [Policy(typeof(ServerPolicy))]
    [WebService(Namespace = "http://dorvinor.com/UP/")]
    [WebServiceBindingAttribute(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class UserProvisioning : System.Web.Services.WebService
    {
        /// <summary>
        /// Shared by every instance and request, and set only through the write-only
        /// SpmlRequestValidator property. ProcessMessage calls it for every non-empty request, so
        /// while it is unset such a request throws inside the pipeline and comes back as a custom
        /// error.
        /// </summary>
        private static SpmlRequestValidator m_oRequestValidator;
        /// <summary>
        /// The XML validator.
        /// </summary>
        public static SpmlRequestValidator SpmlRequestValidator
        {
            set
            {
                m_oRequestValidator = value;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public UserProvisioning()
        {
        }

        /// <summary>
        /// Translate the request message and return corresponding response.
        /// </summary>
        /// <param name="strRequest">The request message.</param>
        /// <param name="proMsg">The provisioning message processor.</param>
        /// <param name="strResponse">The response message(used by get schema and settings operations.)</param>
        /// <param name="fParseOnly">False to process the message, true to parse only. 
        /// (used by get schema and settings operations.)</param>
        /// <returns>Depend on the operation and result.</returns>
        private string ProcessMessage(string strRequest, ProcessMessageBase proMsg)
        {
            // Normal operations pass no preset response and ask for full processing, so a success
            // response carries an empty message.
            return ProcessMessage(strRequest, proMsg, null, false);
        }

        /// <summary>
        /// strResponse becomes the message of a success response, which is how parse-only callers
        /// return their schema, settings or timestamp. With fParseOnly true the request is
        /// validated and name-parsed but never rights-checked or executed. A null or empty
        /// strRequest skips validation entirely and yields success once storage opens.
        /// </summary>
        private string ProcessMessage(string strRequest, ProcessMessageBase proMsg,
                                        string strResponse, bool fParseOnly)
        {
            string strReturn = string.Empty;
            string strMsg = string.Empty;
            // A null or empty strResponse leaves strMsg empty, so the success response then
            // carries no payload.
            if (!string.IsNullOrEmpty(strResponse))
            {
                strMsg = strResponse;
            }

            // Starts at success, and only the catch blocks and the invalid-storage branch change
            // it.
            Result oResult = Result.RESULT_SUCCESS;
            try
            {
                IStorage storage = null;
                try
                {
                    // Storage is opened as the SOAP caller, using the username token that the
                    // ServerPolicy assertions require. Any failure here, including an identity
                    // token that is not a UsernameToken, is swallowed and leaves storage null,
                    // which is reported below as invalid storage.
                    UsernameToken token = RequestSoapContext.Current.IdentityToken as UsernameToken;
                    ConnectAsId asId = new ConnectAsId();
                    asId.usrName = token.Username;
                    asId.usrPass = token.Password;
                    storage = UPBase.GetStorageUP(asId);
                }
                catch (Exception)
                {
                }

                // Runs after the storage attempt but before the null check, so an unacceptable
                // encryption setting is reported as RESULT_ERROR_MSG even when storage could not
                // be opened.
                VerifyEncryptionAlg();

                if (storage != null)
                {
                    if (!string.IsNullOrEmpty(strRequest))
                    {
                        if (!fParseOnly)
                        {
                            bool fCheck = true;
                            bool fRightFound = false;

                            // Validation, name parsing and CheckRequest run before the rights
                            // lookup, which reads ApplicationName and Command from the processor
                            // after these calls.
                            m_oRequestValidator.Validate(strRequest);

                            proMsg.ParseNameAttribute(strRequest);

                            proMsg.CheckRequest();
                            // check access right
                            if (proMsg.ApplicationName != null)
                            {
                                // fCheck starts true, so a request without an application name, or
                                // for an application with no rights collection, passes. Once a
                                // collection exists, at least one right must map to a command list
                                // containing this command. For example, rights that allow only
                                // add, checked against a delete command, leave fCheck false.
                                ArrayList oCollection = storage.GetRightsCollection(proMsg.ApplicationName);
                                if (oCollection != null)
                                {
                                    fCheck = false;
                                    foreach (uint nRight in oCollection)
                                    {
                                        // One right can allow several commands, so the command is
                                        // tested for membership in the list rather than for
                                        // equality.
                                        ArrayList arCommand = UPBase.SecurityAccessToCommand(nRight);
                                        // allow multiple access right
                                        if (arCommand.Contains(proMsg.Command))
                                        {
                                            fCheck = true;
                                            fRightFound = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            //only checking rights for extended commands
                            if (!fRightFound && proMsg.Command == "extended")
                            {
                                // For the extended command with no matching right, the result
                                // comes only from the storage's delete-user right. It replaces
                                // whatever the collection loop decided, even when no collection
                                // was found.
                                fCheck = storage.GetDeleteUserRight();
                            }

                            if (fCheck)
                            {
                                proMsg.ProcessRequest(storage); // process the request
                            }
                            else
                            {
                                // missing auth
                                throw new MissingRightException(LocalizationManager.GetString("WebService~Error.MissingRight"));
                            }
                        }
                        else
                        {
                            // Parse-only path: validation and name parsing still run, so a
                            // malformed request is rejected. CheckRequest, the rights check and
                            // ProcessRequest are skipped.
                            m_oRequestValidator.Validate(strRequest);
                            proMsg.ParseNameAttribute(strRequest);
                        }
                    }
                }
                else
                {
                    // cause a exception (invalid storage)
                    strMsg = LocalizationManager.GetString("WebService~Error.InvalidStorage");
                    // No exception is thrown here, so the message goes straight to the
                    // custom-error response built in finally.
                    oResult = Result.RESULT_CUSTOM_ERROR;
                }
            }
            catch (EntryNotFoundException ex)
            {
                // A missing entry becomes RESULT_CANCELED, which is answered with an error
                // response and logged with its short message.
                oResult = Result.RESULT_CANCELED;
                strMsg = UPBase.ShortError(ex);
            }
            catch (MissingSettingException)
            {
                oResult = Result.RESULT_ERROR_MSG;
                strMsg = LocalizationManager.GetString("WebService~Error.MissingSetting");
            }
            catch (MalformedException ex)
            {
                // Malformed requests get the dedicated malformed response, with the text from
                // UPBase.Error.
                oResult = Result.RESULT_MALFORMED;
                strMsg = UPBase.Error(ex);
            }
            catch (ProvisioningException ex)
            {
                oResult = Result.RESULT_CUSTOM_ERROR;
                strMsg = UPBase.ShortError(ex);
            }
            catch (WebSrvException ex)
            {
                oResult = Result.RESULT_CUSTOM_ERROR;
                strMsg = ex.Message;
            }
            catch (MissingRightException ex)
            {
                // Missing rights keep the plain localized message and are the only failures left
                // out of the event log.
                oResult = Result.RESULT_MISSING_RIGHT;
                strMsg = ex.Message;
            }
            catch (RepositoryConfigurationException ex)
            {
                oResult = Result.RESULT_ERROR_MSG;
                strMsg = UPBase.ShortError(ex);
            }
            catch (UserNotFoundException ex)
            {
                oResult = Result.RESULT_CUSTOM_ERROR;
                strMsg = ex.Message;
            }
            catch (Exception ex)
            {
                // Catch-all: any other exception, including one from the processor, becomes a
                // custom error with the text from UPBase.Error.
                oResult = Result.RESULT_CUSTOM_ERROR;
                strMsg = UPBase.Error(ex);
            }
            finally
            {
                // Building the response in finally means every path through the try, caught ones
                // included, produces an XML response. An exception thrown by a response builder
                // still escapes to the calling web method, which turns it into an error response.
                switch (oResult)
                {
                    case Result.RESULT_SUCCESS:
                        strReturn = proMsg.CreateXmlResponseSuccess(strMsg);
                        break;
                    case Result.RESULT_CANCELED:
                        strReturn = proMsg.CreateXmlResponseError(strMsg);
                        break;
                    case Result.RESULT_MALFORMED:
                        strReturn = proMsg.CreateXmlResponseMalformed(strMsg);
                        break;
                    case Result.RESULT_CUSTOM_ERROR:
                        strReturn = proMsg.CreateXmlResponseError(strMsg);
                        break;
                    case Result.RESULT_MISSING_RIGHT:
                        strReturn = proMsg.CreateXmlResponseError(strMsg);
                        break;
                    default:
                        strReturn = proMsg.CreateXmlResponseError(strMsg);
                        break;
                }

                // Processors whose Type is EventType.Unknown are never logged. Successes are
                // logged with no extra text, and failures other than missing rights are logged
                // with their message.
                if (proMsg.Type != EventType.Unknown)
                {
                    if (oResult == Result.RESULT_SUCCESS)
                    {
                        LogEvent(proMsg.Type, proMsg, string.Empty);
                    }
                    else if (oResult != Result.RESULT_MISSING_RIGHT)
                    {
                        LogEvent(proMsg.Type, proMsg, strMsg);
                    }
                }
            }
            return strReturn;
        }

        /// <summary>
        /// The web service operation is also the entry point of the add operation.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of adding: success, malformed or error.</returns>
        [WebMethod]
        public string AddCredential(string strRequest)
        {
            ProcessMessageBase pmAdd = null;
            string strReturn = string.Empty;
            try
            {
                // Every operation locks on the UserProvisioning type, so all web method calls in
                // the process run one at a time.
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                // Each call gets a new GUID string for its processor, alongside the command name
                // that the rights check and logging rely on.
                pmAdd = new ProcessMessageAdd("add", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmAdd);
            }
            catch (Exception ex)
            {

                // The lock is released on both the normal and the exception path. An exception
                // escaping ProcessMessage becomes an error response built by the same processor.
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmAdd.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }

        /// <summary>
        /// The web service operation is also the entry point of the delete operation.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of delete credential: success, malformed or error.</returns>
        [WebMethod]
        public string DeleteCredential(string strRequest)
        {
            ProcessMessageBase pmDel = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                // Same locked pattern as AddCredential, with the delete command and full
                // processing.
                pmDel = new ProcessMessageDel("delete", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmDel);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmDel.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }

        /// <summary>
        /// The web service operation is also the entry point of the modify operation.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of modifying: success, malformed or error.</returns>
        [WebMethod]
        public string ModifyCredential(string strRequest)
        {
            ProcessMessageBase pmMod = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                // Same locked pattern, with the modify command and full processing.
                pmMod = new ProcessMessageMod("modify", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmMod);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmMod.CreateXmlResponseError(ex.Message);
                
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }


       
        /// <summary>
        /// The web service operation is also the entry point of the delete user operation.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of delete user: success, malformed or error.</returns>
        [WebMethod]
        public string DeleteUser(string strRequest)
        {
            ProcessMessageBase pmDelUser = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                // "extended" is the command that ProcessMessage sends to the storage's delete-user
                // right when no application right matches.
                pmDelUser = new ProcessMessageDelUser("extended", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmDelUser);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmDelUser.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }

        /// <summary>
        /// The web service operation is also the entry point of the search operation.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of searching: success, error, malformed
        /// and a list of entrys.</returns>
        [WebMethod]
        public string ExtSearch(string strRequest)
        {
            ProcessMessageBase pmExtSearch = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                // Goes through the full pipeline like the update operations, rights check
                // included.
                pmExtSearch = new ProcessMessageExtSearch("extendedSearch", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmExtSearch);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmExtSearch.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }

        /// <summary>
        /// The web service operation is also the entry point of the cancel operation.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of cancel: success, malformed or error.</returns>
        [WebMethod]
        public string CancelRequest(string strRequest)
        {
            ProcessMessageBase pmCancelRequest = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                // Cancel also runs the full pipeline, so its outcome follows the same
                // exception-to-Result mapping.
                pmCancelRequest = new ProcessMessageCancelRequest("cancel", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmCancelRequest);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmCancelRequest.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;

        }

        /// <summary>
        /// The web service operation to get the current status.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the status: success, 3 kinds of account condition.</returns>
        [WebMethod]
        public string StatusRequest(string strRequest)
        {
            ProcessMessageBase pmStatusRequest = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                pmStatusRequest = new ProcessMessageStatusRequest("status", guid.ToString());
                strReturn = ProcessMessage(strRequest, pmStatusRequest);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmStatusRequest.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }


        /// <summary>
        /// The web service operation to get the schema.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of getting schema.</returns>
        [WebMethod]
        public string GetSchema(string strRequest)
        {
            ProcessMessageBase pmGetSchema = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                // The schema text is read before ProcessMessage so it can serve both as the
                // success payload and as the fallback below.
                string strXml = PMUsernameTokenManager.SchemaXml;


                Guid guid = Guid.NewGuid();
                pmGetSchema = new ProcessGetRequestNonStorage("getSchema", guid.ToString());
                // Parse-only call: the request is validated and parsed but not executed or
                // rights-checked, and a success response carries strXml.
                strReturn = ProcessMessage(strRequest, pmGetSchema,
                                strXml, true);

                string strError = LocalizationManager.GetString("WebService~Error.InvalidStorage");
                XmlDocument oRequest = new XmlDocument();
                // Loading the response as XML makes a response that is not well-formed throw into
                // the catch below.
                oRequest.LoadXml(strReturn);
                UPBase.GetErrorMessage(oRequest);

                // If the response contains the invalid-storage message, storage could not be
                // opened. The schema is then returned anyway when it is non-empty, and a
                // schema-load error otherwise. Any other error response is returned unchanged.
                int nPos = strReturn.IndexOf(strError);
                if (nPos != -1)
                {
                    if (string.IsNullOrEmpty(strXml))
                    {
                        strReturn = pmGetSchema.CreateXmlResponseError(LocalizationManager.GetString("Storage~Error.LoadSchema"));
                    }
                    else
                    {
                        strReturn = pmGetSchema.CreateXmlResponseSuccess(strXml);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmGetSchema.CreateXmlResponseError(ex.Message);
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;

        }


        /// <summary>
        /// The web service operation to get the current settings.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of getting setting.</returns>
        [WebMethod]
        public string GetSettings(string strRequest)
        {
            ProcessMessageBase pmGetSettings = null;
            string strReturn = string.Empty;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                pmGetSettings = new ProcessGetRequestNonStorage("getSetting", guid.ToString());
                RegistryValueCollection settings = new RegistryValueCollection(RegistryNodeCollection.Instance.GetMachineValues(true));

                //remove the UserPass passwords if they are there
                foreach (string strStorageType in BaseStorage.STORAGE_ARRAY)
                {
                    // For each known storage type the UserPass value is looked up. A non-empty
                    // result is its key in the collection and is removed, so stored passwords
                    // never reach the response.
                    string existingPasswordToken = RegistryNodeCollection.IsNodeExist(settings,
                                                                     strStorageType, "UserPass");
                    if(existingPasswordToken != string.Empty)
                        settings.Remove(existingPasswordToken);
                }

                // The serialized collection, with passwords removed, is the success payload of the
                // parse-only call.
                string strTmp = settings.Serialize();

                strReturn = ProcessMessage(strRequest, pmGetSettings,
                               strTmp, true);

                XmlDocument oReturn = new XmlDocument();
                oReturn.LoadXml(strReturn);

                string strMissingSotrageMessage = LocalizationManager.GetString("WebService~Error.InvalidStorage");
                UPBase.GetErrorMessage(oReturn);
                int nPos = strReturn.IndexOf(strMissingSotrageMessage);
                // As in GetSchema, an invalid-storage failure is overridden: the settings are
                // still returned unless the collection is empty, in which case the invalid-storage
                // message comes back as an error.
                if (nPos != -1)
                {
                    if (settings.Count == 0)
                    {
                        strReturn = pmGetSettings.CreateXmlResponseError(strMissingSotrageMessage);
                    }
                    else
                    {
                        strReturn = pmGetSettings.CreateXmlResponseSuccess(strTmp);
                    }

                }
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmGetSettings.CreateXmlResponseError(ex.Message);

            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }

        /// <summary>
        /// The web service operation to set the settings.
        /// </summary>
        /// <param name="strRequest">The request message of SPML.</param>
        /// <returns>Return the result of setting settings.</returns>
        [WebMethod]
        public string SetSettings(string strRequest)
        {
            string strReturn = string.Empty;
            ProcessMessageBase pmSetSettings = null;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                pmSetSettings = new ProcessSetRequestNonStorage("setSetting", guid.ToString());
                string strSettings = string.Empty;

                // check the xml.
                XmlDocument oRequest = new XmlDocument();
                oRequest.LoadXml(strRequest);
                // The new settings must arrive in an attr element named registryData anywhere in
                // the request. Without it the call ends with a malformed response before storage
                // is touched.
                XmlNode vNode = oRequest.SelectSingleNode("//attr[@name='registryData']");
                if (vNode == null)
                {
                    string strMalformed = pmSetSettings.CreateXmlResponseMalformed(LocalizationManager.GetString("WebService~Error.MissingSetting"));
                    System.Threading.Monitor.Exit(typeof(UserProvisioning));
                    return strMalformed;
                }

                // InnerXml keeps the registry data as markup for Deserialize below.
                strSettings = vNode.InnerXml;

                // check the storage
                strReturn = ProcessMessage(strRequest, pmSetSettings, string.Empty, true);

                // The parse-only response is reloaded into the same document so its error message
                // can be read.
                oRequest.LoadXml(strReturn);

                // unknown storage.
                string strError = LocalizationManager.GetString("WebService~Error.InvalidStorage");
                string strMessage = UPBase.GetErrorMessage(oRequest);
                int nPos = strReturn.IndexOf(strError);
                // Errors other than invalid storage stop the call and are returned as they are.
                // Invalid storage is tolerated so that settings can still be written when the
                // current storage cannot be opened.
                if (nPos == -1 && !string.IsNullOrEmpty(strMessage))
                {
                    System.Threading.Monitor.Exit(typeof(UserProvisioning));
                    return strReturn;
                }

                RegistryValueCollection oSettings = new RegistryValueCollection();
                oSettings.Deserialize(strSettings);
                
                string strMsg = string.Empty;
                string strMsgEventlog = string.Empty;
                bool fResult = false;
                // CheckStorage returns the collection to save and sets fResult, and that
                // collection is used only when fResult is true.
                RegistryValueCollection TestSettings = CheckStorage(oSettings, out strMsg, out fResult);

                if (fResult)
                {
                    // Only settings that passed CheckStorage are written to the machine values.
                    RegistryNodeCollection.Instance.SetMachineValues(TestSettings);
                    strReturn = pmSetSettings.CreateXmlResponseSuccess(strMsg);
                }
                else
                {
                    //roll back
                    TestSettings = RegistryNodeCollection.Instance.GetMachineValues(true);
                    strReturn = pmSetSettings.CreateXmlResponseError(strMsg);
                }

                // check the event log
                RegistryValue oRegValue = oSettings.FindByPath("EventLog\\Initialize");

                // Event-log initialization follows the submitted settings, not the outcome of the
                // save, so it runs even after a failed check. An initialization failure replaces
                // the response with an error, even if the settings were saved.
                if (oRegValue != null && oRegValue.Value == "1")
                {
                    try
                    {
                        IEventLogger oEventLogger = Dorvinor.Provisioning.EventLog.EventLogger.Create();
                        oEventLogger.InitializeDB();
                    }
                    catch (Exception ex)
                    {
                        strMsgEventlog = ex.Message;
                    }
                    if (!string.IsNullOrEmpty(strMsgEventlog))
                    {
                        strReturn = pmSetSettings.CreateXmlResponseError(strMsgEventlog);
                    }
                }

            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmSetSettings.CreateXmlResponseError(ex.Message);
                
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }
        
        /// <summary>
        /// The web service operation can be used to check if the web service is avaialble.
        /// </summary>
        /// <param name="strParam">Not used.</param>
        /// <returns>Return the local time.</returns>
        [WebMethod]
        public string GetStatus(string strParam)
        {
            string strReturn = string.Empty;
            ProcessMessageBase pmGetStatus = null;
            try
            {
                System.Threading.Monitor.Enter(typeof(UserProvisioning));
                Guid guid = Guid.NewGuid();
                pmGetStatus = new ProcessMessageBase("getStatus", guid.ToString());
                // A null request skips validation and parsing. The reply is a success carrying the
                // current UTC time, unless storage cannot be opened or the encryption setting is
                // rejected. The format puts seven fractional-second digits after a colon and adds
                // a literal T and Z.
                strReturn = ProcessMessage(null, pmGetStatus,
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss:fffffffZ"), true);
            }
            catch (Exception ex)
            {
                System.Threading.Monitor.Exit(typeof(UserProvisioning));
                return pmGetStatus.CreateXmlResponseError(ex.Message);
                
            }
            System.Threading.Monitor.Exit(typeof(UserProvisioning));
            return strReturn;
        }

        /// <summary>
        /// Check if the storage setting is valid.
        /// </summary>
        /// <param name="oValues">Provisioning configuration information.</param>
        /// <param name="strMessage">The error message.</param>
        /// <param name="bResult">Verify result.</param>
        /// <returns>null : the storage is invalid; not null : valid storage setting.</returns>
        private RegistryValueCollection CheckStorage(RegistryValueCollection oValues, out string strMessage, out bool bResult)
        {
            // Reset the variable.
            bResult = false;
            // Every early return gives null, with bResult false and a message. The caller must not
            // use the returned collection unless bResult is true.
            strMessage = string.Empty;

            // check the event data
            string eventLogServerPath = "EventLog\\Server";
            // Event-log settings are checked first and, when complete, skip all storage checks.
            RegistryValue oRegValue = oValues.FindByPath(eventLogServerPath);

            if (oRegValue != null)
            {
                // A server value that is present but empty is an error, while a missing value
                // skips this block.
                if (oRegValue.Value == "")
                {
                    strMessage = LocalizationManager.GetString("WebService~Error.MissingServer");

                    return null;
                }
                else if (oValues.VerifySection("EventLog"))
                {
                    bResult = true;
                    // The submitted values are returned unmerged, so on this path only the
                    // event-log section is verified and no storage is opened.
                    return oValues;
                }
            }

            // The current machine values serve as the source of the current storage type and as
            // the base that the submitted values are merged into.
            RegistryValueCollection temporary = RegistryNodeCollection.Instance.GetMachineValues(true);
            string strTypeCurrent = null;
            string strTypeNew = null;

            // get the current storage
            try
            {
                // A failure to read the current type only records a message, and processing
                // continues with strTypeCurrent null.
                strTypeCurrent = BaseStorage.GetStorageType(temporary);
            }
            catch (MissingSettingException)
            {
                strMessage = LocalizationManager.GetString("WebService~Error.MissingStorageType");
            }
            catch (Exception ex)
            {
                strMessage = ex.Message;
            }

            // get the new storage
            try
            {
                strTypeNew = BaseStorage.GetStorageType(oValues);

                // An unknown new storage type ends the check at once. A missing one only records a
                // message and falls back to the current type below.
                if (!BaseStorage.CheckStorageType(strTypeNew))
                {
                    strMessage = LocalizationManager.GetString("WebService~Error.InvalidStorage");
                    return null;
                }
            }
            catch (MissingSettingException)
            {
                strMessage = LocalizationManager.GetString("WebService~Error.MissingStorageType");
            }
            catch (Exception ex)
            {
                strMessage = ex.Message;
            }

            // check new storage type and old storage type.
            bool fMatch = false;
            // The submitted values must pass VerifySection for the storage type in effect, which
            // is the new type if given and the current one otherwise. For example, no new type and
            // no current type gives MissingStorageType, and a new type whose section fails
            // VerifySection gives StorageTypeMismatch.
            if (strTypeNew != null)
            {
                fMatch = oValues.VerifySection(strTypeNew);
            }
            else
            {
                if (strTypeCurrent == null)
                {
                    strMessage = LocalizationManager.GetString("WebService~Error.MissingStorageType");
                    return null;
                }

                fMatch = oValues.VerifySection(strTypeCurrent);
            }
            if (!fMatch)
            {
                strMessage = LocalizationManager.GetString("WebService~Error.StorageTypeMismatch");
                return null;
            }

            // BaseStorage.GetStorage need all storage settings.
            temporary.Merge(oValues);

            try
            {
                // May add or set UseCO in the merged values before storage is opened, and any
                // exception it throws is ignored.
                CheckRoleAndCO(temporary);
            }
            catch
            {
                // stand alone mode does not need CO
            }

            // create the storage.
            IStorage pStorage = null;
            try
            {
                // The trial storage is opened with the caller's username-token credentials, as in
                // ProcessMessage, and any failure is reported as incomplete storage.
                UsernameToken token = RequestSoapContext.Current.IdentityToken as UsernameToken;
                ConnectAsId asId = new ConnectAsId();
                asId.usrName = token.Username;
                asId.usrPass = token.Password;
                pStorage = BaseStorage.GetStorage(temporary, asId);
            }
            catch (Exception)
            {
                strMessage = LocalizationManager.GetString("WebService~Error.IncompleteStorage");
                return null;
            }

            // validate the setup.
            try
            {
                // On success, messages left by the earlier type lookups are cleared. If
                // IsValidSetup returns false, the merged values are still returned with bResult
                // false and whatever message was recorded before, which may be empty.
                bResult = pStorage.IsValidSetup(temporary);
                if (bResult)
                {
                    // reset the strMessage;
                    strMessage = string.Empty;
                }
            }
            catch (Exception ex)
            {
                strMessage = ex.Message;
                return null;
            }

            return temporary;
        }

        /// <summary>
        /// Auto set RoleGroup and UseCO, COtype.
        /// </summary>
        /// <param name="oValues">Provisioning configuration information.</param>
        private void CheckRoleAndCO(RegistryValueCollection oValues)
        {
            // Throws if the storage type cannot be read, which CheckStorage ignores.
            string strStorage = BaseStorage.GetStorageType(oValues);
            string strRole = "Storage\\" + strStorage + "\\RoleGroup";
            string strContainter = BaseStorage.GetRegistryValue(strRole, oValues);
            // RoleGroup "0" leaves UseCO untouched. Any other returned value forces
            // Storage\<type>\UseCO to "1".
            if (strContainter == "0")
            {
                return;
            }

            strRole = "Storage\\" + strStorage + "\\UseCO";
            RegistryValue oRegValue = oValues.FindByPath(strRole);
            if (oRegValue == null)
            {
                // The value is added to the collection passed in, which in CheckStorage is the
                // merged set that SetSettings later saves.
                oRegValue = new RegistryValue(strRole, "1");
                oValues.Add(oRegValue);
                return;
            }
            else
            {
                if (oRegValue.Value == "1")
                {
                    return;
                }
                // An existing value other than "1" is overwritten in place.
                oRegValue.Value = "1";
            }
        }

        /// <summary>
        /// Verify the encryption algorithm.
        /// </summary>
        private void VerifyEncryptionAlg()
        {
            OperatingSystem os = System.Environment.OSVersion;
            // The algorithm comes from application settings. A missing, empty or unrecognized
            // value falls through to the unknown-algorithm error at the end.
            string strAlg = System.Configuration.ConfigurationManager.AppSettings[VALUE.CONFIG_ENCRYPTION];
            if (!string.IsNullOrEmpty(strAlg))
            {
                // string.Compare is case-sensitive here, so the setting must match the VALUE
                // constants exactly, including case.
                if (string.Compare(strAlg, VALUE.CONFIG_3DES) == 0)
                {
                    return;
                }
                else if (string.Compare(strAlg, VALUE.CONFIG_AES_256) == 0)
                {
                    // AES-256 is accepted only on an OS version at least
                    // VALUE.MAJOR_OS_VER.VALUE.MINOR_OS_VER. A higher major version passes
                    // whatever its minor, an equal major needs a minor of at least the minimum,
                    // and a lower major fails.
                    if (os.Version.Major > VALUE.MAJOR_OS_VER || (os.Version.Major == VALUE.MAJOR_OS_VER &&
                        os.Version.Minor >= VALUE.MINOR_OS_VER))
                    {
                        return;
                    }
                    else
                    {
                        // In ProcessMessage this exception becomes RESULT_ERROR_MSG with its short
                        // error text.
                        throw new RepositoryConfigurationException(
                            LocalizationManager.GetString("WebService~Error.Error_EncAlgNotAllowed"));
                    }
                }
            }

            // unknown algorithm
            throw new RepositoryConfigurationException(
                LocalizationManager.GetString("WebService~Error.Error_UnknownEncAlg"));
        }

        /// <summary>
        /// Add a log info to event list.
        /// </summary>
        /// <param name="type">The enum type of log item.</param>
        /// <param name="message">The message which may contain log info.</param>
        /// <param name="extraInfo">The extra info added to log item.</param>
        private void LogEvent(EventType type, ProcessMessageBase message, string extraInfo)
        {
            LogItemInfo oInfo = new LogItemInfo();
            oInfo.Application = message.ApplicationName;
            oInfo.User = message.ProvisionedUser;
            oInfo.ProvisioningAgent = message.ProvisioningAgent;
            oInfo.CommandGuid = message.Guid;
            try
            {
                // Both dates are expected as "yyyy-MM-dd HH:mm:ss.fff" followed by a literal Z,
                // and the null provider means the current culture is used. A null or unparsable
                // execute date is stored as VALUE.NO_DATE.
                oInfo.ExecuteDate = DateTime.ParseExact(message.ExecuteDate, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null);
            }
            catch
            {
                oInfo.ExecuteDate = VALUE.NO_DATE;
            }

            LogItem oItem = new LogItem();
            oItem.EventType = type;
            oItem.Info = oInfo;
            oItem.ExtraInfo = extraInfo;
            try
            {
                oItem.TimeStamp = DateTime.ParseExact(message.CreateDate, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null);
            }
            catch
            {
                // A missing or unparsable creation date falls back to the current UTC time, so
                // every log item gets a timestamp.
                oItem.TimeStamp = System.DateTime.UtcNow;
            }


            try
            {
                // A new logger is created for each event, and any failure is dropped so that
                // logging never changes the web method's response.
                IEventLogger oEventLogger = Dorvinor.Provisioning.EventLog.EventLogger.Create();
                oEventLogger.AddEvent(oItem);
            }
            catch (Exception)
            {
                // ignore the exception.
            }


        }

    }
}
