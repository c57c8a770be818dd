/*
 * Queues a delete instruction for a user. ProcessRequest removes the object class, language and
 * SSO user id entries from the parsed message and tags it with the delete instruction type. It
 * creates the user record if none exists and then adds the message as an instruction.
 */
using System;
using System.Xml.XPath;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;

namespace UPWebService
{
	public class ProcessMessageDel : ProcessMessageBase
	{
		public ProcessMessageDel() : base()
		{
		}
 
		public ProcessMessageDel(string strCommand, string strGuid) : base(strCommand, strGuid)
		{
		}

		public override void ProcessRequest(IStorage iStor)
		{
			ssoMsg.Remove(NAME_OBJECTCLASS);
			ssoMsg.Remove(NAME_LANGUAGE);
			ssoMsg.Remove(NAME_SSOUSERID);
			ssoMsg.Add(KEY_INSTRUCTION_TYPE, VALUE.INSTR_TYPE_DEL);
						
			IUser provUser = iStor.GetUser(strUserId);
			if (!provUser.Exists)
				provUser = iStor.CreateUser(strUserId);
		
			provUser.AddInstruction(ssoMsg);
	
		}
		
		new private static Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.DeleteLogon;

		public override Dorvinor.Provisioning.EventLog.EventType Type
		{
			get
			{
				return TYPE;
			}
		}
	}
}
