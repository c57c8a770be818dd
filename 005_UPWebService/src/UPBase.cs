using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Web.Services.Protocols;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;

namespace UPWebService
{

	//  Command identifiers
	public class UPBase
	{
		public UPBase()
		{
		}

		// "$SETTING"
		public const string TOKEN_SETTING = "$SETTING";
		// "People"
		public const string PEOPLE = "People";
		// "CN="
		public const string CN_EQ = "CN=";
		// ","
		public const string STR_COMMA = ",";
		// "add"
		public const string CMD_ADD = "add";
		// "delete"
		public const string CMD_DELCRED = "delete";
		// "modify"
		public const string CMD_MODIFY = "modify";
		// "extended"
		public const string CMD_DELUSER = "extended";
		// "search"
		public const string CMD_SEARCH = "search";
		// "extendedSearch"
		public const string CMD_EXTSEARCH = "extendedSearch";
		public const string CMD_CANCEL = "cancel";
		// "status
		public const string CMD_STATUS = "status";
		// "getSchema"
		public const string CMD_GETSCHEMA = "getSchema";
		public const string CMD_GETSTATUS = "getStatus";
		//  "getSetting"
		public const string CMD_GETSETTING = "getSetting";
		//  "setSetting"
		public const string CMD_SETSETTING = "setSetting";
		
		//  "errorLocation"
		public const string RESP_ERRORLOCATION = "errorLocation";
		//  "description"
		public const string RESP_DESCRIPTION = "description";
		//  "malformedRequest"
		public const string RESP_MALFORMED = "malformedRequest";
		//  "customError"
		public const string RESP_CUSTOMERROR = "customError";
		//  "urn:oasis:names:tc:SPML:1:0#"
		public const string RESP_COMMON = "urn:oasis:names:tc:SPML:1:0#";
		//  "Response"
		public const string RESP_RESPONSE = "Response";
		public const string RESP_RESULT = "result";
		//  "name"
		public const string RESP_NAME = "name";
		//  "provisioningGuid"
		public const string RESP_PROVIGUID = "provisioningGuid";
		// "Command: "
		public const string RESP_COMMAND = "Command: ";
		// "Error: "
		public const string RESP_ERROR = "Error: ";
		// "success"
		public const string RESP_SUCCESS = "success";
		// "unknown"
		public const string RESP_UNKNOWN = "unknown";
		//  "attributes"
		public const string RESP_ATTRIBUTES = "attributes";
		//  "attribute"
		public const string RESP_ATTRIBUTE = "attribute";
		//  "attr"
		public const string RESP_ATTR = "attr";
		public const string RESP_VALUE = "value";
		public const string RESP_SEARCHRESULT = "searchResultEntry";
		public const string RESP_IDENTIFIER = "identifier";
		public const string RESP_ID = "id";
		public const string RESP_TYPE = "type";
		public const string RESP_GUID = "GUID";
		//  "application"
		public const string RESP_APPLICATION = "application";

		//  "instruction"
		public const string RESP_INSTRUCTION = "instruction";
		//  "lastUsedDate"
		public const string RESP_LASTUSEDDATE = "lastUsedDate";
		//  "modifiedDate"
		public const string RESP_MODIFIEDDATE = "modifiedDate";
		//  "instructionType"
		public const string RESP_INSTRUCTIONTYPE = "instructionType";
		//  "status"
		public const string RESP_STATUS = "status";
		//  "applicationName"
		public const string RESP_APPLICATIONNAME = "applicationName";
		//  "createDate"
		public const string RESP_CREATEDATE = "createDate";
		//  "executeDate"
		public const string RESP_EXECUTEDATE = "executeDate";
		//  "provisioningAgent"
		public const string RESP_PROVISIONINGAGENT = "provisioningAgent";
		//  "provisionedUser"
		public const string RESP_PROVISIONEDUSER = "provisionedUser";
		//  "timeStamp"
		public const string RESP_TIMESTAMP = "timeStamp";
		//  "eventType"
		public const string RESP_EVENT_TYPE = "eventType";
		//  "errorMessage"
		public const string RESP_ERRORMESSAGE = "errorMessage";
		public const string RESP_EXTSEARCHRESULTS = "extendedSearchResults";
		public const string RESP_RESULTENTRY = "resultEntry";
		//  "subEntries"
		public const string RESP_SUBENTRIES = "subEntries";
		//  "subEntry"
		public const string RESP_SUBENTRY = "subEntry";
		//  "hasUserId"
		public const string RESP_HASUSERID = "hasUserId";
		//  "hasPassword"
		public const string RESP_HASPASSWORD = "hasPassword";
		//  "hasThirdField"
		public const string RESP_HASTHIRDFIELD = "hasThirdField";
		//  "hasFourthField"
		public const string RESP_HASFOURTHFIELD = "hasFourthField";
		//  "isSecurID"
		public const string RESP_ISSECURID = "isSecurID";
		//  "passKeyType"
		public const string RESP_PASSKEYTYPE = "passKeyType";
		//  "canceled"
		public const string RESP_CANCELED = "canceled";
		//  "noSuchRequest"
		public const string RESP_NO_SUCH_REQUEST = "noSuchRequest";
		//  "couldNotCancel"
		public const string RESP_COULD_NOT_CANCEL = "couldNotCancel";
		//  "cancelResult"
		public const string RESP_CANCELRESULT = "cancelResult";
		//  "statusResult"
		public const string RESP_STATUSRESULT = "statusResult";
		//  "registryXml"
		public const string RESP_REGISTRYXML = "registryXml";
		//  "registryData"
		public const string RESP_REGISTRYDATA = "registryData";

