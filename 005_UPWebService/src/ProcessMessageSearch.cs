/*
 * Handles an SPML search for one user's logons. ParseNameAttribute reads name/value pairs from the
 * request's substrings and attribute elements into two tables, capturing the user id along the
 * way. CheckRequest requires the user id, the application id and a non-empty provisioningAgent
 * among the substrings. ProcessRequest then loads that user from storage, and
 * CreateXmlResponseSuccess writes a searchResult carrying an identifier and an application
 * attribute for each logon. The response step depends on ProcessRequest having already set
 * userFromSearch.
 */
#region

using System;
using System.Collections;
using System.Text;
using System.Xml;
using XPath = System.Xml.XPath;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;


#endregion

/// <summary>
///    Summary description for ProcessMessageSearch
/// </summary>
namespace UPWebService
{
    public class ProcessMessageSearch : ProcessMessageBase
    {
        private static Dorvinor.Provisioning.EventLog.EventType TYPE;

        private Hashtable htNameSubStr;
        private Hashtable htNameAttr;
        /// <summary>
        /// Set by ProcessRequest to hold the single user found; read when the success response is
        /// built.
        /// </summary>
        private IUser[] userFromSearch;

        public ProcessMessageSearch()
        {
            htNameSubStr = new Hashtable();
            htNameAttr = new Hashtable();
        }

        public ProcessMessageSearch(string strCommand, string strGuid)
            : base(strCommand, strGuid)
        {
            htNameSubStr = new Hashtable();
            htNameAttr = new Hashtable();
        }

        #region NAME

