/*
 * Writes events to and reads them from a SQL Server database through text commands built by
 * InsertSqlStatement and SelectSqlStatement. The constructor sets two connection strings once from
 * machine registry values: a template that still holds %CATALOG%, and the working string with that
 * token set to the ssoPM catalog. AddEvent and Search use the working string and do nothing, or
 * return an empty collection, when it is missing. InitializeDB uses the template with the master
 * catalog to create the ssoPM database and then runs a table script in it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.EventLog
{
	/// <summary>
	/// This class logs events from the Provisioning Manager in a remote MS Sql Server Database.
	/// 
	/// The following registry values are required under HKLM\Software\Dorvinor\PM\Server\EventLog:
	///		Server: String containing the name of the server hosting the Database.
	///		ConnectionString: String containing the connection to the Database.  The token %SERVER%
	///			will be replaced with the actual server name that the Database resides on.
	///			The token %CATALOG% will be replaced with the database name.
	///		DBType: Type of database - SQL or ORA.  The MSSql Logger will be used if it matches SQL.
	/// 
	/// </summary>
	public class MsSqlEventLogger:IEventLogger
	{
		// Registry values
		private const string KEY_CONNECTION_STRING	= "ConnectionString";
		private const string KEY_SERVER				= "Server";
		private const string TOKEN_SERVER			= "%SERVER%";
		private const string TOKEN_CATALOG			= "%CATALOG%";
		private const string CATALOG_PM				= "ssoPM";
		private const string CATALOG_MASTER			= "master";

		private const string COL_APPLICATION		= "[Application]";
		private const string COL_EVENT_TYPE			= "[EventType]";
		private const string COL_EXECUTE_DATE		= "[ExecuteDate]";
		private const string COL_EXTRA_INFO			= "[ExtraInfo]";
		private const string COL_PROV_AGENT			= "[ProvisioningAgent]";
		private const string COL_TIME_STAMP			= "[TimeStamp]";
		private const string COL_USER				= "[ProvisionedUser]";
		private const string COL_COMMAND_GUID		= "[CommandGuid]";

		/// <summary>
		/// Reader ordinals; they must match the order of the column array given to AddColumn in
		/// Search: time stamp, event type, user, application, execute date, agent and command guid
		/// as 0 to 6.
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

		private string m_strConnectString;
		private string m_strConnectStringTemplate;

		private const string SQL_GREATER_THAN_EQUAL = " >= ";
		private const string SQL_LESS_THAN_EQUAL = " <= ";

		/// <summary>
		/// Constructor.
		/// </summary>
		public MsSqlEventLogger()
		{
			RegistryNodeCollection oColl = RegistryNodeCollection.Instance;

			RegistryValueCollection oNodes = oColl.GetMachineValues();
			
			// If any registry read or replace fails, the remaining fields stay null; AddEvent and
			// Search then skip their work, and InitializeDB needs the template to have been set.
			try
			{
				string strServer = oNodes.FindByPath("EventLog\\Server").Value;
				m_strConnectStringTemplate = oNodes.FindByPath("EventLog\\ConnectionString").Value;
				// Example: template "Data Source=%SERVER%;Initial Catalog=%CATALOG%" with Server
				// "db1" gives "Data Source=db1;Initial Catalog=%CATALOG%", kept for InitializeDB;
				// the next line makes the catalog ssoPM.
				m_strConnectStringTemplate = m_strConnectStringTemplate.Replace(TOKEN_SERVER, strServer);
				m_strConnectString = m_strConnectStringTemplate.Replace(TOKEN_CATALOG, CATALOG_PM);
			}
			catch{}
		}

		#region IEventLogger Members

		public void AddEvent(LogItem oItem)
		{
			if (m_strConnectString == null || m_strConnectString.Length == 0)
				return;

			SqlConnection oConn = new SqlConnection(m_strConnectString);

			oConn.Open();
			try
			{				
				InsertSqlStatement oSql = new InsertSqlStatement();
				// The time stamp goes in as a quoted text literal, month first and with
				// milliseconds after a colon.
				oSql.AddColumn(COL_TIME_STAMP, oItem.TimeStamp.ToString("MM/dd/yyyy HH:mm:ss:fff"));
				oSql.AddColumn(COL_EVENT_TYPE, (int) oItem.EventType );
			
				// Empty extra info is left out of the column list rather than written as an empty
				// string.
				if (oItem.ExtraInfo.Length > 0)
					oSql.AddColumn(COL_EXTRA_INFO, oItem.ExtraInfo );

				if (oItem.Info != null)
				{
					if (oItem.Info.Application != null)
						oSql.AddColumn( COL_APPLICATION, oItem.Info.Application );

					if (oItem.Info.User != null)
						oSql.AddColumn(COL_USER, oItem.Info.User );

					// An execute date equal to VALUE.NO_DATE is left out, as are null strings in
					// Info, so those columns get no value from this statement.
					if (oItem.Info.ExecuteDate != VALUE.NO_DATE)
						oSql.AddColumn(COL_EXECUTE_DATE, oItem.Info.ExecuteDate.ToString("MM/dd/yyyy HH:mm:ss:fff") );

					if (oItem.Info.ProvisioningAgent != null)
						oSql.AddColumn(COL_PROV_AGENT, oItem.Info.ProvisioningAgent);

					if (oItem.Info.CommandGuid != null)
						oSql.AddColumn(COL_COMMAND_GUID, oItem.Info.CommandGuid);
				}

				SqlCommand oCmd = oConn.CreateCommand();
				oCmd.CommandType = CommandType.Text;
				oCmd.CommandText = oSql.SqlText;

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

			SelectSqlStatement oSql = new SelectSqlStatement();
			oSql.AddColumn(new string[] { COL_TIME_STAMP, COL_EVENT_TYPE, COL_USER, COL_APPLICATION,
						   COL_EXECUTE_DATE, COL_PROV_AGENT, COL_COMMAND_GUID } );

			// Each date range adds up to two inclusive conditions and each type criterion one IN
			// list; SelectSqlStatement joins them all with AND.
			foreach (SearchEventCriteria oCrit in criteria)
			{		
				if (oCrit is SearchEventByDateRange)
				{
					SearchEventByDateRange oDateRange = (SearchEventByDateRange) oCrit;

					if (oDateRange.StartDate != VALUE.NO_DATE)
					{	
						// SqlDateTime throws for a date outside the SQL Server datetime range, so
						// such a bound fails before any query runs.
						oSql.AddWhere(COL_TIME_STAMP + SQL_GREATER_THAN_EQUAL + "'" + new SqlDateTime(oDateRange.StartDate).ToSqlString().Value + "'" );
					}

					if (oDateRange.EndDate != VALUE.NO_DATE)
					{
						oSql.AddWhere(COL_TIME_STAMP + SQL_LESS_THAN_EQUAL + "'" + new SqlDateTime(oDateRange.EndDate).ToSqlString().Value + "'");
					}
				}
				else if (oCrit is SearchEventByType)
				{
					SearchEventByType oTypes = (SearchEventByType) oCrit;
		
					oSql.AddWhereIntArray(COL_EVENT_TYPE, oTypes);
				}
			}
			
			SqlConnection oConn = new SqlConnection(m_strConnectString);
			
			oConn.Open();
			try
			{
				SqlCommand oCmd = oConn.CreateCommand();
				oCmd.CommandType = CommandType.Text;
				oCmd.CommandText = oSql.SqlText;

				// CloseConnection makes closing the reader close the connection too; the Close in
				// finally also covers an exception while reading.
				SqlDataReader oReader = oCmd.ExecuteReader(CommandBehavior.CloseConnection);
				
				LogItemCollection oItems = new LogItemCollection();

				while (oReader.Read())
				{
					LogItemInfo oInfo = new LogItemInfo();
					
					if (!oReader.IsDBNull(IDX_USER)) // In this type of the order this function is written!
						oInfo.User				= oReader.GetString(IDX_USER);
					
					if (!oReader.IsDBNull(IDX_APPLICATION)) // In this type of the order this function is written!
						oInfo.Application		= oReader.GetString(IDX_APPLICATION);

					// A NULL execute date maps to VALUE.NO_DATE instead of the current time
					// LogItemInfo sets by default, matching what AddEvent leaves out.
					if (!oReader.IsDBNull(IDX_EXECUTE_DATE))
						oInfo.ExecuteDate		= oReader.GetSqlDateTime(IDX_EXECUTE_DATE).Value;	
					else
						oInfo.ExecuteDate		= VALUE.NO_DATE;

					if (!oReader.IsDBNull(IDX_PROV_AGENT)) // In this type of the order this function is written!
						oInfo.ProvisioningAgent	= oReader.GetString(IDX_PROV_AGENT);

					if (!oReader.IsDBNull(IDX_CMD_GUID)) // In this type of the order this function is written!
						oInfo.CommandGuid		= oReader.GetString(IDX_CMD_GUID);

					LogItem oItem = new LogItem();
					// Time stamp and event type are read without a null check; a NULL in either
					// column makes .Value throw.
					oItem.TimeStamp	= oReader.GetSqlDateTime(IDX_TIME_STAMP).Value;
					oItem.EventType = (EventType) oReader.GetSqlInt32(IDX_EVENT_TYPE).Value;
					oItem.Info		= oInfo;

					oItems.Add(oItem);
				}

				oReader.Close();
				
				return oItems;
			}
			finally
			{
				oConn.Close();
				oConn.Dispose();
			}
		}
		

		
		/// <summary>
		/// Connects through the master catalog because ssoPM may not exist yet; CreateDatabase must
		/// run before CreateTables, which switches into the new database on the same connection.
		/// </summary>
		public void InitializeDB()
		{
			string strConnectString = m_strConnectStringTemplate.Replace(TOKEN_CATALOG, CATALOG_MASTER);

			SqlConnection oConn = new SqlConnection(strConnectString);

			try
			{

				oConn.Open();
				
				CreateDatabase(oConn);
				
				CreateTables(oConn);
			}
			finally
			{
				oConn.Close();
				oConn.Dispose();
			}
		}
		

		private void CreateDatabase(SqlConnection oConn)
		{
			try
			{
				SqlCommand oCmd = new SqlCommand();
				oCmd.Connection = oConn;

				// The IF NOT EXISTS check against sysdatabases lets this run again without failing
				// when ssoPM already exists.
				oCmd.CommandText = String.Format(@"IF NOT EXISTS (SELECT * FROM dbo.sysdatabases WHERE NAME='{0}')
					BEGIN
						CREATE DATABASE {0}
					END", CATALOG_PM );

				oCmd.ExecuteNonQuery();
			}
			catch(Exception)
			{
				throw;
			}
				
		}
		

		private void CreateTables(SqlConnection oConn)
		{
			SqlTransaction oTrans = oConn.BeginTransaction();

			// Do not dispose of an SqlCommand that was joined in a transcation since
			// it will complain later.
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;			
			oCmd.Transaction = oTrans;
			try
			{				
				// USE changes the connection's current database, so the script's objects are
				// created in ssoPM rather than master.
				oCmd.CommandText = String.Format("USE {0}", CATALOG_PM );
				oCmd.ExecuteNonQuery();

				// RESOURCES_PATH is joined with no separator, so it must end in one; a path ending
				// in "res\" gives "res\ssoPM.sql". The whole file runs as one command, so it must
				// form a single batch.
				StreamReader oReader = new StreamReader( String.Format("{0}ssoPM.sql", VALUE.RESOURCES_PATH));
				oCmd.CommandText = oReader.ReadToEnd();
				oReader.Close();
				
				oCmd.ExecuteNonQuery();					

				oTrans.Commit();
			}
			catch (Exception ex)
			{
				// If Rollback fails with a SqlException, that exception propagates instead of the
				// original one.
				try
				{
					oTrans.Rollback();
				}
				catch (SqlException se)
				{
					throw se;
				}

				throw ex;
			}
		}

		#endregion
		
		
	}
}