		//  "LastUsed"
		public const string KEY_LASTUSED = "LastUsed";
		//  "Modified"
		public const string KEY_MODIFIED = "Modified";
		//  "PROVISIONINGAGENT"
		public const string KEY_PROVISIONINGAGENT = "PROVISIONINGAGENT";
		//  "vGOConfigType"
		public const string KEY_STATUS = "vGOConfigType";
		//  "WseSecurityRole
		public const string WSE_SECURITY_ROLE = "WseSecurityRole";
		//  *
		public const string WSE_SECURITY_ALLOW_ALL = "*";

		public const string NAME_REQIDENTIFIER = "requestIdentifier";
		//  "requestID"
		public const string NAME_REQUESTID = "requestID";

		//  "//attr[@name='registryData']"
		public const string XPATH_REGISTRYDATA = "//attr[@name='registryData']";
		//  "//errorMessage"
		public const string XPATH_ERROR_MESSAGE = "//errorMessage";
		//  "//attr[@name='description']"
		public const string XPATH_ERROR_MESSAGE_SPML = "//attr[@name='description']";

		//  "applicationId"
		protected const string NAME_APPLICATIONID = "applicationId";
		// "catalog"
		protected const string NAME_CATALOG = "catalog";
		// "ConfigKey"
		protected const string NAME_CONFIGKEY = "ConfigKey";
		//  "creationTime"
		protected const string NAME_CREATIONTIME = "creationTime";
		// "criteria"
		protected const string NAME_CRITERIA = "criteria";
		//  "description"
		protected const string NAME_DESCRIPTION = "description";
		//  endDate
		protected const string CRITERIA_END_DATE = "endDate";
		//  eventType
		protected const string CRITERIA_EVENT_TYPE = "eventType";
		//  "executionTime"
		protected const string NAME_EXECUTIONTIME = "executionTime";
		//  startDate
		protected const string CRITERIA_START_DATE = "startDate";
		//  "filter"
		protected const string NAME_FILTER = "filter";
		//	"filters"
		protected const string NAME_FILTERS = "filters";
		//			"fourthField"
		protected const string NAME_FOURTHFIELD = "fourthField";
		//  "language"
		protected const string NAME_LANGUAGE = "language";
		//  "logon"
		protected const string NAME_LOGON = "logon";
		//  "name"
		protected const string NAME_NAME = "name";
		//  "objectclass"
		protected const string NAME_OBJECTCLASS = "objectclass";
		//  "operationIdentifier"
		protected const string NAME_OPEIDENTIFIER = "operationIdentifier";
		//				"operationID"
		protected const string NAME_OPERATIONID = "operationID";
		//  "operator"
		protected const string NAME_OPERATOR = "operator";
		//				"operationIDType"
		protected const string NAME_OPERIDTYPE = "operationIDType";
		//	"option"
		protected const string NAME_OPTION = "option";
		//	"options"
		protected const string NAME_OPTIONS = "options";
		//		"password"
		protected const string NAME_PASSWORD = "password";
		//  "providerIdentifier"
		protected const string NAME_PROIDENTIFIER = "providerIdentifier";
		//				"providerID"
		protected const string NAME_PROVIDERID = "providerID";
		//				"providerIDType"
		protected const string NAME_PROVIDTYPE = "providerIDType";
		//				"provisioningAgent"
		protected const string NAME_PROVISIONINGAGENT = "provisioningAgent";
		//	"ssoUserId"
		protected const string NAME_SSOUSERID = "ssoUserId";
		//	"substring"
		protected const string NAME_SUBSTRING = "substring";
		//	"substrings"
		protected const string NAME_SUBSTRINGS = "substrings";
		//			"thirdField"
		protected const string NAME_THIRDFIELD = "thirdField";
		//	"type"
		protected const string NAME_TYPE = "type";
		//  "use"
		protected const string NAME_USE = "use";
		//		"userId"
		protected const string NAME_USERID = "userId";
		//		"value"
		protected const string NAME_VALUE = "value";

