/*
 * Reads a provisioning request's identifiers from XML into htName and checks that the required
 * values are present. It then loads the stored instruction that matches the request GUID for the
 * current user. Parsed values in htName and the fields ssoMsg, strUserId and strCommand from the
 * base class feed CheckRequest and ProcessRequest, so ParseNameAttribute has to run first.
 * ProcessRequest leaves the instruction's state, result, description and modified time in
 * protected fields, and subclasses turn these into response XML using AddAttribute.
 */
using System;
using System.Resources;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Storage;

namespace UPWebService {
public abstract class ProcessMessageCommandRequest : ProcessMessageBase {
	
	/// <summary>
	/// Guid.Empty means the request ID has not been parsed yet; the RequestId getter fills it in on
	/// first use and keeps it from then on.
	/// </summary>
	private Guid requestId = System.Guid.Empty;

	/// <summary>
	/// Keyed by the NAME_* constants; ParseNameAttribute fills it, and CheckRequest and RequestId
	/// read it.
	/// </summary>
	protected Hashtable htName = new Hashtable();

	//---- for response ------
	protected string responseValue = String.Empty;

	//---- for response from storage ------
	protected string instructionState;
	/// <summary>
	/// These stay null until ProcessRequest reads storage, and subclasses leave null ones out of
	/// the response.
	/// </summary>
	protected string instructionResult;
	protected string instructionResultDescription;
	protected string instructionModifiedTime;

	//-------------------------------------------------------
	protected static string INSTRUCTION_RESULT = "ResultCode";
	protected static string RESULT_CODE = "Result";
	protected static string INSTRUCTION_RESULT_DESCRIPTION = "RESULTSDESCRIPTION";
	protected static string RESULT_DESCRIPTION = "Description";
	protected static string OPERATION_TYPE = "OperationType";
	protected static string OPERATION_STATE = "InstructionState";
	/// <summary>
	/// Stored numeric state codes that mapInstructionStateCode turns into the names below.
	/// </summary>
	protected static string OP_PENDING_CODE = "0";
	protected static string OP_RETRIEVED_CODE = "1";
	protected static string OP_PROCESSED_CODE = "2";
	protected static string OP_PENDING = "PENDING";
	protected static string OP_RETRIEVED = "RETRIEVED";
	protected static string OP_PROCESSED = "PROCESSED";
	protected static string MODIFIED = "Modified";
	protected static string SUCCESS = "SUCCESS";
	protected static string FAILED = "FAILED";
	protected static string RETRIEVED = "Retrieved";

	public ProcessMessageCommandRequest() {}
	public ProcessMessageCommandRequest(string strCommand, string strGuid) : base(strCommand, strGuid) {}

	//--- get attribute by merging path and node name ---
	private string GetAttributeByName(XmlDocument xmlDoc, string strPath, string strNode) {
		string strAttr = "";
		try {
			// Compiles strPath against the whole document and returns the strNode attribute of the
			// first matching node whose attribute is non-empty.
			XPathNavigator xPath = xmlDoc.CreateNavigator();
			XPathExpression xPathExpr = xPath.Compile(strPath);
			// This throw happens inside the try, so the catch below wraps it again as an "XmlDoc
			// problem" exception.
			if (xPathExpr.ReturnType == XPathResultType.Error) {
				throw new MalformedException(
					"PathExpression Error:" + strRoot + ":" + strPath
					, GetMalformedDescription(""));
			} else if (xPathExpr.ReturnType == XPathResultType.NodeSet) {
				// Only node-set expressions are evaluated; a path that yields a number, string or
				// boolean leaves the result as "".
				XPathNodeIterator xPathIt = xPath.Select(xPathExpr);
				while (xPathIt.MoveNext()) {
					// Matches with an empty or absent attribute are skipped. If two nodes match
					// and only the second has the attribute set to "x", the result is "x".
					strAttr = xPathIt.Current.GetAttribute(strNode, string.Empty);
					if (strAttr != "") {
						return strAttr;
					}
				}
			}
		} catch (Exception e) {
			throw new MalformedException("XmlDoc problem:" + strRoot,
				GetMalformedDescription(""), e);
		}

		// Returns "" when no node matches or no match has a non-empty attribute.
		return strAttr;
	}