        /// <summary>
        /// Walks every node matched by strPath, keying ht by the node's strNode attribute and
        /// storing the node's text. A name already present in ht is rejected as malformed, and a
        /// name equal to NAME_SSOUSERID also sets strUserId. Any exception raised inside, including
        /// those thrown here, is rethrown wrapped in an "XmlDoc problem" MalformedException.
        /// </summary>
        private void GetAttributePair(XmlDocument xmlDoc, String strPath, String strNode, Hashtable ht)
        {
            String strName ="";
            String strValue ="";
            try
            {
                XPath.XPathNavigator navigator = xmlDoc.CreateNavigator();
                XPath.XPathExpression expr1 = navigator.Compile(strPath);
                if (expr1.ReturnType == XPath.XPathResultType.Error)
                {
                    throw new MalformedException("PathExpression Error:" + strRoot + ":" + strPath, GetMalformedDescription(""));
                }

                // Only node-set expressions are iterated, so a path that evaluates to a number,
                // string or boolean adds nothing.
                if (expr1.ReturnType == XPath.XPathResultType.NodeSet)
                {
                    XPath.XPathNodeIterator iterator = navigator.Select(expr1);
                    while (iterator.MoveNext())
                    {
                        strName = iterator.Current.GetAttribute(strNode, string.Empty);
                        strValue = iterator.Current.Value;
                        if (ht.ContainsKey(strName))
                        {
                            throw new MalformedException("Duplicate attribute name:" + strRoot + ":" + strName, GetMalformedDescription(""));
                        }
                        if (strName == NAME_SSOUSERID)
                        {
                            this.strUserId = strValue;
                        }
                        ht.Add(strName, strValue);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MalformedException("XmlDoc problem:" + strRoot, GetMalformedDescription(""), ex);
            }
        }

        /// <summary>
        /// Invalid XML throws from LoadXml before either table is filled. Both paths are relative
        /// to the document element: for example, &lt;r&gt;&lt;x&gt;&lt;substrings
        /// name="ssoUserId"&gt;u1&lt;/substrings&gt;&lt;/x&gt;&lt;/r&gt; adds ssoUserId=u1 to
        /// htNameSubStr.
        /// </summary>
        public override void ParseNameAttribute(string strRequest)
        {
            string strSubStrAttr1 = "*/*/substrings";
            string strSubStrAttr2 = "*/attributes/attribute";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strRequest);

            GetAttributePair(xmlDoc, strSubStrAttr1, "name", htNameSubStr);
            GetAttributePair(xmlDoc, strSubStrAttr2, "name", htNameAttr);
        }

        #endregion

        /// <summary>
        /// Collects every missing item into a single message before throwing, so all the gaps are
        /// reported together. provisioningAgent must also be non-empty.
        /// </summary>
        public override void CheckRequest()
        {
            String strText = strRoot + " missed:";
            bool bFound = false;
            if (!htNameSubStr.ContainsKey(NAME_SSOUSERID))
            {
                bFound = true;
                strText += " ssoUserId";
            }
            if (!htNameSubStr.ContainsKey(NAME_APPLICATIONID))
            {
                bFound = true;
                strText += " creationTime";
            }
            if (!htNameSubStr.ContainsKey("provisioningAgent") ||
                (string)htNameSubStr["provisioningAgent"] == string.Empty)
            {
                bFound = true;
                strText += " provisioningAgent";
            }
            if (bFound)
            {
                throw new MalformedException(strText, GetMalformedDescription(""));
            }
        }

        public override string CreateXmlResponseSuccess(string strRespMsg)
        {
            // Used to strip trailing NUL characters from the stored UID and application values.
            char[] charsToTrim = new char[] { '\0' };

            string strCmd = Command;

            XmlDocument xmlDoc = CreateXmlDoc();
            XmlNode xmlNode;
            XmlElement xmlElmt;
            xmlElmt = xmlDoc.CreateElement(strCmd + RESP_RESPONSE);
            xmlElmt.SetAttribute(RESP_RESULT, "urn:oasis:names:tc:SPML:1:0#success");
            // The response element becomes the document root, and every searchResult is appended
            // under it through xmlNodeTmp.
            xmlNode = xmlDoc.AppendChild(xmlElmt);

            int iMax = userFromSearch.Length;
            string strMatch = "";
            XmlNode xmlNodeTmp = xmlNode;
            XmlNode xmlNodeSearchResult;

            for (int iUsrIdx = 0; iUsrIdx < iMax; iUsrIdx++)
            {
                //searchResult
                xmlElmt = xmlDoc.CreateElement(RESP_SEARCHRESULT);
                xmlNode = xmlNodeTmp.AppendChild(xmlElmt);
                xmlNodeSearchResult = xmlNode;

                //value0
                SSODataCollection ssoCollection = userFromSearch[iUsrIdx].Logons;
                // Each logon adds its own identifier and attributes pair to the same searchResult.
                // A user with two logons therefore yields two of each under one searchResult, and
                // a user with no logons yields an empty searchResult.
                foreach(SSOData ssoData in ssoCollection)
                {
                        xmlNode = xmlNodeSearchResult;
                        xmlElmt = xmlDoc.CreateElement(RESP_IDENTIFIER);
                        strMatch = "urn:oasis:names:tc:SPML:1:0#GUID";
                        xmlElmt.SetAttribute("type", strMatch);
                        xmlNode = xmlNode.AppendChild(xmlElmt);

                        xmlElmt = xmlDoc.CreateElement(RESP_ID);
                        // For example, a stored UID of "abc\0\0" is written out as "abc".
                        xmlElmt.InnerText = ssoData.GetString("UID").TrimEnd(charsToTrim);
                        xmlNode = xmlNode.AppendChild(xmlElmt);

                        //value1
                        xmlNode = xmlNodeSearchResult;
                        xmlElmt = xmlDoc.CreateElement(RESP_ATTRIBUTES);
                        xmlNode = xmlNode.AppendChild(xmlElmt);
                        xmlElmt = xmlDoc.CreateElement(RESP_ATTR);
                        xmlElmt.SetAttribute("name", NAME_APPLICATIONID);
                        xmlNode = xmlNode.AppendChild(xmlElmt);
                        xmlElmt = xmlDoc.CreateElement("value");
                        xmlElmt.InnerText = ssoData.GetString(NAME_CONFIGKEY).TrimEnd(charsToTrim);
                        xmlNode = xmlNode.AppendChild(xmlElmt);
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Looks up strUserId, which was set during parsing; a missing user is reported as
        /// malformed. The user is kept as a one-element array for CreateXmlResponseSuccess.
        /// </summary>
        public override void ProcessRequest(IStorage iStor)
        {
            IUser provUser = iStor.GetUser(strUserId);
            if (provUser.Exists == false)
            {
                throw new MalformedException("User problem: " + strUserId);
            }
            SSODataCollection logons = provUser.Logons;
            userFromSearch = new IUser[1];
            userFromSearch[0] = provUser;
        }

        public override Dorvinor.Provisioning.EventLog.EventType Type
        {
            get { return TYPE; }
        }
    }
}
