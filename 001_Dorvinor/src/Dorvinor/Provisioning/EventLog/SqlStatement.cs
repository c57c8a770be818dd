/*
 * Builds the SQL Server statement text that MsSqlEventLogger runs against a table named EventLog.
 * Each builder collects pieces through its Add methods and assembles the text only when SqlText is
 * read. It joins the pieces with commas or AND and substitutes them for the $ tokens in a fixed
 * template. Values enter the text as literals, not as command parameters.
 */
using System;
using System.Collections;

namespace Dorvinor.Provisioning.EventLog
{
	#region SqlStatement

	public abstract class SqlStatement
	{
		protected const string TABLE_NAME			= "EventLog";
		protected const string TOKEN_COLUMN_NAMES	= "$COL_NAME";
		protected const string TOKEN_COLUMN_VALUES	= "$COL_VALUES";
		protected const string TOKEN_VALUES			= "$VALUES";
		
		protected const string SEPARATOR			= ", ";

		protected SqlStatement()
		{
		}
	}

	#endregion SqlStatement

	#region InsertSqlStatement

	public class InsertSqlStatement:SqlStatement
	{
		private const string SQL_INSERT	  = "INSERT INTO " + TABLE_NAME + 
										" (" + TOKEN_COLUMN_NAMES + ")" +
										" VALUES (" + TOKEN_COLUMN_VALUES + ")";

		private ArrayList m_oColumnNames;
		private ArrayList m_oColumnValues;

		
		public InsertSqlStatement():base()
		{
			m_oColumnNames = new ArrayList();
			m_oColumnValues = new ArrayList();
		}


		/// <summary>
		/// Example: AddColumn("[EventType]", 3) then AddColumn("[ProvisionedUser]", "u") gives
		/// INSERT INTO EventLog ([EventType], [ProvisionedUser]) VALUES (3, 'u'); with no columns
		/// both parentheses are empty.
		/// </summary>
		public string SqlText
		{
			get
			{
				string strColNames = "";
				foreach (string strColName in m_oColumnNames)
				{
					if (strColNames == "")
						strColNames = strColName;
					else
						strColNames = strColNames + SEPARATOR + strColName;
				}

				string strColValues = "";						
				foreach (string strColVal in m_oColumnValues)
				{
					if (strColValues == "")
						strColValues = strColVal;
					else
						strColValues = strColValues + SEPARATOR + strColVal;
				}
					
				
				string strSql = SQL_INSERT;

				strSql = strSql.Replace(TOKEN_COLUMN_NAMES, strColNames);
				strSql = strSql.Replace(TOKEN_COLUMN_VALUES, strColValues);
		
				return strSql;
			}
		}
		

		/// <summary>
		/// Wraps the string in quotes with each apostrophe doubled, and null becomes an empty
		/// string literal rather than NULL; "a'b" is stored as 'a''b'.
		/// </summary>
		public void AddColumn(string columnName, string columnValue)
		{
			string strEscaped = columnValue == null ? "" : columnValue.Replace("'", "''");
			_AddColumn(columnName, "'" + strEscaped + "'");
		}
		

		public void AddColumn(string columnName, int columnValue)
		{
			_AddColumn(columnName, columnValue.ToString() );
		}
		
		/// <summary>
		/// Names and values go into the two lists at the same index, which keeps the column list
		/// and the VALUES list in step.
		/// </summary>
		private void _AddColumn(string columnName, string columnValue)
		{
			m_oColumnNames.Add(columnName);
			m_oColumnValues.Add(columnValue);
		}
	}

	#endregion InsertSqlStatement
	
	#region SelectSqlStatement
	

	public class SelectSqlStatement:SqlStatement
	{
		private const string SQL_SELECT	  = "SELECT " + TOKEN_COLUMN_NAMES + 
										" FROM " + TABLE_NAME;
		private const string SQL_WHERE      = " WHERE ";
		private const string SQL_AND        = " AND ";

		public const string SQL_IN			= " IN (" + TOKEN_VALUES + ") ";
		
		private ArrayList m_oColumnNames;
		private ArrayList m_oWhere;
		
		public SelectSqlStatement():base()
		{
			m_oColumnNames = new ArrayList();
			m_oWhere = new ArrayList();
		}

		
		/// <summary>
		/// Example: columns a and b with conditions c1 and c2 give SELECT a, b FROM EventLog WHERE
		/// c1 AND c2; with no conditions the WHERE part is left off.
		/// </summary>
		public string SqlText
		{
			get
			{
				string strColNames = "";
				foreach (string strColName in m_oColumnNames)
				{
					if (strColNames == "")
						strColNames = strColName;
					else
						strColNames = strColNames + SEPARATOR + strColName;
				}
				
				string strSql = SQL_SELECT;

				strSql = strSql.Replace(TOKEN_COLUMN_NAMES, strColNames);

				if (m_oWhere.Count > 0)
				{
					string strWhere = "";
					foreach( string strCond in m_oWhere)
					{
						if (strWhere == "")
							strWhere = strCond;
						else
							strWhere = strWhere + SQL_AND + strCond;
					}
					
					strSql += SQL_WHERE + strWhere;
				}

				return strSql;
			}
		}
		

		public void AddColumn(string columnName)
		{
			m_oColumnNames.Add(columnName);
		}
		

		public void AddColumn(string[] columnNames)
		{
			foreach (string str in columnNames)
				AddColumn(str);
		}

		
		/// <summary>
		/// The condition is inserted as raw text, so callers must quote any literal it holds.
		/// </summary>
		public void AddWhere(string strCondition)
		{
			m_oWhere.Add(strCondition);
		}


		/// <summary>
		/// Each element is cast to int, so the sequence must hold values that unbox to int.
		/// Example: "[EventType]" with 1 and 4 gives "[EventType] IN (1, 4) ".
		/// </summary>
		public void AddWhereIntArray(string strColumnName, IEnumerable oArray)
		{
			string strArray = "";
			
			foreach (int item in oArray)
			{
				if (strArray == "")
					strArray = item.ToString();
				else
					strArray = strArray + SEPARATOR + item.ToString();	
			}

			m_oWhere.Add(strColumnName + SQL_IN.Replace(TOKEN_VALUES, strArray) );
						
		}
	}
	#endregion SelectSqlStatement
}