		//  "Users"
		protected const string CATALOG_USERS = "Users";
		//  "Applications"
		protected const string CATALOG_APPLICATIONS = "Applications";
		//  "EventLog"
		protected const string CATALOG_EVENTLOG = "EventLog";
		//  "returnLogons"
		protected const string OPTION_RETURNLOGONS = "returnLogons";
		//  "returnInstructions"
		protected const string OPTION_RETURNINSTRUCTIONS = "returnInstructions";
		//  "true"
		protected const string OPTION_TRUE = "true";
		//  "false"
		protected const string OPTION_FALSE = "false";

		protected const int TIME_SEPARATORS_NUMBER = 6;

		protected const string KEY_INSTRUCTION_TYPE = "INSTRUCTIONTYPE";

		/// <summary>
		/// Appends the stack trace of an exception to the given string builder 
		/// for debugging purposes.  ONLY enabled if a debug build of this assembly.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DbgAddStackInfo(Exception e, StringBuilder sb)
		{
			if (e != null && e.StackTrace != null && sb != null )
			{
				sb.Append(Environment.NewLine);
				sb.Append(e.StackTrace);
			}
		}

		/// <summary>
		/// Prefers an errorMessage element anywhere in the document and falls back to an attr named
		/// description. Returns an empty string, never null, when neither is there.
		/// </summary>
		public static string GetErrorMessage(System.Xml.XmlDocument doc)
		{
			System.Xml.XmlNode errorMessageNode = doc.SelectSingleNode(XPATH_ERROR_MESSAGE);
			if ( errorMessageNode != null )
			{
				return errorMessageNode.InnerText;
			}
			else
			{
        errorMessageNode = doc.SelectSingleNode(XPATH_ERROR_MESSAGE_SPML);
        if (errorMessageNode != null)
        {
          return errorMessageNode.InnerText;
        }
			}
			return "";
		}

		/// <summary>
		/// Never returns null; a missing storage is turned into a configuration error naming the
		/// StorageType setting.
		/// </summary>
		public static IStorage GetStorageUP(ConnectAsId asId)
		{
			IStorage stor = BaseStorage.GetStorage(asId);
			if (stor == null)
			{
				throw new RepositoryConfigurationException("Missing or invalid setting: StorageType");
			}
			return stor;
		}

		public static string AdjustUserPath(string strUserPath)
		{
			return BaseStorage.AdjustUserPath(strUserPath);
		}

		///<summary>
		///Make an SPML-compliant error string from an exception 
		///</summary>
		public static string Error(Exception e)
		{
			StringBuilder strbld = new StringBuilder();
			ProcessException(e, strbld);
			return strbld.ToString();
		}

		///<summary>
		///Make an SPML-compliant error string from an exception  
		///</summary>
		public static string ShortError(Exception e)
		{
			string result = RESP_ERROR;
			if (e != null)
			{
				result += e.Message;
			}
			return result;
		}

