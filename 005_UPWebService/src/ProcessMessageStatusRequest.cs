/*
 * Handles a status request: the base class fetches the stored instruction, and this class then
 * builds the success response XML. The response root is named after the command followed by
 * RESP_RESPONSE. It contains the request ID and a status-result element, and that element holds an
 * attribute list with the provisioner GUID and every instruction field that ProcessRequest set.
 */
using System;
using System.Xml;
using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;

namespace UPWebService {
	public class ProcessMessageStatusRequest : ProcessMessageCommandRequest {
		public ProcessMessageStatusRequest() {}
		public ProcessMessageStatusRequest(string strCommand, string strGuid) 
			: base(strCommand, strGuid) {}
		static EventType TYPE = EventType.StatusRequest;
		public override void ProcessRequest(IStorage iStor) {
			base.ProcessRequest(iStor); //throws exceptions if problem
			// Reached only when the base lookup did not throw.
			responseValue = RESP_SUCCESS;
		}
		
		/// <summary>
		/// Creating Response Message for Status request
		/// </summary>
		/// <returns>status response xml document</returns>
		public override string CreateXmlResponseSuccess(string strRespMsg) {
			XmlDocument xmlDoc = CreateXmlDoc();
			string strCmd = Command;
			string provisionerGuid = Guid;
			string strResponse = strCmd + RESP_RESPONSE;
			string strResult = RESP_COMMON + responseValue;
			XmlElement respNode = xmlDoc.CreateElement(strResponse);
			XmlNode rootNode = xmlDoc.AppendChild(respNode);
			respNode = xmlDoc.CreateElement(NAME_REQUESTID); //from attribute to node requestID has its own attributes
			// The RequestId getter throws WebSrvException if the stored ID is not a valid GUID.
			respNode.InnerText = RequestId.ToString();
			XmlNode nameNode = rootNode.AppendChild(respNode);
			respNode = xmlDoc.CreateElement(RESP_STATUSRESULT);
			respNode.SetAttribute(RESP_RESULT, strResult);
			nameNode= rootNode.AppendChild(respNode);
			respNode = xmlDoc.CreateElement(RESP_ATTRIBUTES);
			// The attribute list is nested inside the status-result element, not placed directly
			// under the root.
			XmlNode attNode = nameNode.AppendChild(respNode);
			AddAttribute(xmlDoc, attNode, RESP_PROVIGUID, provisionerGuid);

			// Fields that storage did not supply stay null and are left out.
			if (instructionState!=null) { 
				AddAttribute(xmlDoc, attNode, OPERATION_STATE, instructionState);
			}
			if (instructionResult!=null) { 
				AddAttribute(xmlDoc, attNode, RESULT_CODE, instructionResult);
			}
			if (instructionResultDescription!=null) { 
				AddAttribute(xmlDoc, attNode, RESULT_DESCRIPTION, instructionResultDescription);
			}
			if (instructionModifiedTime!=null) { 
				AddAttribute(xmlDoc, attNode, MODIFIED, instructionModifiedTime);
			}

			return xmlDoc.InnerXml;
		}

		public override EventType Type {
			get {
				return TYPE;
			}
		}
	}
}
