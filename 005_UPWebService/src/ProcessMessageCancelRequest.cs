/*
 * Cancels a pending provisioning instruction for a user and reports the outcome as XML.
 * ProcessRequest runs the base processing, requires the instruction state to be pending, cancels
 * the instruction and then reads it back to confirm it is gone, storing the outcome in
 * responseValue. CreateXmlResponseSuccess echoes that outcome together with the request id and the
 * Guid.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Dorvinor.Provisioning.Storage;

namespace UPWebService
{
	public class ProcessMessageCancelRequest : ProcessMessageCommandRequest
	{

		new private static Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.CancelRequest;
		public ProcessMessageCancelRequest() : base()
		{
		}

		public ProcessMessageCancelRequest(string strCommand, string strGuid) : 
			base(strCommand, strGuid)
		{
		}

		public override void ProcessRequest(IStorage iStor)
		{
			base.ProcessRequest(iStor);
			IUser provUser = iStor.GetUser(strUserId);

			// verify state of the request
			try
			{
				// A null state skips this check; any state other than OP_PENDING is rejected
				// before anything is cancelled.
				if (instructionState != null
					&& !instructionState.Equals(ProcessMessageCommandRequest.OP_PENDING))
				{
					throw new InstructionStateException (ProcessMessageCommandRequest.OPERATION_TYPE 
						+ "=" + instructionState);
				}
				provUser.CancelInstruction(this.RequestId);
			}
			catch (EntryNotFoundException)
			{
				this.responseValue = RESP_NO_SUCH_REQUEST;
				throw new EntryNotFoundException(RESP_NO_SUCH_REQUEST);
			}

			// Reading the instruction back verifies the cancel: not found means it was removed and
			// the request succeeds, while still finding it records RESP_COULD_NOT_CANCEL and
			// throws.
			try
			{
				provUser.ReadInstruction(this.RequestId);
			}
			catch (EntryNotFoundException)
			{
				this.responseValue =  RESP_CANCELED;
				return;
			}
			this.responseValue = RESP_COULD_NOT_CANCEL;
			throw new EntryNotFoundException(RESP_COULD_NOT_CANCEL);
		}
		

		public override string CreateXmlResponseSuccess(string strRespMsg)
		{
			string strCmd = Command;
			string strProvGuid = Guid;
			
			XmlDocument xmlDoc = CreateXmlDoc();
			string strData = RESP_COMMAND + strCmd;
			string strResp = strCmd + RESP_RESPONSE;
			XmlElement rootElement = xmlDoc.CreateElement(strResp);


			XmlNode xmlNode = xmlDoc.AppendChild(rootElement);

			rootElement = xmlDoc.CreateElement(NAME_REQUESTID);
			rootElement.InnerText = RequestId.ToString();
			XmlNode xmlUIDNode = xmlNode.AppendChild(rootElement);

			// The result attribute is RESP_COMMON prefixed to the outcome that ProcessRequest
			// stored, so it reflects the cancel only after ProcessRequest has run.
			string strRetQual = RESP_COMMON + responseValue;
				
			rootElement = xmlDoc.CreateElement(RESP_CANCELRESULT);
			rootElement.SetAttribute(RESP_RESULT, strRetQual);

			xmlUIDNode = xmlNode.AppendChild(rootElement);

			rootElement = xmlDoc.CreateElement(RESP_ATTRIBUTES);
			xmlNode = xmlUIDNode.AppendChild(rootElement);
			rootElement = xmlDoc.CreateElement(RESP_ATTR);
			rootElement.SetAttribute(NAME_NAME, RESP_PROVIGUID);
			xmlNode = xmlNode.AppendChild(rootElement);

			rootElement = xmlDoc.CreateElement(NAME_VALUE);
			rootElement.InnerText = strProvGuid;
			xmlNode = xmlNode.AppendChild(rootElement);

			return xmlDoc.InnerXml;

		}
		
		public override Dorvinor.Provisioning.EventLog.EventType Type
		{
			get
			{
				return TYPE;
			}
		}
	}
}
