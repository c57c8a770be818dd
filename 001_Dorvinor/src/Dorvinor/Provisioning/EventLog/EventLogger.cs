/*
 * Chooses the event logger from the machine registry value EventLog\DBType: "ORA" gives an
 * OracleEventLogger and "SQL" a MsSqlEventLogger.
 */
using System.Data.Sql;

using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.EventLog
{
	/// <summary>
	/// Summary description for EventLogger.
	/// </summary>
	public static class EventLogger
	{
		
		public static IEventLogger Create()
		{
			RegistryNodeCollection oColl = RegistryNodeCollection.Instance;
			RegistryValueCollection oNodes = oColl.GetMachineValues();
			string strValue = oNodes.FindByPath("EventLog\\DBType").Value;
			switch (strValue)
			{
				case "ORA":
					return new OracleEventLogger();
				case "SQL":
					return new MsSqlEventLogger();
			}
			
			// Any other value, including null or a different letter case, returns null, so callers
			// must check the result.
			return null;
		}
		
	}
}