		/// <summary>
		/// Writes the exception and then, recursively, each inner exception. For an
		/// InvalidOperationException "a" wrapping an ArgumentException "b" the text is
		/// "System.InvalidOperationException: a ---&gt; System.ArgumentException: b", a newline,
		/// then "--- End of Inner Exception ---".
		/// </summary>
		private static void ProcessException(Exception e, StringBuilder sb)
		{
			if (e != null)
			{
				if( e is WebException )
				{
					WebException wexc = e as WebException;
					if ( wexc.Response != null )
					{   
						WebResponse wr = wexc.Response;
						string errorMsg = wexc.Message;
						// The server's response body is appended to the message, so the error text
						// carries whatever the remote side sent back.
						Stream respStream = wr.GetResponseStream();
						if (respStream.CanRead)
						{
							StreamReader sr = new StreamReader(respStream, Encoding.UTF8);
							string responseDetails = sr.ReadToEnd();
							sb.Append("Web Exception Occured: " + errorMsg + " : " + responseDetails);
						}
						else
						{
							sb.Append("Web Exception Occured: " + errorMsg);
						}
						wr.Close();
					}
					else
					{
						// With no response, ToString gives the type, the message and the stack.
						// The message is then appended again below.
						sb.Append("Web Exception Occured: " + e.ToString());	// Will include stack trace
					}
				} 
				else if( e is SoapException )
				{
					SoapException exc = e as SoapException;
					sb.Append("System.Web.Services.Protocols.SoapException:");
					sb.Append(Environment.NewLine);
					// The SOAP fault code goes on its own line, before the message text.
					sb.Append("SOAP-Fault code: " + exc.Code.ToString());
					sb.Append(Environment.NewLine);
					sb.Append("Message: ");
				}
				else
				{
					sb.Append(e.GetType().FullName);
					sb.Append(": ");
				}
				sb.Append(e.Message);
				if( e.InnerException != null )
				{
					sb.Append(" ---> ");
					ProcessException(e.InnerException, sb);
					sb.Append(Environment.NewLine);
					sb.Append("--- End of Inner Exception ---");
				}
			}
		}

    /// <summary>
    /// Maps access bits 16 to 19 onto commands in bit order; other bits are ignored. For example
    /// 0x00050000 yields add then delete, and 0 yields an empty list.
    /// </summary>
    public static ArrayList SecurityAccessToCommand(uint nAccess)
    {
      ArrayList arrCommands = new ArrayList();

      if ((nAccess & 0x00010000) == 0x00010000) // 0000 0000 0000 0001 0000 0000 0000 0000
      {
        arrCommands.Add(CMD_ADD);
      }
      if ((nAccess & 0x00020000) == 0x00020000) // 0000 0000 0000 0010 0000 0000 0000 0000
      {
        arrCommands.Add(CMD_MODIFY);
      }
      if ((nAccess & 0x00040000) == 0x00040000) // 0000 0000 0000 0100 0000 0000 0000 0000
      {
        arrCommands.Add(CMD_DELCRED);
      }
      if ((nAccess & 0x00080000) == 0x00080000) // 0000 0000 0000 1000 0000 0000 0000 0000
      {
        arrCommands.Add(CMD_DELUSER);
      }
      return arrCommands;
    }

    
	}


	///<summary>
	///This class serves as a base class for all of the *ProcessMessage classes
	///</summary>
	public class ProcessMessageBase : UPBase
	{
		//xpath expression - select all attributes inside of an attributes node
		private const String strXpath = @"*/attributes/attr";

		///<summary>
		///This is the generic constructor for this class
		///It sets the command to an empty string and creates a new SSOData message
		///</summary>
		public ProcessMessageBase()
		{
			strCommand = "";
			ssoMsg = new SSOData();
			strRoot = "";
		}

		///<summary>
		///This is the properties constructor for this class
		///It sets the command to the "cmd" argument and the guid to the "guid" argument
		///</summary>
		public ProcessMessageBase(String strCommand, String strGuid)
		{
			this.strCommand = strCommand;

			this.strGuid = strGuid;

			this.ssoMsg = new SSOData(new Guid(strGuid));
			this.strRoot = "";

		}


