/*
 * Handles a request to delete a user. ParseNameAttribute pulls the provider and operation
 * identifiers and their types from the request into htName, then delegates to the base parser.
 * CheckRequest requires a non-empty user id, provisioning agent and execution time in ssoMsg.
 * ProcessRequest deletes the user, and reports UserNotFoundException when the user does not exist.
 */
#region

using System;
using System.Collections;
using System.Web;
using System.Web.Services;
using System.Xml;
using XPath = System.Xml.XPath;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;

using System.Data;

#endregion

/// <summary>
///    Summary description for ProcessMessageDelUser
/// </summary>
namespace UPWebService
{
    public class ProcessMessageDelUser : ProcessMessageBase
    {
        private static Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.DeleteUser;

        /// <summary>
        /// Holds the four provider and operation identifier entries, filled by ParseNameAttribute.
        /// </summary>
        private Hashtable htName;

        public ProcessMessageDelUser()
        {
            htName = new Hashtable();
        }

        public ProcessMessageDelUser(string strCommand, string strGuid)
            : base(strCommand, strGuid)
        {
            htName = new Hashtable();
        }

        /// <summary>
        /// Returns the first non-empty strNode attribute among the nodes matched by strPath. It
        /// returns an empty string when nothing matches or every value is empty. XPath and
        /// navigation errors are rethrown wrapped in an "XmlDoc problem" MalformedException.
        /// </summary>
        private string GetAttributeByName(XmlDocument xmlDoc, string strPath, string strNode)
        {
            string strRet = "";
            try
            {
                XPath.XPathNavigator navigator = xmlDoc.CreateNavigator();
                XPath.XPathExpression expr1 = navigator.Compile(strPath);
                if (expr1.ReturnType == XPath.XPathResultType.Error)
                {
                    throw new MalformedException("PathExpression Error:" + strRoot + ":" + strPath, GetMalformedDescription(""));
                }

                if (expr1.ReturnType == XPath.XPathResultType.NodeSet)
                {
                    XPath.XPathNodeIterator iterator = navigator.Select(expr1);
                    while (iterator.MoveNext())
                    {
                        strRet = iterator.Current.GetAttribute(strNode, string.Empty);
                        if (strRet != "")
                        {
                            return strRet;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MalformedException("XmlDoc problem:" + strRoot, GetMalformedDescription(""), ex);
            }
            return strRet;
        }

		
		/// <summary>
		/// Same search as GetAttributeByName, but over node text. For example, two matched nodes
		/// with texts "" and "P1" give "P1".
		/// </summary>
		private string GetAttributeByValue(XmlDocument xmlDoc, string strPath)
        {
            string strRet = "";
            try
            {
                XPath.XPathNavigator navigator = xmlDoc.CreateNavigator();
                XPath.XPathExpression expr1 = navigator.Compile(strPath);
                if (expr1.ReturnType == XPath.XPathResultType.Error)
                {
                    throw new MalformedException("PathExpression Error:" + strRoot + ":" + strPath, GetMalformedDescription(""));
                }

                if (expr1.ReturnType == XPath.XPathResultType.NodeSet)
                {
                    XPath.XPathNodeIterator iterator = navigator.Select(expr1);
                    while (iterator.MoveNext())
                    {
                        strRet = iterator.Current.Value;
                        if (strRet != "")
                        {
                            return strRet;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MalformedException("XmlDoc problem:" + strRoot, GetMalformedDescription(""), ex);
            }
            return strRet;
        }


        /// <summary>
        /// Each lookup yields at most one value, so the duplicate checks trip only if htName
        /// already holds the key, as on a second call on the same instance. Missing elements are
        /// stored as empty strings rather than rejected.
        /// </summary>
        public override void ParseNameAttribute(string strRequest)
        {
            string strVal;
            // Paths start at the document element's children. For example,
            // <r><providerIdentifier><providerID>P1</providerID></providerIdentifier></r> gives P1
            // through strPath2.
            string strPath1 = "*/providerIdentifier";  //providerIDType
            string strPath2 = strPath1 + "/providerID"; //value
            string strPath3 = "*/operationIdentifier"; //operationIDType
            string strPath4 = strPath3 + "/operationID"; //value


            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strRequest);

            strVal = GetAttributeByName(xmlDoc, strPath1, NAME_PROVIDTYPE);
            if (htName.ContainsKey(NAME_PROVIDTYPE))
            {
                throw new MalformedException("Duplicate attribute name:" + strRoot + ":providerIDType", GetMalformedDescription(""));
            }
            htName.Add(NAME_PROVIDTYPE, strVal);

            strVal = GetAttributeByValue(xmlDoc, strPath2);
            if (htName.ContainsKey(NAME_PROVIDERID))
            {
                throw new MalformedException("Duplicate attribute name:" + strRoot + ":providerID", GetMalformedDescription(""));
            }
            htName.Add(NAME_PROVIDERID, strVal);

            strVal = GetAttributeByName(xmlDoc, strPath3, NAME_OPERIDTYPE);
            if (htName.ContainsKey(NAME_OPERIDTYPE))
            {
                throw new MalformedException("Duplicate attribute name:" + strRoot + ":operationIDType", GetMalformedDescription(""));
            }
            htName.Add(NAME_OPERIDTYPE, strVal);

            strVal = GetAttributeByValue(xmlDoc, strPath4); 
            if (htName.ContainsKey(NAME_OPERATIONID))
            {
                throw new MalformedException("Duplicate attribute name:" + strRoot + ":operationID", GetMalformedDescription(""));
            }
            htName.Add(NAME_OPERATIONID, strVal);


            // Base parsing runs after the identifier lookups. CheckRequest below reads only
            // ssoMsg, not htName.
            base.ParseNameAttribute(strRequest);
        }




        
        /// <summary>
        /// Gathers every missing or empty field into one MalformedException. For example, a request
        /// lacking only EXECUTIONTIME fails with strRoot followed by " missed: EXECUTIONTIME".
        /// </summary>
        public override void CheckRequest()
        {
            String strText = strRoot + " missed:";
            bool bFound = false;
            if (!ssoMsg.Contains(NAME_SSOUSERID) || ssoMsg[NAME_SSOUSERID] == string.Empty)
            {
                bFound = true;
                strText += " ssoUserId";
            }
            if (!ssoMsg.Contains(KEY_PROVISIONINGAGENT) || ssoMsg[KEY_PROVISIONINGAGENT] == string.Empty)
            {
                bFound = true;
                strText += " PROVISIONINGAGENT";
            }
            if (!ssoMsg.Contains("EXECUTIONTIME") || ssoMsg["EXECUTIONTIME"] == string.Empty)
            {
                bFound = true;
                strText += " EXECUTIONTIME";
            }
            if (bFound)
            {
                throw new MalformedException(strText, GetMalformedDescription(""));
            }
        }

        /// <summary>
        /// Deletes by strUserId; the identifiers in htName play no part in choosing the user.
        /// </summary>
        public override void ProcessRequest(IStorage iStor)
        {
            IUser provUser = iStor.GetUser(strUserId); 

            if (provUser.Exists == false)
            {
                throw new UserNotFoundException(LocalizationManager.GetString("Storage~Error.UserNotFound"));
            }
            
            provUser.Delete();
        }

        public override Dorvinor.Provisioning.EventLog.EventType Type
        {
            get { return TYPE; }
        }

    }
}