	//--- get value of the attribute by one path ---
	private string GetAttributeByValue(XmlDocument xmlDoc, string strPath) {
		string strAttr = "";
		try {
			XPathNavigator xPath = xmlDoc.CreateNavigator();
			XPathExpression xPathExpr = xPath.Compile(strPath);
			if (xPathExpr.ReturnType == XPathResultType.Error) {
				throw new MalformedException("PathExpression Error:" + strRoot + ":" + strPath, GetMalformedDescription(""));
			} else if (xPathExpr.ReturnType == XPathResultType.NodeSet) {
				XPathNodeIterator xPathIt = xPath.Select(xPathExpr);
				while (xPathIt.MoveNext()) {
					// Value is the node's text content, so for an element this joins all of its
					// descendant text.
					strAttr = xPathIt.Current.Value;
					if (strAttr != "") {
						return strAttr;
					}
				}
			}
		} catch (Exception e) {
			throw new MalformedException("XmlDoc problem:" + strRoot,
				GetMalformedDescription(""), e);
		}

		return strAttr;
	}

	//--- must use xpath to get the elements and attributes of sub node of root ---
	//--- get top level nodes beside root, require parsing attributes of sub node of root ---
	public override void ParseNameAttribute(string strRequest) {
		string strValue = "";

		string providerPath = "*/providerIdentifier";
		string firstPath = providerPath + "/providerID";
		string operationPath = "*/operationIdentifier";
		string secondPath = operationPath + "/operationID";
		string requestPath = "*/requestIdentifier";
		string thirdPath = requestPath + "/requestID";

		XmlDocument xmlDoc = new XmlDocument();
		xmlDoc.LoadXml(strRequest);

		// The ID type comes from an attribute on the identifier element, and the ID itself comes
		// from the text of its child element.
		strValue = GetAttributeByName(xmlDoc, providerPath, NAME_PROVIDTYPE);
		// htName is never cleared, so calling ParseNameAttribute a second time on the same
		// instance fails at this first check.
		if (htName.ContainsKey(NAME_PROVIDTYPE)) {
			throw new MalformedException("Duplicate attribute name:" + strRoot + ":providerIDType",
				GetMalformedDescription(""));
		}
		htName.Add(NAME_PROVIDTYPE, strValue);

		strValue = GetAttributeByValue(xmlDoc, firstPath);
		if (htName.ContainsKey(NAME_PROVIDERID)) {
			throw new MalformedException("Duplicate attribute name:" + strRoot + ":providerID",
				GetMalformedDescription(""));
		}
		htName.Add(NAME_PROVIDERID, strValue);

		strValue = GetAttributeByName(xmlDoc, operationPath, NAME_OPERIDTYPE);
		if (htName.ContainsKey(NAME_OPERIDTYPE)) {
			throw new MalformedException("Duplicate attribute name:" + strRoot + ":operationIDType",
				GetMalformedDescription(""));
		}
		htName.Add(NAME_OPERIDTYPE, strValue);

		strValue = GetAttributeByValue(xmlDoc, secondPath);
		if (htName.ContainsKey(NAME_OPERATIONID)) {
			throw new MalformedException("Duplicate attribute name:" + strRoot + ":operationID",
				GetMalformedDescription(""));
		}
		htName.Add(NAME_OPERATIONID, strValue);

		strValue = GetAttributeByValue(xmlDoc, thirdPath);
		if (htName.ContainsKey(NAME_REQUESTID)) {
			throw new MalformedException("Duplicate attribute name:" + strRoot + ":requestID",
				GetMalformedDescription(""));
		}
		htName.Add(NAME_REQUESTID, strValue);

		// Common attributes are parsed after the request-specific ones.
		base.ParseNameAttribute(strRequest); //level one parsing for common atributes
	}
	
	public override void CheckRequest() {
		// Collects every missing name before throwing, so a request lacking both the user ID and
		// the request ID gives "<root> missed: ssoUserId requestID".
		string missingAttrs = strRoot + " missed:";
		bool bMissing = false;

		if ((!ssoMsg.Contains(NAME_SSOUSERID)) || ssoMsg[NAME_SSOUSERID]==string.Empty) {
			bMissing = true;
			missingAttrs += " ssoUserId";
		}
		if ((!ssoMsg.Contains(KEY_PROVISIONINGAGENT)) || ssoMsg[KEY_PROVISIONINGAGENT]==string.Empty) { 
			bMissing = true;
			missingAttrs += " PROVISIONINGAGENT";
		}
		if (!htName.Contains(NAME_REQUESTID) || (string)htName[NAME_REQUESTID]==string.Empty) {
			bMissing = true;
			missingAttrs += " requestID";
		}

		if (bMissing) {
			throw new MalformedException(missingAttrs, GetMalformedDescription(""));
		}
	}	