		///<summary>
		///This method parses the "strRequest" argument for the different "name" attribute values
		///and then check for duplicates and empty strings.  Any leftover attributes are added to 
		///the SSOData message
		///</summary>
		public virtual void ParseNameAttribute(String strRequest)
		{
			String strAttr = String.Empty;
			String strAttrName = String.Empty;

			// The catch below wraps every failure in this block, including the MalformedExceptions
			// thrown inside it. Callers therefore see an "XmlDoc problem" exception whose inner
			// exception holds the specific cause.
			try
			{
				// Load the XML into a document
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(strRequest);
				// strRoot is set before anything can fail, so the error messages below can name
				// the request type.
				this.strRoot = doc.DocumentElement.Name;

				XPathNavigator navigator = doc.CreateNavigator();
				// The relative path starts from the document node, so it matches attributes/attr
				// under the root element only.
				XPathExpression expression = navigator.Compile(strXpath);

				if (expression.ReturnType == XPathResultType.Error)
				{
					throw new MalformedException("PathExpression Error:" + this.strRoot + @":*/attributes/attr", GetMalformedDescription(""));
				}

				if (expression.ReturnType == XPathResultType.NodeSet)
				{
					XPathNodeIterator iterator = navigator.Select(expression);

					while (iterator.MoveNext())
					{
						strAttr = iterator.Current.Value;
						strAttrName = iterator.Current.GetAttribute("name", String.Empty);

						// Duplicate message throw an exception
						if (ssoMsg.Contains(strAttrName))
						{
							throw new MalformedException("Duplicate attribute name:" + this.strRoot + ":" + strAttrName, GetMalformedDescription(""));
						}

						// The user id is taken from the name as sent, before any mapping;
						// ssoUserId has no entry in the map.
						if (strAttrName == NAME_SSOUSERID)
						{
							this.strUserId = strAttr;
						}

						//Create mapped attribute name if one exists
						foreach (String[] szMap in m_arrMessageMap)
						{
							if (strAttrName == szMap[0])
							{
								strAttrName = szMap[1];
								break;
							}
						}

						// Check for empty execution time
						if (strAttrName == "EXECUTIONTIME")
						{
							// An empty execution time means "now". It is filled with the current
							// UTC time in the same format CheckTime accepts, so CheckRequest later
							// sees a value.
							if (strAttr.Length == 0)
							{
								// Default to the current UTC time
								strAttr = System.DateTime.UtcNow.ToString("yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'");
							}
							else // It is not empty, so check it
							{
								try
								{
									this.CheckTime(strAttr);
								}
								catch (Exception e)
								{
									throw new MalformedException("Bad execution time:executionTime" + strAttr, GetMalformedDescription(""), e);
								}
							}
						}

						// Unlike execution time, an empty creation time has no default; it fails
						// CheckTime and the request is rejected.
						if (strAttrName == "CREATIONTIME")
						{
							try
							{
								this.CheckTime(strAttr);
							}
							catch (Exception e)
							{
								throw new MalformedException("Bad creation time:creationTime" + strAttr, GetMalformedDescription(""), e);
							}
						}

						ssoMsg.Add(strAttrName, strAttr);
					}
				}
			}
			catch (Exception e)
			{
				throw new MalformedException("XmlDoc problem:" + this.strRoot, GetMalformedDescription(""), e);
			}
		}

		///<summary>
		///The Command to be performed by this agent
		///</summary>
		public String Command
		{
			get
			{
				return strCommand;
			}
			set
			{
				strCommand = value;
			}
		}

		public virtual Dorvinor.Provisioning.EventLog.EventType Type
		{
			get
			{
				return Dorvinor.Provisioning.EventLog.EventType.Unknown;
			}
		}

		///<summary>
		///The Globally unique Id that the client application assigns to correlate future calls
		///</summary>
		public String Guid
		{
			get
			{
				return strGuid;
			}
			set
			{
				strGuid = value;
			}
		}

		public String ApplicationName
		{
			get
			{
                if (ssoMsg.Contains(NAME_CONFIGKEY))
                {
                    return ssoMsg.GetString(NAME_CONFIGKEY);
                }
                else
                {
                    return null;
                }
			}
		}
		///<summary>
		/// Supplies the application-level identifier of the provisioned user. 
		///</summary>
		public String ProvisionedUser
		{
			get
			{
				return strUserId;
			}
		}

		public String CreateDate
		{
			get
			{
                if (ssoMsg.Contains("CREATIONTIME"))
                {
                    return ssoMsg.GetString("CREATIONTIME");
                }
                else
                {
                    return null;
                }
			}
		}

		///<summary>
		///Specifies the time that the Password Agent should execute the operation.
		///</summary>
		public String ExecuteDate
		{
			get
			{
                if (ssoMsg.Contains("EXECUTIONTIME"))
                {
                    return ssoMsg.GetString("EXECUTIONTIME");
                }
                else
                {
                    return null;
                }
			}
		}

