/*
 * Plain value records: Logon holds an application name with modified and last-used times, and
 * Instruction holds an identifier, type, status, application, dates and agent.
 */
using System;

namespace Dorvinor.Provisioning
{
	/// <summary>
	///		Summary description for logonInformation.
	/// </summary>
	public struct Logon
	{
		public string AppName;
		public DateTime ModifiedDate;
		public DateTime LastUsedDate;
	}
	public struct Instruction
	{
		public Guid Guid;
		public string InstructionType;
		public string Status;
		public string AppName;
		public DateTime CreateDate;
		public DateTime ExecuteDate;
		public string ProvisioningAgent;
	}

}