	public override void ProcessRequest(IStorage iStor) {
		// Relies on strUserId having been set during parsing.
		IUser currentUser = iStor.GetUser(strUserId);
		
		if (!currentUser.Exists) {
			throw new global::Dorvinor.Provisioning.Resources.WebSrvException(
				"No user: " + strUserId + " Cmd: " + strCommand,
				GetWebSrvDescription(""));
		}
		try {
			SSOData resData = currentUser.ReadInstruction(RequestId);
			// The state code is read from the OperationType entry; when that entry is absent, the
			// state is reported as PENDING.
			string code = resData.GetString(OPERATION_TYPE);
			if (code!=null) {
				instructionState = mapInstructionStateCode(code);
			} else {
				instructionState = OP_PENDING;
			}
			instructionResult = resData.GetString(INSTRUCTION_RESULT);
			instructionResultDescription = resData.GetString(INSTRUCTION_RESULT_DESCRIPTION);
			byte[] splTime = resData.GetBytes(MODIFIED);
			// An empty buffer leaves instructionModifiedTime null, so the Modified attribute is
			// left out of the response.
			if (splTime.Length!=0) { // if no data, just skip
				instructionModifiedTime = GetDateFromSystemTimeBuf(splTime);
			}
		} catch (EntryNotFoundException) {
			// responseValue is set before rethrowing so the caller can report "no such request".
			responseValue = RESP_NO_SUCH_REQUEST;
			throw new EntryNotFoundException(RESP_NO_SUCH_REQUEST);

		}
	}	

	//always access requestID through this property
	public Guid RequestId {
		get {
			// Parses once; later reads return the cached value without touching htName.
			if (requestId.Equals(System.Guid.Empty)) {
				string strGuid = (string)htName[NAME_REQUESTID];
				try {
					// Passing a missing htName entry (null) raises ArgumentNullException, and
					// malformed text raises FormatException; both are turned into WebSrvException.
					requestId = new Guid(strGuid);
				} catch (ArgumentNullException) {
					throw new global::Dorvinor.Provisioning.Resources.WebSrvException(
						"Null guid: " + strUserId + " Cmd: " + strCommand + " reqID: ", GetWebSrvDescription(""));
				} catch (FormatException) {
					throw new global::Dorvinor.Provisioning.Resources.WebSrvException(
						"No guid: " + strUserId + " Cmd: " + strCommand + " reqID: " + strGuid, GetWebSrvDescription(""));
				}
			}

			return requestId;
		}
	}	
	
	protected void AddAttribute(XmlDocument xmlDoc, XmlNode attributesNode, string name, string valu) {
		// Produces a RESP_ATTR element with a name attribute and a child "value" element that
		// holds the text.
		XmlElement node = xmlDoc.CreateElement(RESP_ATTR);
		node.SetAttribute("name", name);
		XmlNode attNd = attributesNode.AppendChild(node);
		XmlElement attValue = xmlDoc.CreateElement("value");
		attValue.InnerText = valu;
		attNd.AppendChild(attValue);
	}	
	
	//map instruction state numbers to the names of the status codes
	//SPL_OP_PENDING	0 
	//SPL_OP_RETRIEVED	1 
	//SPL_OP_PROCESSED	2
	private string mapInstructionStateCode(string stateCode) {
		// For example, "1" returns "RETRIEVED"; any code other than "0", "1" or "2" is returned
		// unchanged.
		if (stateCode.Equals(OP_PENDING_CODE)) {
			return OP_PENDING;
		} else if (stateCode.Equals(OP_RETRIEVED_CODE)) {
			return OP_RETRIEVED;
		} else if (stateCode.Equals(OP_PROCESSED_CODE)) {
			return OP_PROCESSED;
		} else {
			return stateCode;
		}
	}
}
}