		///<summary>
		///Provide an infomational string about the provisioning agent.
		///</summary>
		public String ProvisioningAgent
		{
			get
			{
                if (ssoMsg.Contains(KEY_PROVISIONINGAGENT))
                {
                    return ssoMsg.GetString(KEY_PROVISIONINGAGENT);
                }
                else
                {
                    return null;
                }
			}
		}

		///<summary>
		///This is a virtual method that is to be overwritten in any child classes
		///</summary>
		public virtual void ProcessRequest(IStorage iStor)
		{
		}

		///<summary>
		///This method is called to validate that certain fields exist within the SPML request
		///</summary>
		public virtual void CheckRequest()
		{
			// Check to see if the request is malformed
			String strtmp = this.strRoot + " missed:";
			bool error = false;

			if (!ssoMsg.Contains(NAME_SSOUSERID) || ssoMsg[NAME_SSOUSERID] == String.Empty)
			{
				error = true;
				strtmp += " ssoUserId";
			}
			if (!ssoMsg.Contains(NAME_CONFIGKEY) || ssoMsg[NAME_CONFIGKEY] == String.Empty)
			{
				error = true;
				strtmp += " applicationId";
			}
			if (!ssoMsg.Contains(KEY_PROVISIONINGAGENT) || ssoMsg[KEY_PROVISIONINGAGENT] == String.Empty)
			{
				error = true;
				strtmp += " PROVISIONINGAGENT";
			}
			if (!ssoMsg.Contains("EXECUTIONTIME") || ssoMsg["EXECUTIONTIME"] == String.Empty)
			{
				error = true;
				strtmp += " EXECUTIONTIME";
			}
			if (!ssoMsg.Contains("CREATIONTIME") || ssoMsg["CREATIONTIME"] == String.Empty)
			{
				error = true;
				strtmp += " CREATIONTIME";
			}

			if (error)
			{
				throw new MalformedException(strtmp, GetMalformedDescription(""));
			}
		}

		///<summary>
		///Private method to check to see if a given time was specified in UTC
		///</summary>
		private void CheckTime(String strTime)
		{
			// Check to see if it is a valid date
			// only UTC time is acceptable
			try
			{
                                System.DateTime.ParseExact(strTime, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null);
			}
			catch
			{
				// Any parse failure, whatever its type, becomes a MalformedException carrying the
				// rejected text.
				throw new MalformedException("None UTC time:" + strTime, GetMalformedDescription(""));
			}
		}


		///<summary>
		///Protected method to create a new XmlDocument and add a declaration node onto it
		///</summary>
		protected XmlDocument CreateXmlDoc()
		{
			XmlDocument doc = new XmlDocument();
			XmlNode decl = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
			doc.AppendChild(decl);
			XmlDeclaration xmldecl = (XmlDeclaration)doc.FirstChild;
			xmldecl.Encoding = "UTF-8";
			return doc;
		}

		///<summary>
		///This method creates a response for a "success" return
		///</summary>
		public virtual String CreateXmlResponseSuccess(String strRespMsg)
		{
			string strCommand = this.Command;
			string strguid = this.Guid;
			XmlDocument respDoc = CreateXmlDoc();

			string strtmp = RESP_COMMAND + strCommand;
			string strnode = strCommand + RESP_RESPONSE;
			XmlElement xmlele = respDoc.CreateElement(strnode);
			string strresult = RESP_COMMON + RESP_SUCCESS;
			xmlele.SetAttribute(RESP_RESULT, strresult);
			XmlNode node = respDoc.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTRIBUTES);
			node = node.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTR);
			string strAttr = RESP_PROVIGUID;
			strtmp = strguid;
			xmlele.SetAttribute("name", strAttr);
			node = node.AppendChild(xmlele);

			xmlele = respDoc.CreateElement("value");
			xmlele.InnerText = strtmp;
			node = node.AppendChild(xmlele);

