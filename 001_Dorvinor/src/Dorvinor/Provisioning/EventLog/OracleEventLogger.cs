/*
 * Writes events to and reads them from an Oracle table named ssoPMEventLog over OLE DB, writing
 * the SQL text inline. The constructor sets the connection string once from machine registry
 * values. It takes either the Server value itself when that contains "=", or the ConnectionString
 * template with %SERVER% and %CATALOG% filled in. AddEvent inserts one row with both dates as
 * TO_TIMESTAMP literals and the rest as positional parameters. Search assembles a WHERE text,
 * selects dates and type as text and parses them back, and InitializeDB runs a table script,
 * emptying the table when that fails with an OLE DB error.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.EventLog
{
	/// <summary>
	/// This class log events from the Provisioning Manager in a remote Oracle Database.
	/// 
	/// The following registry values are required under HKLM\Software\Dorvinor\PM\Server\EventLog:
	///		Server: String in the format: (DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=hostname)(PORT=1521))(CONNECT_DATA=(SID=TestDB)))
	///					This string is used as a valid datasource name (ADO) to make the connections to the Database.
	///		ConnectionString: String containing the connection to the Database.
	///		DBType: Type of database - SQL or ORA.  The Oracle Logger will be used if it matches ORA.
	/// 
	/// </summary>
	public class OracleEventLogger : IEventLogger
	{
		// Registry values
		private const string KEY_CONNECTION_STRING	= "ConnectionString";
		private const string KEY_SERVER				= "Server";
		private const string TOKEN_SERVER			= "%SERVER%";
		private const string TOKEN_CATALOG			= "%CATALOG%";
		private const string CATALOG_PM				= "ssoPM";
		private const string CATALOG_MASTER			= "master";
		private const string COL_APPLICATION		= "Application";
		private const string COL_EVENT_TYPE			= "EventType";
		private const string COL_EXECUTE_DATE		= "ExecuteDate";
		private const string COL_EXTRA_INFO			= "ExtraInfo";
		private const string COL_PROV_AGENT			= "ProvisioningAgent";
		private const string COL_TIME_STAMP			= "TimeStamp";
		private const string COL_USER				= "ProvisionedUser";
		private const string COL_COMMAND_GUID		= "CommandGuid";

		/// <summary>
		/// Ordinals into the SELECT list in Search, which returns time stamp, event type, user,
		/// application, execute date, agent and command guid in that order.
		/// </summary>
		private const int IDX_APPLICATION			= 3;
		private const int IDX_EVENT_TYPE			= 1;
		private const int IDX_EXECUTE_DATE			= 4;
		private const int IDX_PROV_AGENT			= 5;
		private const int IDX_CMD_GUID				= 6;
		private const int IDX_TIME_STAMP			= 0;
		private const int IDX_USER					= 2;

		// SQL Error Codes
		private const int ERROR_DATABASE_ALREAD_EXISTS		= 1801;

		/// <summary>
		/// To connect to Oracle simply create an OLEDB connection with the ADO provider:
		///		Server=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=hostname)(PORT=1521))(CONNECT_DATA=(SID=TestDB)))
		/// </summary>
		private string m_strConnectString;
		private string m_strConnectStringTemplate;

		private const string SQL_GREATER_THAN_EQUAL = " >= ";
		private const string SQL_LESS_THAN_EQUAL = " <= ";
		

		public OracleEventLogger()
		{
			RegistryNodeCollection oColl = RegistryNodeCollection.Instance;

			RegistryValueCollection oNodes = oColl.GetMachineValues();
			
			// A failed registry read leaves the connection string null, and AddEvent and Search
			// then skip their work.
			try
			{
				string strServer = oNodes.FindByPath("EventLog\\Server").Value;
				// If we are not given a full connection string, then use our template, 
				// otherwise just use their connection string directly.
				if(!strServer.Contains("="))
				{
					m_strConnectStringTemplate = oNodes.FindByPath("EventLog\\ConnectionString").Value;
					m_strConnectStringTemplate = m_strConnectStringTemplate.Replace(TOKEN_SERVER, strServer);
					m_strConnectString = m_strConnectStringTemplate.Replace(TOKEN_CATALOG, CATALOG_PM);
				}
				else
				{
					// A Server value containing "=", such as "Provider=...;Data Source=...", is
					// taken as the whole connection string and the template stays null;
					// InitializeDB repeats this test rather than using the template.
					m_strConnectString = strServer;
				}
			}
			catch{}
		}


		#region IEventLogger Members

		public void AddEvent(LogItem oItem)
		{
			if (m_strConnectString == null || m_strConnectString.Length == 0)
				return;

			OleDbConnection oConn = null;
			try
			{
				oConn = new OleDbConnection(m_strConnectString);
				oConn.Open();
			}
			catch(OleDbException oEx)
			{
				throw oEx;
			}

			try
			{
				OleDbCommand oCmd = oConn.CreateCommand();
				oCmd.CommandType = CommandType.Text;
				// ExtraInfo has no column in this INSERT, and Info is read without a null check,
				// so it must be set.
				oCmd.CommandText = "INSERT INTO ssoPMEventLog (TimeStamp, EventType, Application, ProvisionedUser," +
                    "ExecuteDate, ProvisioningAgent, CommandGuid) VALUES (";				
				// The .NET pattern yyyy/MM/dd:HH:mm:ss pairs with the Oracle mask, whose MM, DD
				// and MI mean month, day and minute; no fraction is written, so stored times are
				// whole seconds.
				oCmd.CommandText += "TO_TIMESTAMP('" + oItem.TimeStamp.ToString("yyyy/MM/dd:HH:mm:ss" ) 
					+ "', 'yyyy/MM/DD:HH24:MI:SS')";
				oCmd.CommandText += ", ?, ?, ?, ";
				oCmd.CommandText += "TO_TIMESTAMP('" + oItem.Info.ExecuteDate.ToString("yyyy/MM/dd:HH:mm:ss") 
					+ "', 'yyyy/MM/DD:HH24:MI:SS')";
				oCmd.CommandText += ", ?, ?)";

				// OLE DB binds ? markers by position, not by name, so these five values must be
				// added in the order their markers appear: event type, application, user, agent,
				// command guid, matching the column list.
				oCmd.Parameters.AddWithValue(COL_EVENT_TYPE, oItem.EventType);
				// Null strings are passed as DBNull.Value so the column gets SQL NULL.
				oCmd.Parameters.AddWithValue(COL_APPLICATION, oItem.Info.Application != null ? 
					(object) oItem.Info.Application : DBNull.Value);
				oCmd.Parameters.AddWithValue(COL_USER, oItem.Info.User != null ? 
					(object) oItem.Info.User : DBNull.Value);
				oCmd.Parameters.AddWithValue(COL_PROV_AGENT, oItem.Info.ProvisioningAgent != null ? 
					(object) oItem.Info.ProvisioningAgent : DBNull.Value);
				oCmd.Parameters.AddWithValue(COL_COMMAND_GUID, oItem.Info.CommandGuid != null ? 
					(object) oItem.Info.CommandGuid : DBNull.Value);				
				oCmd.ExecuteNonQuery();				
			}
			finally
			{
				oConn.Close();
				oConn.Dispose();
			}
		}

		public LogItemCollection Search(SearchEventCriteriaCollection criteria)
		{
			if (m_strConnectString == null || m_strConnectString.Length == 0)
				return new LogItemCollection();

			// Each condition is appended followed by "AND ", and the trailing one is cut after the
			// loop. A range with only a start date gives " WHERE TimeStamp  >=
			// TO_TIMESTAMP(...)AND ", trimmed to end at the closing parenthesis.
			string strWhere = " WHERE ";

			foreach (SearchEventCriteria oCrit in criteria)
			{		
				if (oCrit is SearchEventByDateRange)
				{
					SearchEventByDateRange oDateRange = (SearchEventByDateRange) oCrit;

					if (oDateRange.StartDate != VALUE.NO_DATE)
					{
						strWhere += "TimeStamp " + SQL_GREATER_THAN_EQUAL + " TO_TIMESTAMP('" + oDateRange.StartDate.ToString("yyyy/MM/dd:HH:mm:ss")
							+ "', 'yyyy/MM/DD:HH24:MI:SS')";
						strWhere += "AND ";
					}

					if (oDateRange.EndDate != VALUE.NO_DATE)
					{
						strWhere += "TimeStamp " + SQL_LESS_THAN_EQUAL + " TO_TIMESTAMP('" + oDateRange.EndDate.ToString("yyyy/MM/dd:HH:mm:ss")
							+ "', 'yyyy/MM/DD:HH24:MI:SS')";
						strWhere += "AND ";
					}
				}
				else if (oCrit is SearchEventByType)
				{
					SearchEventByType oTypes = (SearchEventByType) oCrit;
					
					strWhere += "EventType IN (";
					// Example: types 1 and 4 give "EventType IN (1,4," and the Substring drops the
					// last comma before ") " is added.
					foreach (int nType in oTypes)
					{
						strWhere += nType.ToString() + ",";
					}
					strWhere = strWhere.Substring(0, strWhere.Length - 1);
					strWhere += ") ";
					strWhere += "AND ";
				}
			}

			// With no usable criteria the text stays " WHERE " and is not appended, so the query
			// returns every row.
			if (strWhere != " WHERE ")
				strWhere = strWhere.Substring(0, strWhere.Length - "AND ".Length);

			
			OleDbConnection oConn = new OleDbConnection(m_strConnectString);
			
			oConn.Open();
			try
			{
				OleDbCommand oCmd = oConn.CreateCommand();
				oCmd.CommandType = CommandType.Text;
				// Dates and the event type come back as text, so they are parsed with Convert
				// below; the dates month-first, as the invariant culture reads them.
				oCmd.CommandText = "SELECT TO_CHAR(TimeStamp, 'MM/DD/YYYY HH24:MI:SS'), TO_CHAR(EventType), ProvisionedUser, " +
                    "Application,TO_CHAR(ExecuteDate, 'MM/DD/YYYY HH24:MI:SS'), ProvisioningAgent, CommandGuid FROM ssoPMEventLog";
				if (" WHERE " != strWhere)
					oCmd.CommandText += strWhere;

				OleDbDataReader oReader = oCmd.ExecuteReader(CommandBehavior.CloseConnection);
				
				LogItemCollection oItems = new LogItemCollection();

				while (oReader.Read())
				{
					LogItemInfo oInfo = new LogItemInfo();
					
					if (!oReader.IsDBNull(IDX_USER))
						oInfo.User = oReader.GetString(IDX_USER); 
					
					if (!oReader.IsDBNull(IDX_APPLICATION)) 
						oInfo.Application = oReader.GetString(IDX_APPLICATION);
					
					if (!oReader.IsDBNull(IDX_EXECUTE_DATE))
						oInfo.ExecuteDate = Convert.ToDateTime(oReader.GetString(IDX_EXECUTE_DATE), CultureInfo.InvariantCulture);	
					else
						oInfo.ExecuteDate = VALUE.NO_DATE;
				
					if (!oReader.IsDBNull(IDX_PROV_AGENT))
						oInfo.ProvisioningAgent = oReader.GetString(IDX_PROV_AGENT);
					
					if (!oReader.IsDBNull(IDX_CMD_GUID))
						oInfo.CommandGuid = oReader.GetString(IDX_CMD_GUID);

					LogItem oItem = new LogItem();
					// Time stamp and event type are read without a null check, so a NULL in either
					// column makes GetString throw.
					oItem.TimeStamp	= Convert.ToDateTime(oReader.GetString(IDX_TIME_STAMP), CultureInfo.InvariantCulture) ;
					oItem.EventType = (EventType) Convert.ToInt32(oReader.GetString(IDX_EVENT_TYPE) );
					oItem.Info		= oInfo;

					oItems.Add(oItem);
				}

				oReader.Close();
				
				return oItems;
			}
			catch( OleDbException oEx)
			{
				throw oEx;
			}
			finally
			{
				oConn.Close();
				oConn.Dispose();
			}

		}
		
		public void InitializeDB()
		{
			string strConnectString = "";

			RegistryNodeCollection oColl = RegistryNodeCollection.Instance;

			RegistryValueCollection oNodes = oColl.GetMachineValues();
			
			// Reads Server from the registry again and, when it holds no "=", uses the template
			// with the master catalog; unlike the SQL Server logger there is no step that creates
			// a database.
			strConnectString = oNodes.FindByPath("EventLog\\Server").Value;
			// If we are not given a full connection string, then use our template, 
			// otherwise just use their connection string directly.
			if(!strConnectString.Contains("="))
			{
				strConnectString = m_strConnectStringTemplate.Replace(TOKEN_CATALOG, CATALOG_MASTER);
			}

			OleDbConnection oConn = new OleDbConnection(strConnectString);
			
			try
			{
				oConn.Open();

				CreateTables(oConn);
			}
			finally
			{
				oConn.Close();
				oConn.Dispose();
			}
		}
		
		
		private void CreateTables(OleDbConnection oConn)
		{
			OleDbCommand oCmd = new OleDbCommand();
			oCmd.Connection = oConn;			
			OleDbTransaction oTrans = oConn.BeginTransaction();
			oCmd.Transaction = oTrans;

			try
			{
				// The script path is RESOURCES_PATH followed directly by the file name, so the
				// path must end with a separator; the whole file is sent as one command.
				StreamReader oReader = new StreamReader( String.Format("{0}ssoPMora.sql", VALUE.RESOURCES_PATH));				
				oCmd.CommandText = oReader.ReadToEnd();
				oReader.Close();
				oCmd.ExecuteNonQuery();					

				oTrans.Commit();
			}
			catch (OleDbException)
			{
				// Can happen if the table is already created (-955)

				try
				{
					oTrans.Rollback();
				}
				catch (System.Data.SqlClient.SqlException se)
				{
					throw se;
				}

				// We still have an open connection. Just delete the table's contents.
				try
				{
					// Any OleDbException from the script, not only one for an existing table, ends
					// here. All rows are then deleted outside the rolled-back transaction and the
					// method returns normally, so InitializeDB can erase logged events.
					oCmd.CommandText = "DELETE FROM ssoPMEventLog";
					// The rolled-back transaction can no longer be used, so the command is
					// detached from it before the DELETE.
					oCmd.Transaction = null;
					oCmd.ExecuteNonQuery();				

					return;

				}
				catch (System.Data.SqlClient.SqlException se)
				{
					throw se;
				}
			}
			catch (Exception ex)
			{
				// Other exceptions, such as a missing script file, roll back and are rethrown.
				try
				{
					oTrans.Rollback();
				}				
				catch (System.Data.SqlClient.SqlException se)
				{
					throw se;
				}

				throw ex;
			}
		}

		#endregion
	}
}
