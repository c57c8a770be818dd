/*
 * Builds SPML-style XML request strings by token substitution, sends them through a WSE 3 web
 * service proxy, and turns the XML replies into WebResult objects. Every public operation follows
 * the same path: fill a constant template by replacing $-tokens with values, get a freshly
 * configured proxy from GetWebService, dispatch it through InvokeWebService by OPERATION, load the
 * reply into an XmlDocument, and check GetErrorMessage before reading any data. Search replies are
 * walked by XPath over resultEntry nodes, and user entries are filled in by AddLogons and
 * AddInstructions. The only instance state is the logon given to the constructor, whose username
 * and password go into every proxy's security policy, while the security mode, certificate subject
 * and token lifetime are read from application settings on each call.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Tokens;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning
{
    /// <summary>
    /// Holds one console logon and exposes the provisioning calls. No proxy, request or reply is
    /// kept between calls: each public method builds its own proxy and its own XmlDocument, so no
    /// call depends on another having run first.
    /// </summary>
    public class WebServiceProxy
    {
        /// <summary>
        /// The logon is kept for the life of the object and read each time GetWebService builds a
        /// proxy. A bad logon therefore surfaces at the first web call rather than here.
        /// </summary>
        public WebServiceProxy( ConsoleLogon logon )
        {
            m_oLogon = logon;
        }


        #region public methods

        /// <summary>
        /// Sends an addRequest for one credential. Four attributes are always sent, in this order:
        /// ssoUserId, applicationId, creationTime stamped with the current UTC time, and
        /// executionTime from the caller. Description, userId, password, thirdField and fourthField
        /// are appended only when non-null and non-empty, so null or "" leaves that attribute out
        /// of the request rather than sending an empty value. Returns a WebResult built from the
        /// reply's error text when there is any, otherwise WebResult(true).
        /// </summary>
        public WebResult AddCredential( string ssoUserId, string applicationName,
            string desc, string userId, string password, string thirdField, string fourthField,
            DateTime executeTime
            )
        {
            // Attributes build up as a flat string of <attr name="..."><value>...</value></attr>
            // fragments. In each fragment $NAME is filled first and then $VALUE, so the fixed name
            // is in place before the caller's escaped text goes in.
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( ssoUserId ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_APP_ID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( applicationName ) );
            // The pattern quotes '-', ':' and 'Z' as literals, so the separators do not change
            // with the culture and the text always has the form yyyy-MM-dd HH:mm:ss.fffZ. Taking
            // DateTime.UtcNow makes creationTime a real UTC clock reading.
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, DateTime.UtcNow.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )
                );
            // executeTime uses the same pattern but is not converted. The Z is written whatever
            // the DateTime's Kind is, so a local value goes out with its local clock fields.
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_EXECUTE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            // The optional fields are each skipped on null or empty, so an empty string sends
            // nothing for that field rather than an empty value.
            if ((desc != null) && (desc != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_DESCRIPTION ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( desc ) );
            }
            if ((userId != null) && (userId != ""))
            {
                // The literal "userId" is the same text as NAME_USERID.
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, "userId" ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( userId ) );
            }
            if ((password != null) && (password != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_PASSWORD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( password ) );
            }
            if ((thirdField != null) && (thirdField != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_THIRD_FIELD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( thirdField ) );
            }
            if ((fourthField != null) && (fourthField != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_FOURTH_FIELD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( fourthField ) );
            }
            
            // The attribute string replaces $ATTRIBS, which the template places after its fixed
            // objectclass and provisioningAgent attributes.
            string strParameters = XML_ADD_REQUEST.Replace( TOKEN_ATTRIBUTES, strAttributes );
            // A new proxy is built for this one call. If the call throws, InvokeWebService aborts
            // the proxy and rethrows, so the caller of AddCredential gets the exception instead of
            // a WebResult.
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.ADD_CREDENTIAL, strParameters );

            XmlDocument doc = new XmlDocument();
            // LoadXml throws XmlException on any reply that is not well-formed XML, including an
            // empty string.
            doc.LoadXml( strResult );

            // Any non-empty error text makes the result a failure. An errorMessage element with no
            // text also yields "" and is treated as success.
            string strError = GetErrorMessage( doc );
            if (strError != "")
            {
                return new WebResult( strError );
            }
            return new WebResult( true );
        }
        /// <summary>
        /// Builds the same attribute list as AddCredential, with the same omission rules for empty
        /// optional fields, but wraps it in modifyRequest and dispatches MODIFY_CREDENTIAL. Because
        /// empty fields are dropped, a modify only carries the fields that were given non-empty
        /// text.
        /// </summary>
        public WebResult ModifyCredential( string ssoUserId, string applicationName,
            string desc, string userId, string password, string thirdField, string fourthField,
            DateTime executeTime
            )
        {
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( ssoUserId ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_APP_ID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( applicationName ) );
            // creationTime is the moment of sending in UTC, not the caller's executeTime.
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, DateTime.UtcNow.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )
                );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_EXECUTE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            if ((desc != null) && (desc != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_DESCRIPTION ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( desc ) );
            }
            if ((userId != null) && (userId != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, "userId" ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( userId ) );
            }
            if ((password != null) && (password != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_PASSWORD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( password ) );
            }
            if ((thirdField != null) && (thirdField != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_THIRD_FIELD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( thirdField ) );
            }
            if ((fourthField != null) && (fourthField != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_FOURTH_FIELD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( fourthField ) );
            }
            
            // Only the template and the OPERATION differ from AddCredential. The reply handling is
            // identical.
            string strParameters = XML_MODIFY_REQUEST.Replace( TOKEN_ATTRIBUTES, strAttributes );
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.MODIFY_CREDENTIAL, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }
            return new WebResult( true );
        }
        /// <summary>
        /// Deletes one logon by sending a deleteRequest with the four fixed attributes, ssoUserId,
        /// applicationId, creationTime and executionTime, plus an optional userId. The userId
        /// attribute is left out only when strUserID is exactly the empty string.
        /// </summary>
        public WebResult DeleteLogon( string strSSOUser, string strAppName, string strUserID,
            DateTime executeTime )
        {
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( strSSOUser ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_APP_ID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( strAppName ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, DateTime.UtcNow.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )
                );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_EXECUTE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            // This overload sends no description, password or extra fields, only the optional
            // userId.
            if (strUserID != "")
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, "userId" ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( strUserID ) );
            }

            // Both DeleteLogon overloads use the deleteRequest template and the DELETE_CREDENTIAL
            // operation.
            string strParameters = XML_DELETE_REQUEST.Replace( TOKEN_ATTRIBUTES, strAttributes );
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.DELETE_CREDENTIAL, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }
            return new WebResult( true );
        }
        /// <summary>
        /// Overload of DeleteLogon that also sends password, thirdField and fourthField, each only
        /// when non-null and non-empty. As in the shorter overload, userId is skipped only on an
        /// exact empty string, and no description attribute is ever sent.
        /// </summary>
        public WebResult DeleteLogon( string strSSOUser, string strAppName, string strUserID,
            string password, string thirdField, string fourthField, DateTime executeTime )
        {
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( strSSOUser ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_APP_ID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( strAppName ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, DateTime.UtcNow.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )
                );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_EXECUTE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            if (strUserID != "")
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, "userId" ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( strUserID ) );
            }
            if ((password != null) && (password != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_PASSWORD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( password ) );
            }
            if ((thirdField != null) && (thirdField != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_THIRD_FIELD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( thirdField ) );
            }
            if ((fourthField != null) && (fourthField != ""))
            {
                strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_FOURTH_FIELD ).Replace(
                    TOKEN_VALUE, AdminFrame.EscapeHtmlString( fourthField ) );
            }
            
            string strParameters = XML_DELETE_REQUEST.Replace( TOKEN_ATTRIBUTES, strAttributes );
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.DELETE_CREDENTIAL, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }
            return new WebResult( true );
        }
        /// <summary>
        /// Deletes a whole user through an extendedRequest whose operationIdentifier names the
        /// delete operation. Only ssoUserId, creationTime (current UTC) and executionTime are sent.
        /// Unlike the credential methods there is no applicationId attribute and there are no
        /// optional fields.
        /// </summary>
        public WebResult DeleteUser( string strUser,
            DateTime executeTime )
        {
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
               TOKEN_VALUE, AdminFrame.EscapeHtmlString( strUser ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, DateTime.UtcNow.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )
                );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_EXECUTE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            // XML_DELETE_USER_REQUEST has the same $ATTRIBS slot as the other templates, after the
            // fixed attributes.
            string strParameters = XML_DELETE_USER_REQUEST.Replace( TOKEN_ATTRIBUTES, strAttributes );
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.DELETE_USER, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }
            return new WebResult(true);
        }
        /// <summary>
        /// Cancels a queued request identified by strGuid. Here creationTime carries the caller's
        /// executeTime rather than the current UTC time, and no executionTime attribute is sent, so
        /// the request has just ssoUserId and creationTime beside the fixed attributes.
        /// </summary>
        public WebResult CancelRequest( string strSSOUser, string strGuid, DateTime executeTime )
        {
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( strSSOUser ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            // $GUID is replaced before $ATTRIBS. If the order were reversed, the text $GUID inside
            // a user id would be inserted first and then substituted as well.
            string strParameters = XML_CANCEL_REQUEST.Replace( TOKEN_GUID, strGuid );
            strParameters = strParameters.Replace( TOKEN_ATTRIBUTES, strAttributes );

            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.CANCEL_REQUEST, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if (strError != "")
            {
                return new WebResult (strError);
            }
            return new WebResult(true);
        }
        /// <summary>
        /// Asks for the status of a request by GUID. The body is built from the same template and
        /// with the same two attributes as CancelRequest; only the OPERATION passed to
        /// InvokeWebService differs. After the error check, a non-success result message becomes
        /// the failure text; otherwise the whole reply document goes to Status.ProcessResponse and
        /// the filled Status is returned.
        /// </summary>
        public WebResult StatusRequest( string strSSOUser, string strGuid, DateTime executeTime )
        {
            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_SSO_USERID ).Replace(
                TOKEN_VALUE, AdminFrame.EscapeHtmlString( strSSOUser ) );
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_CREATE_TIME ).Replace(
                TOKEN_VALUE, executeTime.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" ) );

            string strParameters = XML_CANCEL_REQUEST.Replace( TOKEN_GUID, strGuid );
            strParameters = strParameters.Replace( TOKEN_ATTRIBUTES, strAttributes );

            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.STATUS_REQUEST, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if (strError != "")
            {
                return new WebResult( strError );
            }

            // This check runs only after GetErrorMessage, so an explicit error message takes
            // priority over the result attribute.
            string strNoSuchRecord = GetNoSuchRecordMessage( doc );
            if (strNoSuchRecord != "")
            {
                return new WebResult (strNoSuchRecord);
            }

            // Status reads what it needs from the reply itself; this method does no further XPath
            // work.
            Status oStatus = new Status();
            oStatus.ProcessResponse( doc );
            return new WebResult (oStatus);
        }
        /// <summary>
        /// This overload has no filter. The null user id makes the other overload send no filters
        /// element at all.
        /// </summary>
        public WebResult GetApplicationList()
        {
            return GetApplicationList( null );
        }
        /// <summary>
        /// Searches the Applications catalog and maps each resultEntry to an Application. A
        /// non-empty strUserId restricts the search with a single userId filter using an equal
        /// match; otherwise the search is unfiltered.
        /// </summary>
        public WebResult GetApplicationList( string strUserId )
        {
            string strFilters = "";

            if ((strUserId != null) && (strUserId != ""))
            {
                // The tokens are filled as $CRITERIA, then $VALUE, then $OPERATOR, and the single
                // filter is then wrapped in <filters>. For user id u1 the result is
                // <filters><filter criteria="userId" operator="equal">u1</filter></filters>, with
                // the escaped id as the element text.
                strFilters = XML_FILTER.Replace( TOKEN_CRITERIA, CRITERIA_USERID );
                strFilters = strFilters.Replace( TOKEN_VALUE, AdminFrame.EscapeHtmlString( strUserId ) );
                strFilters = strFilters.Replace( TOKEN_OPERATOR, MATCH_EQUAL );
                
                strFilters = XML_FILTERS.Replace( TOKEN_FILTER, strFilters );           
            }

            // With no user id, strFilters is "", so $FILTER simply disappears and the request
            // carries no filters element. $OPTIONS is always removed here because this search
            // sends no options.
            string strParameters = XML_EXT_SEARCH_REQUEST;
            strParameters = strParameters.Replace( TOKEN_CATALOG, CAT_APPS );
            strParameters = strParameters.Replace( TOKEN_FILTER, strFilters );
            strParameters = strParameters.Replace( TOKEN_OPTIONS, "" );

            localhost.UserProvisioningWse wse = GetWebService();
            // A Timeout of -1 is the SOAP client's infinite timeout. A slow search blocks the
            // calling thread until the service answers or the connection fails.
            wse.Timeout = -1;

            string strResult = InvokeWebService( wse, WebServiceProxy.OPERATION.EXT_SEARCH, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }

            ApplicationCollection arr = new ApplicationCollection();

            // //resultEntry is an absolute path, so entries are collected from anywhere in the
            // reply. An empty search gives an empty collection, not an error.
            XmlNodeList arrResultEntry = doc.SelectNodes( XPATH_RESULT_ENTRY );
            foreach (XmlNode resultEntry in arrResultEntry)
            {
                Application oApp = new Application();

                // The id, hasUserId, hasPassword, hasThirdField, hasFourthField and isSecurID
                // attributes are all required: if one is missing, SelectSingleNode returns null,
                // reading InnerText throws NullReferenceException, and the whole list is lost. A
                // flag is true only for the exact lowercase text "true", so "True" or "1" reads as
                // false.
                oApp.Name = resultEntry.SelectSingleNode( XPATH_ATTR_ID ).InnerText;
                oApp.HasUserId = resultEntry.SelectSingleNode( XPATH_HAS_USERID ).InnerText ==
                    TRUE ? true : false;
                oApp.HasPassword = resultEntry.SelectSingleNode( XPATH_HAS_PASSWORD ).InnerText == 
                    TRUE ? true : false;
                oApp.HasThirdField = resultEntry.SelectSingleNode( XPATH_HAS_THIRDFIELD ).InnerText ==
                    TRUE ? true : false;
                oApp.HasFourthField = resultEntry.SelectSingleNode( XPATH_HAS_FOURTHFIELD ).InnerText ==
                    TRUE ? true : false;
                oApp.IsSecurID = resultEntry.SelectSingleNode( XPATH_IS_SECURID ).InnerText ==
                    TRUE ? true : false;

                // passKeyType is optional. A missing node, non-numeric text or an int overflow all
                // fall into the catch and give 0.
                try
                {
                    oApp.PassKeyType = int.Parse( resultEntry.SelectSingleNode(
                        XPATH_PASSKEYTYPE ).InnerText );
                }
                catch
                {
                    oApp.PassKeyType = 0;
                }

                arr.Add( oApp );
            }  

            return new WebResult( arr );
        }
        /// <summary>
        /// Searches the EventLog catalog with up to three equal-match filters: startDate, endDate
        /// and eventType. Each is added only when its argument differs from its "not set" value,
        /// VALUE.NO_DATE for the dates and 0 for the type. Unlike GetApplicationList, the filters
        /// element is always sent, as an empty &lt;filters&gt;&lt;/filters&gt; when all three are
        /// skipped.
        /// </summary>
        public WebResult GetEventLog( DateTime oStartDate, DateTime oEndDate, EventLog.EventType nEventType ) 
        {                 
            string strFilters = "";
            string strFilter = "";

            if (oStartDate != VALUE.NO_DATE)
            {
                strFilter = XML_FILTER.Replace( TOKEN_CRITERIA, CRITERIA_START_DATE );
                strFilter = strFilter.Replace( TOKEN_OPERATOR, MATCH_EQUAL );
                // The date is formatted with the shared pattern without converting it to UTC, so
                // the caller decides which clock the filter uses.
                strFilter = strFilter.Replace( TOKEN_VALUE, (oStartDate.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )) );
                strFilters += strFilter;    //add filter
            }

            if (oEndDate != VALUE.NO_DATE)
            {
                strFilter = XML_FILTER.Replace( TOKEN_CRITERIA, CRITERIA_END_DATE );
                strFilter = strFilter.Replace( TOKEN_OPERATOR, MATCH_EQUAL );
                strFilter = strFilter.Replace( TOKEN_VALUE, (oEndDate.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'" )) );
                strFilters += strFilter;    //add filter
            }

            // 0 means any type. The enum goes out as its integer text, so a type whose value is 3
            // is sent as 3.
            if (nEventType != 0)
            {
                strFilter = XML_FILTER.Replace( TOKEN_CRITERIA, CRITERIA_EVENT_TYPE );
                strFilter = strFilter.Replace( TOKEN_OPERATOR, MATCH_EQUAL );
                strFilter = strFilter.Replace( TOKEN_VALUE, ((int)nEventType).ToString() );
                strFilters += strFilter;    //add filter
            }

            // The filters are appended in a fixed order: start, end, type.
            strFilters = XML_FILTERS.Replace( TOKEN_FILTER, strFilters );

            string strParameters = XML_EXT_SEARCH_REQUEST;
            strParameters = strParameters.Replace( TOKEN_CATALOG, CAT_EVENT_LOG );
            strParameters = strParameters.Replace( TOKEN_FILTER, strFilters );
            strParameters = strParameters.Replace( TOKEN_OPTIONS, "" );

            localhost.UserProvisioningWse wse = GetWebService();
            wse.Timeout = -1;

            string strResult = InvokeWebService( wse, WebServiceProxy.OPERATION.EXT_SEARCH, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }

            LogItemCollection arr = new LogItemCollection();

            XmlNodeList arrResultEntry = doc.SelectNodes( XPATH_RESULT_ENTRY );
            foreach (XmlNode resultEntry in arrResultEntry)
            {
                LogItem logItem = new LogItem();

                // TimeStamp uses ParseExact with the same pattern as outgoing dates and a null
                // provider, which means the current culture. A missing or differently formatted
                // timeStamp throws out of the method, so no partial list is returned.
                logItem.TimeStamp = DateTime.ParseExact( resultEntry.SelectSingleNode( 
                    XPATH_ATTR_TIME_STAMP ).InnerText, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null );
                // The cast accepts any integer, including one with no named EventType member.
                // Non-numeric text throws FormatException out of the method.
                logItem.EventType = (EventLog.EventType)int.Parse( resultEntry.SelectSingleNode( 
                    XPATH_ATTR_EVENT_TYPE ).InnerText );
                logItem.User = resultEntry.SelectSingleNode( 
                    XPATH_ATTR_PROVISIONED_USER ).InnerText;
                logItem.Application = resultEntry.SelectSingleNode( 
                    XPATH_ATTR_APP_NAME ).InnerText;
                // executeDate is optional. A missing node or text in another format falls into the
                // catch and becomes VALUE.NO_DATE.
                try
                {

                    logItem.ExecuteDate = DateTime.ParseExact( resultEntry.SelectSingleNode(
                        XPATH_ATTR_EXECUTE_DATE ).InnerText, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null );
                }
                catch
                {
                    logItem.ExecuteDate = VALUE.NO_DATE;
                }
                // provisioningAgent and id are required. CommandGuid is kept as the raw id text;
                // it is not parsed into a Guid the way AddInstructions does.
                logItem.ProvisioningAgent = resultEntry.SelectSingleNode( 
                    XPATH_ATTR_PROV_AGENT ).InnerText;
                logItem.CommandGuid = resultEntry.SelectSingleNode( 
                    XPATH_ATTR_ID ).InnerText;

                arr.Add( logItem );
            }

            return new WebResult( arr );
        }

        /// <summary>
        /// Fetches the registry schema. The request template has no tokens and is sent unchanged.
        /// The reply's registryXml attr text is passed to LoadXml on the object returned by
        /// RegistryNodeCollection.Instance, and that same object is returned, so each successful
        /// call loads new text into it.
        /// </summary>
        public WebResult GetSchema()
        {
            string strParameters = XML_GET_SCHEMA_REQUEST;


            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.GET_SCHEMA, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if (strError != "")
            {
                return new WebResult(strError);
            }

            RegistryNodeCollection data = RegistryNodeCollection.Instance;
            string registryXml = string.Empty;
            // A reply without a registryXml attr gives a null node, and reading InnerText then
            // throws NullReferenceException.
            XmlNode oNode = doc.SelectSingleNode( XPATH_REGISTRYXML );
            registryXml = oNode.InnerText;
            data.LoadXml( registryXml );
            return new WebResult( data );
        }


        /// <summary>
        /// First page of a user search. It is the same as GetUsersPortion in EXT_SEARCH mode.
        /// </summary>
        public WebResult GetUsers( string strUserId, bool bSubstring, StringCollection arrApps,
            bool bReturnLogons, bool bReturnInstructions )
        {
            return GetUsersPortion( SEARCH_MODE.EXT_SEARCH, strUserId, bSubstring, arrApps,
                bReturnLogons, bReturnInstructions );
        }
        /// <summary>
        /// Runs one page of a user search. in_eSearchMode picks both the request element
        /// (extendedSearchRequest, extendedSearchNextRequest or extendedSearchPrevRequest) and the
        /// OPERATION. All three operations reach the same ExtSearch web method, so the element name
        /// in the body is what tells them apart. The filters and options are rebuilt from the
        /// arguments on every call.
        /// </summary>
        public WebResult GetUsersPortion( SEARCH_MODE in_eSearchMode, string strUserId, bool bSubstring, StringCollection arrApps, bool bReturnLogons, bool bReturnInstructions ) 
        {
            string strFilters = "";

            // The userId filter is built first and is not yet wrapped in <filters>. bSubstring
            // picks the operator text.
            if ((strUserId != null) && (strUserId != ""))
            {
                strFilters = XML_FILTER.Replace( TOKEN_CRITERIA, CRITERIA_USERID );
                strFilters = strFilters.Replace( TOKEN_VALUE, AdminFrame.EscapeHtmlString( strUserId ) );

                if (bSubstring)
                {
                    strFilters = strFilters.Replace( TOKEN_OPERATOR, MATCH_SUBSTRING );
                }
                else
                {
                    strFilters = strFilters.Replace( TOKEN_OPERATOR, MATCH_EQUAL );
                }
            }
            // One logon filter is added per application id, after the userId filter. For strUserId
            // u1 with bSubstring true and apps A and B, the wrapped result is <filters><filter
            // criteria="userId" operator="substring">u1</filter><filter criteria="logon"
            // operator="equal">A</filter><filter criteria="logon"
            // operator="equal">B</filter></filters>, with the escaped ids in place of u1, A and B.
            if ( (arrApps != null) && (arrApps.Count > 0) )
            {
                string strFilter = "";
                foreach (string strAppId in arrApps)
                {
                    string strIterFilter = XML_FILTER.Replace( TOKEN_CRITERIA, CRITERIA_LOGON );
                    strIterFilter = strIterFilter.Replace( TOKEN_OPERATOR, MATCH_EQUAL );
                    strIterFilter = strIterFilter.Replace( TOKEN_VALUE, AdminFrame.EscapeHtmlString( strAppId ) );
                    strFilter += strIterFilter;
                }
                strFilters += strFilter;
            }
            // The filters are always wrapped, so a search with no criteria sends
            // <filters></filters>.
            strFilters = XML_FILTERS.Replace( TOKEN_FILTER, strFilters );

            // Each option fragment is appended, and then $VALUE is replaced with true across the
            // whole string built so far. With both flags set the result is <options><option
            // name="returnLogons">true</option><option
            // name="returnInstructions">true</option></options>; with neither it is
            // <options></options>.
            string strOptions = "";             
            if (bReturnLogons) 
            {
                strOptions += XML_OPTION.Replace( TOKEN_NAME, OPTION_RETURN_LOGON );
                strOptions = strOptions.Replace( TOKEN_VALUE, TRUE );
                
            }             
            if (bReturnInstructions) 
            {                 
                strOptions += XML_OPTION.Replace( TOKEN_NAME, OPTION_RETURN_INSTRUCTIONS );
                strOptions = strOptions.Replace( TOKEN_VALUE, TRUE );
            }             
            strOptions = XML_OPTIONS.Replace( TOKEN_OPTION, strOptions );

            string strParameters = "";

            // A mode outside these three leaves strParameters as "", and the Replace calls below
            // keep it empty.
            switch( in_eSearchMode )
            {
                case SEARCH_MODE.EXT_SEARCH:
                    strParameters = XML_EXT_SEARCH_REQUEST;
                    break;
                case SEARCH_MODE.EXT_SEARCH_NEXT:
                    strParameters = XML_EXT_SEARCH_NEXT_REQUEST;
                    break;
                case SEARCH_MODE.EXT_SEARCH_PREV:
                    strParameters = XML_EXT_SEARCH_PREV_REQUEST;
                    break;
            }
            
            strParameters = strParameters.Replace( TOKEN_CATALOG, CAT_USERS );
            strParameters = strParameters.Replace( TOKEN_FILTER, strFilters );
            strParameters = strParameters.Replace( TOKEN_OPTIONS, strOptions );
            
            localhost.UserProvisioningWse wse = GetWebService();
            wse.Timeout = -1;

            // The starting value only makes the variable definitely assigned. Every path through
            // the switch overwrites it, and the default falls back to EXT_SEARCH.
            WebServiceProxy.OPERATION emOperation = WebServiceProxy.OPERATION.ADD_CREDENTIAL;
            switch( in_eSearchMode )
            {
                case SEARCH_MODE.EXT_SEARCH:
                    emOperation = WebServiceProxy.OPERATION.EXT_SEARCH;
                    break;
                case SEARCH_MODE.EXT_SEARCH_NEXT:
                    emOperation = WebServiceProxy.OPERATION.EXT_SEARCH_NEXT;
                    break;
                case SEARCH_MODE.EXT_SEARCH_PREV:
                    emOperation = WebServiceProxy.OPERATION.EXT_SEARCH_PREV;
                    break;
                default:
                    emOperation = WebServiceProxy.OPERATION.EXT_SEARCH;
                    break;
            }

            string strResult = InvokeWebService( wse, emOperation, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }

            UserCollection arr = new UserCollection();

            XmlNodeList arrResultEntry = doc.SelectNodes( XPATH_RESULT_ENTRY );
            // Each entry needs an id attribute directly inside an attributes element, or
            // NullReferenceException is thrown.
            foreach (XmlNode resultEntry in arrResultEntry)
            {                                                            
                string id = resultEntry.SelectSingleNode( XPATH_USER_ID ).InnerText;
                User oUser = new User( id );     
            
                // The same flags that added the options decide whether sub-entries are read.
                // AddLogons and AddInstructions each need their subEntries element, so reading
                // them without the option in the request would throw.
                if (bReturnLogons) 
                {
                    AddLogons( oUser, resultEntry );
                }
                if (bReturnInstructions) 
                {
                    AddInstructions( oUser, resultEntry );
                }

                arr.Add( oUser );
           }  
           return new WebResult( arr );
        }

        /// <summary>
        /// Fetches the settings with a fixed, token-free request. The reply's registryData attr
        /// text goes to Deserialize on a new RegistryValueCollection, which is returned.
        /// </summary>
        public WebResult GetSettings()
        {
            string strParameters = XML_GET_SETTING_REQUEST;


            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.GET_SETTINGS, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }

            RegistryValueCollection data = new RegistryValueCollection();
            string registryData = string.Empty;
            // A reply without a registryData attr gives a null node, and InnerText then throws
            // NullReferenceException.
            XmlNode oNode = doc.SelectSingleNode( XPATH_REGISTRYDATA );
            registryData = oNode.InnerText;
            data.Deserialize(registryData);
            return new WebResult( data);
        }

        /// <summary>
        /// Serializes the collection and sends it as the single registryData attribute of a
        /// setSettingRequest. Serialize is called on oValues first, so a null collection throws
        /// before any request is built. Success simply means the reply has no error text.
        /// </summary>
        public WebResult SetSettings( RegistryValueCollection oValues )
        {
            string registryData = oValues.Serialize();

            string strAttributes = "";
            strAttributes += XML_ATTRIBUTE.Replace( TOKEN_NAME, NAME_REGISTRYDATA ).Replace( TOKEN_VALUE, registryData );
           
            string strParameters = XML_SET_SETTING_REQUEST.Replace( TOKEN_ATTRIBUTES, strAttributes );
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.SET_SETTINGS, strParameters );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if( strError != "" )
            {
                return new WebResult( strError );
            }
            return new WebResult( true );
        }

        /// <summary>
        /// strParam is sent as the whole request body, with no template, so the caller must supply
        /// the complete request text. Success only means the reply has no error text; nothing else
        /// from the reply is returned.
        /// </summary>
        public WebResult GetStatus( string strParam )
        {
            string strResult = InvokeWebService( GetWebService(), WebServiceProxy.OPERATION.GET_STATUS, strParam );

            XmlDocument doc = new XmlDocument();
            doc.LoadXml( strResult );

            string strError = GetErrorMessage( doc );
            if (strError != "")
            {
                return new WebResult(strError);
            }

            return new WebResult(true);
        }
      
        #endregion


        #region private XML methods
        /// <summary>
        /// Reads the subEntries element of type instruction under one resultEntry and adds one
        /// Instruction per subEntry. A missing subEntries element throws NullReferenceException,
        /// because it is read outside the try. Inside the try, all seven fields must be present,
        /// the id must be valid Guid text, and both dates must match the outgoing date pattern; any
        /// failure silently drops that one instruction. The instructions that were added are then
        /// sorted with Instructions.Sort.
        /// </summary>
        private void AddInstructions( User oUser, XmlNode oResultEntry )
        {
            XmlNode subEntries = oResultEntry.SelectSingleNode( XPATH_USER_INSTRUCTIONS );
            XmlNodeList arrInstruction = subEntries.SelectNodes( XPATH_SUBENTRY );

            foreach (XmlNode instruction in arrInstruction)
            {
                Instruction oInst = new Instruction();
                
                try
                {
                    // Add is the last step in the try, so an instruction reaches the list only
                    // after every field has parsed; a half-filled Instruction is never added.
                    oInst.Guid = new Guid(instruction.SelectSingleNode( 
                        XPATH_ATTR_ID ).InnerText);
                    oInst.AppName = instruction.SelectSingleNode( 
                        XPATH_ATTR_APP_NAME ).InnerText;
                    oInst.CreateDate = DateTime.ParseExact( instruction.SelectSingleNode(
                        XPATH_ATTR_CREATE_DATE ).InnerText, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null );
                    oInst.ExecuteDate = DateTime.ParseExact( instruction.SelectSingleNode(
                        XPATH_ATTR_EXECUTE_DATE ).InnerText, "yyyy'-'MM'-'dd HH':'mm':'ss.fff'Z'", null );
                    oInst.InstructionType = instruction.SelectSingleNode( 
                        XPATH_ATTR_INSTRUCTION_TYPE ).InnerText;
                    oInst.ProvisioningAgent = instruction.SelectSingleNode( 
                        XPATH_ATTR_PROV_AGENT ).InnerText;
                    oInst.Status = instruction.SelectSingleNode( 
                        XPATH_ATTR_STATUS ).InnerText;                    
                    oUser.Instructions.Add( oInst );
                }
                catch
                {
                    //skip any error instructions; they cause exceptions in
                    //parsing dates if they don't have an execute time.
                }
            }
            oUser.Instructions.Sort();
        }
        /// <summary>
        /// Works like AddInstructions, but for subEntries of type application, reading name,
        /// lastUsedDate and modifiedDate for each logon. A missing subEntries element throws; a
        /// logon with a missing field or an unparsable date is skipped. Logons stay in reply order,
        /// with no sort.
        /// </summary>
        private void AddLogons( User oUser, XmlNode oResultEntry ) 
        {
            XmlNode subEntries = oResultEntry.SelectSingleNode( XPATH_USER_APPS );
            XmlNodeList arrApp = subEntries.SelectNodes( XPATH_SUBENTRY );

            foreach (XmlNode app in arrApp)
            {
                Logon oLogon = new Logon();
                try
                {
                    oLogon.AppName = app.SelectSingleNode( 
                        XPATH_ATTR_NAME ).InnerText;
                    // DateTime.Parse is used here, not ParseExact, so any date form the current
                    // culture accepts is read, including the pattern used elsewhere in this class.
                    oLogon.LastUsedDate = DateTime.Parse( app.SelectSingleNode(
                        XPATH_ATTR_LASTUSED_DATE ).InnerText );
                    oLogon.ModifiedDate = DateTime.Parse( app.SelectSingleNode(
                        XPATH_ATTR_MODIFIED_DATE ).InnerText );
                    oUser.Logons.Add( oLogon );
                }
                catch
                {
                    //skip any error logons; they cause exceptions in
                    //parsing dates if they don't have the timestamps.
                }
            }
        }
        #endregion


        #region private methods
        /// <summary>
        /// Looks in two places, in order: the first errorMessage element anywhere in the reply,
        /// then the first attr named description anywhere. The first node found wins and its
        /// InnerText is returned even when empty. "" means neither was found or the text was empty,
        /// and every caller treats "" as success.
        /// </summary>
        private string GetErrorMessage( XmlDocument doc ) 
        {
            XmlNode oErrorNode = doc.SelectSingleNode( XPATH_ERROR_MESSAGE );
            if( oErrorNode != null ) 
            {
                return oErrorNode.InnerText;
            }

            oErrorNode = doc.SelectSingleNode( XPATH_ERROR_MESSAGE_SPML );
            if( oErrorNode != null )                       
            {
                return oErrorNode.InnerText;
            }

            return "";
        }

        /// <summary>
        /// Reads the result attribute of the first element that has one and returns the text after
        /// the first '#', unless that text is success in any letter case. For "x#success" or
        /// "x#SUCCESS" it returns ""; for "x#no record" it returns "no record" with its case kept,
        /// because ToLower is applied only for the comparison. No element with a result attribute,
        /// or no '#' in the value, also returns "".
        /// </summary>
        private string GetNoSuchRecordMessage( XmlDocument doc )
        {
            XmlNode oResultNode = doc.SelectSingleNode( XPATH_RESULT );
            if (oResultNode == null)
            {
                return "";
            }

            oResultNode = doc.SelectSingleNode( XPATH_RESULT );
            string strResult = oResultNode.Attributes[ CMD_RESULT_ATTRIBUTE ].Value;

            //extract message from result; should be between "#" and end
            int nMessageIndex = strResult.IndexOf( '#' );
            if (nMessageIndex == -1) 
            {
                return "";
            }
           
            // IndexOf finds the first '#', so for "a#b#c" the message is "b#c".
            string strMessage = strResult.Substring( nMessageIndex + 1 );
            if (strMessage.ToLower().Equals( CMD_REQUEST_SUCCESS)) 
            {                
                return "";
            }

            return strMessage;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Token lifetime in seconds for the X509 policy, read from the WseSecurityTTL app setting
        /// each time the property is read. A missing, empty, non-numeric, zero or negative value
        /// gives WSE_DEFAULT_TTL: "300" gives 300, while "0", "-5" and "abc" each give 60.
        /// DebuggerStepThrough makes the debugger step over this getter.
        /// </summary>
        private static int WseSecurityTTL
        {
            [DebuggerStepThrough]
            get
            {
                string sTTL = System.Configuration.ConfigurationManager.AppSettings[WSE_SECURITY_TTL];
                if( string.IsNullOrEmpty( sTTL ) )
                {
                    return WSE_DEFAULT_TTL;
                }
               
                int nTTL;
                if (Int32.TryParse( sTTL, out nTTL ))
                {
                    if (nTTL <= 0)
                    {
                        return WSE_DEFAULT_TTL;
                    }
                    return nTTL;
                }
                return WSE_DEFAULT_TTL;
            }
        }

        /// <summary>
        /// Subject distinguished name used to find the certificate. It throws ArgumentException
        /// when the setting is missing or empty. It is read only on the X509 branch of
        /// GetWebService, so the basic mode works without it.
        /// </summary>
        private static string WseSecurityCert
        {
            [DebuggerStepThrough]
            get
            {
                string cert = System.Configuration.ConfigurationManager.AppSettings[WSE_SECURITY_CERT];
                if( string.IsNullOrEmpty( cert ) )
                {
                    throw new ArgumentException( "WseSecurityCert: subject name of certificate is not defined." );
                }
                return cert;
            }
        }

        /// <summary>
        /// Builds a new proxy for every call and attaches a policy with one assertion. The
        /// WseSecurityType setting picks the mode; both modes send the logon's username and
        /// password.
        /// </summary>
        private localhost.UserProvisioningWse GetWebService()
        {
            localhost.UserProvisioningWse wse = new localhost.UserProvisioningWse();

            PolicyAssertion policyAssertion = null;
            string sSecurityType = System.Configuration.ConfigurationManager.AppSettings[WSE_SECURITY_TYPE];

            // string.Equals here is an ordinal, case-sensitive comparison. A missing setting, any
            // other value, or different casing of WSE_SECURITY_X509 all select username over
            // transport.
            if( string.IsNullOrEmpty( sSecurityType ) ||
                !string.Equals( sSecurityType, WSE_SECURITY_X509 ) )
            {
                //using basic authentication
                UsernameOverTransportAssertion usernameAssertion = new UsernameOverTransportAssertion();
                usernameAssertion.UsernameTokenProvider = new UsernameTokenProvider( m_oLogon.Username, m_oLogon.Password );
                policyAssertion = usernameAssertion;

            }
            else
            {   //using X509
                // X509 mode: the certificate is looked up in the current user's AddressBook store
                // by the subject distinguished name from WseSecurityCert.
                UsernameForCertificateAssertion usernameAssertion = new UsernameForCertificateAssertion();
                usernameAssertion.X509TokenProvider = new X509TokenProvider(
                    System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser,
                    System.Security.Cryptography.X509Certificates.StoreName.AddressBook,
                    WseSecurityCert,
                    System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectDistinguishedName );

                // using signature and encryption
                Microsoft.Web.Services3.Security.SignatureOptions so = 
                    Microsoft.Web.Services3.Security.SignatureOptions.IncludeSoapBody |
                    Microsoft.Web.Services3.Security.SignatureOptions.IncludeAddressing |
                    Microsoft.Web.Services3.Security.SignatureOptions.IncludeTimestamp |
                    Microsoft.Web.Services3.Security.SignatureOptions.IncludeSoapFault;

                // The same signature options, covering body, addressing, timestamp and fault, are
                // applied to requests, responses and faults.
                usernameAssertion.Protection.Request.SignatureOptions =
                    so;

                // Request and response bodies are encrypted; faults are signed but not encrypted.
                usernameAssertion.Protection.Request.EncryptBody = true;

                usernameAssertion.Protection.Response.SignatureOptions =
                    so;
                usernameAssertion.Protection.Response.EncryptBody = true;

                usernameAssertion.Protection.Fault.SignatureOptions = 
                    so;
                usernameAssertion.Protection.Fault.EncryptBody = false;

                // Derived keys are required, and the token lifetime comes from WseSecurityTTL,
                // which defaults to 60 seconds.
                usernameAssertion.RequireDerivedKeys = true;

                usernameAssertion.TtlInSeconds = WseSecurityTTL;

                //still we need to send username and password
                usernameAssertion.UsernameTokenProvider = new UsernameTokenProvider(
                    m_oLogon.Username, m_oLogon.Password );

                policyAssertion = usernameAssertion;
            }


            // The policy starts from an empty array and gets exactly the one assertion chosen
            // above.
            Policy policy = new Policy( new PolicyAssertion[] { } );
            policy.Assertions.Add( policyAssertion );

            // The policy is set before the proxy is returned, so every call made on this proxy
            // uses it.
            wse.SetPolicy( policy );
           
            return wse;
        }


        /// <summary>
        /// Maps an OPERATION to the matching proxy method and returns its raw reply string.
        /// EXT_SEARCH, EXT_SEARCH_NEXT and EXT_SEARCH_PREV all call ExtSearch, so the request
        /// element built by GetUsersPortion is what distinguishes them. An operation with no case
        /// returns "", and a caller's LoadXml would then throw XmlException.
        /// </summary>
        private string InvokeWebService( localhost.UserProvisioningWse oService, WebServiceProxy.OPERATION op, string strRequest )
        { 
            try
            {
                string strResult = string.Empty;
                switch (op)
                {                  
                    case WebServiceProxy.OPERATION.ADD_CREDENTIAL:
                        strResult = oService.AddCredential( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.MODIFY_CREDENTIAL:
                        strResult = oService.ModifyCredential( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.DELETE_CREDENTIAL:
                        strResult = oService.DeleteCredential( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.DELETE_USER:
                        strResult = oService.DeleteUser( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.STATUS_REQUEST:
                        strResult = oService.StatusRequest( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.CANCEL_REQUEST:
                        strResult = oService.CancelRequest( strRequest );
                        break;        
                    case WebServiceProxy.OPERATION.EXT_SEARCH:
                        strResult = oService.ExtSearch( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.EXT_SEARCH_NEXT:
                        strResult = oService.ExtSearch( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.EXT_SEARCH_PREV:
                        strResult = oService.ExtSearch( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.GET_SETTINGS:
                        strResult = oService.GetSettings( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.GET_SCHEMA:
                        strResult = oService.GetSchema( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.SET_SETTINGS:
                        strResult = oService.SetSettings( strRequest );
                        break;
                    case WebServiceProxy.OPERATION.GET_STATUS:
                        strResult = oService.GetStatus( strRequest );
                        break;                    
                    default:
                        break;
                }
                return strResult;
            }
            catch
            {
                // On any exception the proxy's connection is aborted, and the exception is
                // rethrown with a bare throw so its stack trace is kept. Callers receive the
                // exception, not a WebResult.
                oService.Abort();
                throw;
            }
        }

        #endregion


        #region private OPERATION Enum type
        /// <summary>
        /// Keys for the dispatch in InvokeWebService. The enum is private, so only this class
        /// chooses operations.
        /// </summary>
        private enum OPERATION 
        {         
            ADD_CREDENTIAL, 
            MODIFY_CREDENTIAL, 
            DELETE_CREDENTIAL, 
            DELETE_USER,
            STATUS_REQUEST, 
            CANCEL_REQUEST,                         
            EXT_SEARCH,
            GET_SCHEMA,
            GET_SETTINGS,
            SET_SETTINGS,
            GET_STATUS,
            EXT_SEARCH_NEXT,
            EXT_SEARCH_PREV
        }
        #endregion

        #region private const XML

        //XML template
        private const string XML_HEADER = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>";        
        /// <summary>
        /// Each request template carries the fixed objectclass and provisioningAgent attributes
        /// ahead of the $ATTRIBS token, which the public methods replace with their own attr
        /// fragments. These inline attributes have the same text as XML_ATTR_OBJECTCLASS and
        /// XML_ATTR_PROVAGENT.
        /// </summary>
        private const string XML_ADD_REQUEST =              "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<addRequest>" +
                                                                "<attributes>" +
                                                                    "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>" +
                                                                    "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>" +
                                                                    "$ATTRIBS" +
                                                                "</attributes>" +
                                                            "</addRequest>";
        private const string XML_MODIFY_REQUEST =           "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<modifyRequest>" +
                                                            "<attributes>" +
                                                                "<attr name=\"objectclass\">" +
                                                                    "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                "</attr>" +
                                                                "<attr name=\"provisioningAgent\">" +
                                                                    "<value>SSO PM Console</value>" +
                                                                "</attr>" +
                                                                "$ATTRIBS" +
                                                            "</attributes>" +
                                                            "</modifyRequest>";
        /// <summary>
        /// Used by both DeleteLogon overloads.
        /// </summary>
        private const string XML_DELETE_REQUEST =           "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<deleteRequest>" +
                                                            "<attributes>" +
                                                                "<attr name=\"objectclass\">" +
                                                                    "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                "</attr>" +
                                                                "<attr name=\"provisioningAgent\">" +
                                                                    "<value>SSO PM Console</value>" +
                                                                "</attr>" +
                                                                "$ATTRIBS" +
                                                            "</attributes>" +
                                                            "</deleteRequest>";     
        /// <summary>
        /// An extendedRequest with provider and operation identifiers ahead of the usual attribute
        /// block. providerID is sent as an empty element.
        /// </summary>
        private const string XML_DELETE_USER_REQUEST =      "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<extendedRequest>" +
                                                                "<providerIdentifier providerIDType=\"urn:oasis:names:tc:SPML:1:0#OID\">" +
                                                                    "<providerID></providerID>" +
                                                                "</providerIdentifier>" +
                                                                "<operationIdentifier operationIDType=\"urn:oasis:names:tc:SPML:1:0#URN\">" +
                                                                    "<operationID>urn:dorvinor.com.SSOProvisioning.ops.delete</operationID>" +
                                                                "</operationIdentifier>" +
                                                                "<attributes>" +
                                                                    "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>" +
                                                                    "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>" +
                                                                    "$ATTRIBS" +
                                                                "</attributes>" +
                                                            "</extendedRequest>";
        /// <summary>
        /// $FILTER and $OPTIONS sit side by side, and either may be replaced with "". $FILTER is
        /// always replaced before $OPTIONS.
        /// </summary>
        private const string XML_EXT_SEARCH_REQUEST =       "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<extendedSearchRequest>" +
                                                                "<catalog>$CATALOG</catalog>" +
                                                                "$FILTER$OPTIONS" +
                                                            "</extendedSearchRequest>";
        /// <summary>
        /// Same body as XML_EXT_SEARCH_REQUEST; only the root element name marks a next-page
        /// request.
        /// </summary>
        private const string XML_EXT_SEARCH_NEXT_REQUEST =  "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<extendedSearchNextRequest>" +
                                                                "<catalog>$CATALOG</catalog>" +
                                                                "$FILTER$OPTIONS" +
                                                            "</extendedSearchNextRequest>";
        private const string XML_EXT_SEARCH_PREV_REQUEST =  "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<extendedSearchPrevRequest>" +
                                                                "<catalog>$CATALOG</catalog>" +
                                                                "$FILTER$OPTIONS" +
                                                            "</extendedSearchPrevRequest>";

        /// <summary>
        /// Shared by CancelRequest and StatusRequest. $GUID becomes the requestID text and $ATTRIBS
        /// the extra attributes.
        /// </summary>
        private const string XML_CANCEL_REQUEST =           "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<cancelRequest>" +
                                                                "<providerIdentifier providerIDType=\"urn:oasis:names:tc:SPML:1:0#OID\">" +
                                                                    "<providerID></providerID>" +
                                                                "</providerIdentifier>" +
                                                                "<operationIdentifier operationIDType=\"urn:oasis:names:tc:SPML:1:0#URN\">" +
                                                                    "<operationID>urn:dorvinor.com.SSOProvisioning.ops.cancelRequest</operationID>" +
                                                                "</operationIdentifier>" +
                                                                "<requestIdentifier requestIDType=\"urn:oasis:names:tc:SPML:1:0#GenericString\">" +
                                                                    "<requestID>$GUID</requestID>" +
                                                                "</requestIdentifier>" +
                                                                "<attributes>" +
                                                                    "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>" +
                                                                    "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>" +
                                                                    "$ATTRIBS" +
                                                                "</attributes>" +
                                                            "</cancelRequest>";
        /// <summary>
        /// The only settings template with an $ATTRIBS slot; the get-setting and get-schema
        /// templates below have no tokens and are sent as they stand.
        /// </summary>
        private const string XML_SET_SETTING_REQUEST =      "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<setSettingRequest>" +
                                                                "<providerIdentifier providerIDType=\"urn:oasis:names:tc:SPML:1:0#OID\">" +
                                                                    "<providerID></providerID>" +
                                                                "</providerIdentifier>" +
                                                                "<operationIdentifier operationIDType=\"urn:oasis:names:tc:SPML:1:0#URN\">" +
                                                                    "<operationID>urn:dorvinor.com.SSOProvisioning.ops.setSetting </operationID>" +
                                                                "</operationIdentifier>" +
                                                                "<attributes>" +
                                                                    "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>" +
                                                                    "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>" +
                                                                    "$ATTRIBS" +
                                                                "</attributes>" +
                                                            "</setSettingRequest>";
        private const string XML_GET_SETTING_REQUEST =      "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<getSettingRequest>" +
                                                                "<providerIdentifier providerIDType=\"urn:oasis:names:tc:SPML:1:0#OID\">" +
                                                                    "<providerID></providerID>" +
                                                                "</providerIdentifier>" +
                                                                "<operationIdentifier operationIDType=\"urn:oasis:names:tc:SPML:1:0#URN\">" +
                                                                    "<operationID>urn:dorvinor.com.SSOProvisioning.ops.getSetting </operationID>" +
                                                                "</operationIdentifier>" +
                                                                "<attributes>" +
                                                                    "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>" +
                                                                    "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>" +
                                                                "</attributes>" +
                                                            "</getSettingRequest>";
        private const string XML_GET_SCHEMA_REQUEST =       "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                                            "<getSchemaRequest>" +
                                                                "<providerIdentifier providerIDType=\"urn:oasis:names:tc:SPML:1:0#OID\">" +
                                                                    "<providerID></providerID>" +
                                                                "</providerIdentifier>" +
                                                                "<operationIdentifier operationIDType=\"urn:oasis:names:tc:SPML:1:0#URN\">" +
                                                                    "<operationID>urn:dorvinor.com.SSOProvisioning.ops.getSchema </operationID>" +
                                                                "</operationIdentifier>" +
                                                                "<attributes>" +
                                                                    "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>" +
                                                                    "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>" +
                                                                "</attributes>" +
                                                            "</getSchemaRequest>";

        /// <summary>
        /// Fill $NAME before $VALUE. In the other order, a $NAME inside the value text would also
        /// be replaced.
        /// </summary>
        private const string XML_ATTRIBUTE =                        "<attr name=\"$NAME\">" +
                                                                        "<value>$VALUE</value>" +
                                                                    "</attr>";
        private const string XML_ATTR_OBJECTCLASS =                 "<attr name=\"objectclass\">" +
                                                                        "<value>urn.oasis.names.tc:SPML:1:0#GenericString</value>" +
                                                                    "</attr>";
        private const string XML_ATTR_PROVAGENT =                   "<attr name=\"provisioningAgent\">" +
                                                                        "<value>SSO PM Console</value>" +
                                                                    "</attr>";
        /// <summary>
        /// $VALUE here is element text, not an attribute. Callers fill $CRITERIA, $OPERATOR and
        /// $VALUE, in varying order, and then wrap the result in XML_FILTERS.
        /// </summary>
        private const string XML_FILTER =                           "<filter criteria=\"$CRITERIA\" operator=\"$OPERATOR\">$VALUE</filter>";
        private const string XML_FILTERS =                          "<filters>$FILTER</filters>";
        /// <summary>
        /// Filled one option at a time, then wrapped in XML_OPTIONS through the $OPTION token.
        /// </summary>
        private const string XML_OPTION =                           "<option name=\"$NAME\">$VALUE</option>";
        private const string XML_OPTIONS =                          "<options>$OPTION</options>";
                
        //tokens
        private const string TOKEN_ATTRIBUTES =                           "$ATTRIBS";
        private const string TOKEN_CATALOG =                              "$CATALOG";
        private const string TOKEN_CRITERIA =                             "$CRITERIA";
        /// <summary>
        /// $FILTER is the slot in both XML_FILTERS and the search templates, so the same token
        /// serves the inner and outer replacement.
        /// </summary>
        private const string TOKEN_FILTER =                               "$FILTER";
        private const string TOKEN_OPERATOR =                             "$OPERATOR";
        /// <summary>
        /// $OPTION is a prefix of $OPTIONS. XML_OPTIONS uses the short token and the search
        /// templates use the long one; replacing TOKEN_OPTION in a search template would match the
        /// first seven characters of $OPTIONS and leave its trailing S in the XML.
        /// </summary>
        private const string TOKEN_OPTION =                               "$OPTION";
        private const string TOKEN_OPTIONS =                              "$OPTIONS";
        private const string TOKEN_NAME =                                 "$NAME";
        /// <summary>
        /// Used both for attr values and for filter and option text, so each template that has it
        /// is filled right after its name or criteria.
        /// </summary>
        private const string TOKEN_VALUE =                                "$VALUE";
        private const string TOKEN_GUID =                                 "$GUID";
        //names
        private const string NAME_APP_ID =                                "applicationId";
        /// <summary>
        /// Attribute names sent in the name of request attr elements.
        /// </summary>
        private const string NAME_CREATE_TIME =                           "creationTime";
        private const string NAME_DESCRIPTION =                           "description";
        private const string NAME_EXECUTE_TIME =                          "executionTime";
        private const string NAME_FOURTH_FIELD =                          "fourthField";
        private const string NAME_OBJECTCLASS =                           "objectclass";
        private const string NAME_PASSWORD =                              "password";
        private const string NAME_PROV_AGENT =                            "provisioningAgent";
        private const string NAME_SSO_USERID =                            "ssoUserId";
        private const string NAME_THIRD_FIELD =                           "thirdField";
        private const string NAME_USERID =                                "userId";
        private const string NAME_REGISTRYDATA =                          "registryData";
        //xpaths        
        private const string XPATH_ATTR_APP_NAME =                        "descendant::attribute[@name='applicationName']";
        /// <summary>
        /// Paths starting with descendant:: are relative to the node they are evaluated on, such as
        /// a resultEntry or subEntry. SelectSingleNode returns the first match below that node in
        /// document order, not a match anywhere in the reply.
        /// </summary>
        private const string XPATH_ATTR_CREATE_DATE =                     "descendant::attribute[@name='createDate']";
        private const string XPATH_ATTR_EVENT_TYPE =                      "descendant::attribute[@name='eventType']";
        private const string XPATH_ATTR_EXECUTE_DATE =                    "descendant::attribute[@name='executeDate']";
        private const string XPATH_ATTR_ID =                              "descendant::attribute[@name='id']";
        private const string XPATH_ATTR_INSTRUCTION_TYPE =                "descendant::attribute[@name='instructionType']";
        private const string XPATH_ATTR_LASTUSED_DATE =                   "descendant::attribute[@name='lastUsedDate']";
        private const string XPATH_ATTR_MODIFIED_DATE =                   "descendant::attribute[@name='modifiedDate']";
        private const string XPATH_ATTR_NAME =                            "descendant::attribute[@name='name']";
        private const string XPATH_ATTR_PROV_AGENT =                      "descendant::attribute[@name='provisioningAgent']";
        private const string XPATH_ATTR_PROVISIONED_USER =                "descendant::attribute[@name='provisionedUser']";
        private const string XPATH_ATTR_STATUS =                          "descendant::attribute[@name='status']";
        private const string XPATH_ATTR_TIME_STAMP =                      "descendant::attribute[@name='timeStamp']";
        /// <summary>
        /// Paths starting with // are absolute and search the whole reply, whichever node they are
        /// called on.
        /// </summary>
        private const string XPATH_ERROR_MESSAGE =                        "//errorMessage";
        /// <summary>
        /// Any attr named description anywhere in the reply counts as error text for
        /// GetErrorMessage.
        /// </summary>
        private const string XPATH_ERROR_MESSAGE_SPML =                   "//attr[@name='description']";
        private const string XPATH_HAS_FOURTHFIELD =                      "descendant::attribute[@name='hasFourthField']";
        private const string XPATH_IS_SECURID =                           "descendant::attribute[@name='isSecurID']";
        private const string XPATH_PASSKEYTYPE =                          "descendant::attribute[@name='passKeyType']";
        private const string XPATH_HAS_PASSWORD =                         "descendant::attribute[@name='hasPassword']";
        private const string XPATH_HAS_THIRDFIELD =                       "descendant::attribute[@name='hasThirdField']";
        private const string XPATH_HAS_USERID =                           "descendant::attribute[@name='hasUserId']";        
        /// <summary>
        /// Top-level rows of a search reply, used by every search method.
        /// </summary>
        private const string XPATH_RESULT_ENTRY =                         "//resultEntry";
        private const string XPATH_SUBENTRY =                             "descendant::subEntry";
        /// <summary>
        /// Requires the attribute to sit directly inside an attributes element, unlike
        /// XPATH_ATTR_ID.
        /// </summary>
        private const string XPATH_USER_ID =                              "descendant::attributes/attribute[@name='id']";
        /// <summary>
        /// The type attribute of subEntries separates application logons from instructions under
        /// the same resultEntry.
        /// </summary>
        private const string XPATH_USER_APPS =                            "descendant::subEntries[@type='application']";
        private const string XPATH_USER_INSTRUCTIONS =                    "descendant::subEntries[@type='instruction']";
        /// <summary>
        /// Matches any element carrying a result attribute. Only the first one is read.
        /// </summary>
        private const string XPATH_RESULT =                               "//*[@result]";
        private const string XPATH_REGISTRYXML =                          "//attr[@name='registryXml']";
        private const string XPATH_REGISTRYDATA =                         "//attr[@name='registryData']";
        //cmds
        private const string CMD_RESULT_ATTRIBUTE =                       "result";
        /// <summary>
        /// Compared against lowercased text, so it has to stay lowercase for the comparison to
        /// match.
        /// </summary>
        private const string CMD_REQUEST_SUCCESS =                        "success";
        //catalogs
        private const string CAT_APPS =                                   "Applications";
        /// <summary>
        /// The catalog names go into the &lt;catalog&gt; element of the search templates.
        /// </summary>
        private const string CAT_EVENT_LOG =                              "EventLog";
        private const string CAT_USERS =                                  "Users";
        //criteria
        private const string CRITERIA_APP_NAME =                          "applicationName";
        private const string CRITERIA_END_DATE =                          "endDate";
        private const string CRITERIA_EVENT_TYPE =                        "eventType";
        /// <summary>
        /// One filter with this criterion is sent per application id in GetUsersPortion.
        /// </summary>
        private const string CRITERIA_LOGON =                             "logon";
        private const string CRITERIA_START_DATE =                        "startDate";
        private const string CRITERIA_USERID =                            "userId";
        //matching
        private const string MATCH_EQUAL =                                "equal";
        /// <summary>
        /// Chosen only for the userId filter when bSubstring is true; every other filter uses
        /// equal.
        /// </summary>
        private const string MATCH_SUBSTRING =                            "substring";
        //options
        private const string OPTION_RETURN_LOGON =                        "returnLogons";
        private const string OPTION_RETURN_INSTRUCTIONS =                 "returnInstructions";
        //provisioning agent
        private const string PROV_AGENT =                                 "SSO PM Console";
        //boolean string
        private const string TRUE =                                       "true";

        //Web Service Security
        private const string WSE_SECURITY_TYPE = "WseSecurityType";
        /// <summary>
        /// The value, not the key, that the WseSecurityType setting must equal exactly to select
        /// X509 mode.
        /// </summary>
        private const string WSE_SECURITY_X509 = "WseSecurity509";
        private const string WSE_SECURITY_TTL = "WseSecurityTTL";
        /// <summary>
        /// Seconds. Used whenever the TTL setting is missing, not numeric, or not positive.
        /// </summary>
        private const int WSE_DEFAULT_TTL = 60;
        /// <summary>
        /// App setting key whose value is the certificate subject distinguished name.
        /// </summary>
        private const string WSE_SECURITY_CERT = "WseSecurityCert";
        #endregion

        #region private data members

        /// <summary>
        /// Set once in the constructor and read by GetWebService for every proxy it builds.
        /// </summary>
        private ConsoleLogon m_oLogon;
        #endregion
    }
}