      return respDoc.InnerXml;
    }

		///<summary>
		///This method creates an "success" response message
		///</summary>
		public String CreateXmlResponseSuccessAttr(String strRespMsg, String strAttrName)
		{
			string strCommand = this.Command;
			string strguid = this.Guid;
			XmlDocument respDoc = CreateXmlDoc();

			string strTmp1 = RESP_COMMAND + strCommand;
			string strTmp2 = strCommand + RESP_RESPONSE;
			XmlElement xmlele = respDoc.CreateElement(strTmp2);
			string strResultStr = RESP_COMMON + RESP_SUCCESS;
			xmlele.SetAttribute(RESP_RESULT, strResultStr);
			XmlNode node = respDoc.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTRIBUTES);
			XmlNode node1 = node.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTR);
			xmlele.SetAttribute("name", RESP_PROVIGUID);
			XmlNode node2 = node1.AppendChild(xmlele);

			xmlele = respDoc.CreateElement("value");
			xmlele.InnerText = strguid;
			node2.AppendChild(xmlele);

			if (strRespMsg != String.Empty)
			{
				xmlele = respDoc.CreateElement(RESP_ATTR);
				xmlele.SetAttribute("name", strAttrName);
				node2 = node1.AppendChild(xmlele);

				xmlele = respDoc.CreateElement("value");
				xmlele.InnerText = strRespMsg;
				node2.AppendChild(xmlele);
			}

 		  return respDoc.InnerXml;
		}

		///<summary>
		///This method creates an "malformedRequest" response message
		///</summary>
		public virtual String CreateXmlResponseMalformed(String strRespMsg)
		{
			string strCommand = this.Command;
			string strguid = this.Guid;
			XmlDocument respDoc = CreateXmlDoc();

			string strTmp1 = RESP_COMMAND + strCommand;
			string strTmp2 = strCommand + RESP_RESPONSE;
			XmlElement xmlele = respDoc.CreateElement(strTmp2);
			string strResultStr = RESP_COMMON + RESP_MALFORMED;
			xmlele.SetAttribute(RESP_RESULT, strResultStr);
			XmlNode node = respDoc.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTRIBUTES);
			node = node.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTR);
			string strAttr = RESP_ERRORLOCATION;
			strTmp1 = strRespMsg;
			xmlele.SetAttribute("name", strAttr);
			node = node.AppendChild(xmlele);

			xmlele = respDoc.CreateElement("value");
			xmlele.InnerText = strTmp1;
			node = node.AppendChild(xmlele);

			return respDoc.InnerXml;
		}

		///<summary>
		///This method creates an "customError" response message
		///</summary>
		public virtual String CreateXmlResponseError(String strRespMsg)
		{
			string strCommand = this.Command;
			string strguid = this.Guid;
			XmlDocument respDoc = CreateXmlDoc();

			string strTmp1 = RESP_COMMAND + strCommand;
			string strTmp2 = strCommand + RESP_RESPONSE;
			XmlElement xmlele = respDoc.CreateElement(strTmp2);
			string strResultStr = RESP_COMMON + RESP_CUSTOMERROR;
			xmlele.SetAttribute(RESP_RESULT, strResultStr);
			XmlNode node = respDoc.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTRIBUTES);
			node = node.AppendChild(xmlele);
			XmlNode attrsNode = node;
			xmlele = respDoc.CreateElement(RESP_ATTR);
			string strAttr = RESP_PROVIGUID;
			strTmp1 = strguid;
			xmlele.SetAttribute("name", strAttr);
			node = attrsNode.AppendChild(xmlele);

			xmlele = respDoc.CreateElement("value");
			xmlele.InnerText = strTmp1;
			node = node.AppendChild(xmlele);

			xmlele = respDoc.CreateElement(RESP_ATTR);
			xmlele.SetAttribute("name", RESP_DESCRIPTION);
			node = attrsNode.AppendChild(xmlele);

			xmlele = respDoc.CreateElement("value");
			xmlele.InnerText = strRespMsg;
			node = node.AppendChild(xmlele);

      return respDoc.InnerXml;
		}

		/// <summary>
		/// For an add, the fields sent must equal exactly the fields the application defines. A
		/// missing field fails just as an extra one does.
		/// </summary>
		protected bool CheckAppFieldsForAdd(Application app)
		{
            if (ssoMsg.Contains("USERID") && !app.HasUserId)
            {
                return false;
            }
            if (!ssoMsg.Contains("USERID") && app.HasUserId)
            {
                return false;
            }
            if (ssoMsg.Contains("PASSWORD") && !app.HasPassword)
            {
                return false;
            }
            if (!ssoMsg.Contains("PASSWORD") && app.HasPassword)
            {
                return false;
            }
            if (ssoMsg.Contains("THIRDFIELD") && !app.HasThirdField)
            {
                return false;
            }
            if (!ssoMsg.Contains("THIRDFIELD") && app.HasThirdField)
            {
                return false;
            }
            if (ssoMsg.Contains("FOURTHFIELD") && !app.HasFourthField)
            {
                return false;
            }
            if (!ssoMsg.Contains("FOURTHFIELD") && app.HasFourthField)
            {
                return false;
            }
			return true;
		}

		/// <summary>
		/// For a modify, only the fields sent must be defined by the application; leaving a defined
		/// field out is allowed.
		/// </summary>
		protected bool CheckAppFieldsForModify(Application app)
		{
            if (ssoMsg.Contains("USERID") && !app.HasUserId)
            {
                return false;
            }
            if (ssoMsg.Contains("PASSWORD") && !app.HasPassword)
            {
                return false;
            }
            if (ssoMsg.Contains("THIRDFIELD") && !app.HasThirdField)
            {
                return false;
            }
            if (ssoMsg.Contains("FOURTHFIELD") && !app.HasFourthField)
            {
                return false;
            }

			return true;
		}

		/// <summary>
		/// The text is fixed; msg does not affect it.
		/// </summary>
		protected String GetMalformedDescription(string msg)
		{
			return "Request is malformed";
		}

		protected String GetWebSrvDescription(string msg)
		{
			return " Request is rejected by storage..";
		}

		/// <summary>
		/// Reads eight little-endian UInt16 values, 16 bytes in all: year, month, day of week
		/// (skipped), day, hour, minute, second, milliseconds. A shorter buffer throws
		/// EndOfStreamException, and out-of-range parts make the DateTime constructor throw.
		/// </summary>
		protected string GetDateFromSystemTimeBuf(byte[] buffer)
		{
			using (MemoryStream mem = new MemoryStream(buffer))
			{
				BinaryReader reader = new System.IO.BinaryReader(mem);

				int nYear = reader.ReadUInt16();
				int nMonth = reader.ReadUInt16();
				/* day of the week not used*/ reader.ReadUInt16();
				int nDay = reader.ReadUInt16();
				int nHour = reader.ReadUInt16();
				int nMinute = reader.ReadUInt16();
				int nSec = reader.ReadUInt16();
				int nMilisec = reader.ReadUInt16();

				DateTime logDate = new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSec, nMilisec);
				// The "u" format prints the values as they are, with no time-zone conversion, and
				// drops the milliseconds, as in "yyyy-MM-dd HH:mm:ssZ".
				return logDate.ToString("u");
			}
		}

		///<summary>
		///This is the command belonging to this class
		///</summary>
		protected String strCommand;

		///<summary>
		///This is the Globally unique identifier for this request
		///</summary>
		protected String strGuid;

		///<summary>
		///This is the SSOData message object that holds strings
		///</summary>
		protected SSOData ssoMsg;

		///<summary>
		///This is the userId of the request being currently worked on
		///</summary>
		protected String strUserId;

		///<summary>
		///This is included/held for log purposes only
		///</summary>
		protected String strRoot;

		///<summary>
		///This maps the name attributes to their values in the SSO Message object
		///</summary>
		protected String[][] m_arrMessageMap =	new String[][]{
					new String[]{NAME_APPLICATIONID, NAME_CONFIGKEY}, 
					new String[]{NAME_CREATIONTIME, "CREATIONTIME"}, 
					new String[]{NAME_DESCRIPTION, "DESCRIPTION"}, 
					new String[]{NAME_EXECUTIONTIME, "EXECUTIONTIME"}, 
					new String[]{NAME_FOURTHFIELD, NAME_FOURTHFIELD.ToUpper()}, 
					new String[]{NAME_PASSWORD, NAME_PASSWORD.ToUpper()}, 
					new String[]{NAME_PROVISIONINGAGENT, "PROVISIONINGAGENT"}, 
					new String[]{NAME_THIRDFIELD, NAME_THIRDFIELD.ToUpper()}, 
					new String[]{NAME_USERID, NAME_USERID.ToUpper()} 
																	};

	}
}
