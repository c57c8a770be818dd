/*
 * Data types passed to and returned by the event loggers. LogItem with its LogItemInfo describes
 * one event, and LogItemCollection holds search results. SearchEventCriteriaCollection gathers the
 * search criteria that each logger's Search turns into WHERE conditions. The loggers test each
 * criterion with is, so only SearchEventByDateRange and SearchEventByType affect a search and any
 * other subclass is passed over. The collections are thin ArrayList wrappers with add, count,
 * index and enumeration but no removal.
 */
using System;

namespace Dorvinor.Provisioning.EventLog
{
	#region LogItem
	/// <summary>
	/// This class is used by the EventLogger. Each call to AddEvent stores a new LogItem in the
	/// meta data store.
	/// </summary>
	public class LogItem
	{
		private DateTime m_oTimeStamp;
		private EventType m_nEventType;
		private LogItemInfo m_oInfo;
		private string m_strExtraInfo;

		/// <summary>
		/// Defaults are the current UTC time, the zero EventType value, no Info and an empty
		/// ExtraInfo. MsSqlEventLogger.AddEvent reads ExtraInfo.Length, so ExtraInfo must not be
		/// set to null before logging there.
		/// </summary>
		public LogItem()
		{
			m_oTimeStamp = DateTime.UtcNow;
			m_nEventType = 0;
			m_oInfo = null;
			m_strExtraInfo = "";
		}

		public DateTime TimeStamp
		{
			get{return m_oTimeStamp;}
			set{m_oTimeStamp = value;}
		}

		public EventType EventType
		{
			get{return m_nEventType;}
			set{m_nEventType = value;}
		}

		/// <summary>
		/// LogItemInfo contains information about the user, application, and detailed
		/// time stamp.
		/// </summary>
		public LogItemInfo Info
		{
			// May stay null for MsSqlEventLogger, which then writes only time stamp, type and
			// extra info; OracleEventLogger.AddEvent reads its members directly and needs it set.
			get{return m_oInfo;}
			set{m_oInfo = value;}
		}
		
		/// <summary>
		/// Only MsSqlEventLogger stores this, and neither logger's Search reads it back, so found
		/// items carry the empty default.
		/// </summary>
		public string ExtraInfo
		{
			get{return m_strExtraInfo;}
			set{m_strExtraInfo = value;}
		}		
	}


	/// <summary>
	/// This are containered LogItem's.
	/// </summary>
	public class LogItemCollection
	{
		private System.Collections.ArrayList m_oList;

		public LogItemCollection()
		{
			m_oList = new System.Collections.ArrayList();
		}

		public int Count
		{
			get{ return m_oList.Count; }
		}

		public LogItem this[int index]
		{
			get{return (LogItem) m_oList[index];}
		}

		public void Add(LogItem logItem)
		{
			m_oList.Add(logItem);
		}
		
		public System.Collections.IEnumerator GetEnumerator() 
		{            
			return(m_oList.GetEnumerator());
		}

	}

	#endregion LogItem

	#region LogItemInfo
	public class LogItemInfo
	{
		private string m_strUser;
		private string m_strApplication;
		private DateTime m_oExecuteDate;
		private string m_strProvisioningAgent;
		private string m_strCommandGuid;

		/// <summary>
		/// ExecuteDate starts at the current UTC time while the strings start null; the loggers
		/// skip or write NULL for null strings, and both Search methods set VALUE.NO_DATE when the
		/// column is NULL.
		/// </summary>
		public LogItemInfo()
		{
			m_oExecuteDate = DateTime.UtcNow;
		}

		public string User
		{
			get{ return m_strUser; }
			set{ m_strUser = value; }
		}


		public string Application
		{
			get{ return m_strApplication; }
			set{ m_strApplication = value; }
		}


		public DateTime ExecuteDate
		{
			get{ return m_oExecuteDate; }			
			set{ m_oExecuteDate = value; }
		}

		public string ProvisioningAgent
		{
			get{ return m_strProvisioningAgent; }
			set{ m_strProvisioningAgent = value; }
		}

		public string CommandGuid
		{
			get{ return m_strCommandGuid; }
			set{ m_strCommandGuid = value; }
		}
	}
	#endregion LogItemInfo

	#region SearchEventCriteria
	/// <summary>
	/// This class is used as a base class for all SearchEventCriteria possibilities.
	/// </summary>
	public abstract class SearchEventCriteria
	{
		protected SearchEventCriteria()
		{
		}

	}



	public class SearchEventByDateRange:SearchEventCriteria
	{
		private DateTime m_oStartDate;
		private DateTime m_oEndDate;

		/// <summary>
		/// Either bound may equal VALUE.NO_DATE, in which case the loggers leave that side open;
		/// both bounds are inclusive.
		/// </summary>
		public SearchEventByDateRange(DateTime startDate, DateTime endDate):base()
		{
			m_oStartDate = startDate;
			m_oEndDate = endDate;
		}

		public DateTime StartDate
		{
			get{ return m_oStartDate; }
			set{ m_oStartDate = value; }
		}

		public DateTime EndDate
		{
			get{ return m_oEndDate; }
			set{ m_oEndDate = value; }
		}
	}



	public class SearchEventByType:SearchEventCriteria, System.Collections.IEnumerable
	{
		private System.Collections.ArrayList m_oList;

		public SearchEventByType():base()
		{
			m_oList = new System.Collections.ArrayList();			
		}

	
		/// <summary>
		/// Treats nType as a bit mask: every EventType member whose bits overlap it is added, in
		/// the order Enum.GetValues returns them. For nType 6, members valued 2, 3 or 4 would be
		/// added and one valued 1 would not; a member valued 0 is never added.
		/// </summary>
		public SearchEventByType( int nType ):this()
		{
			foreach (EventType oType in System.Enum.GetValues( typeof(EventType)))
			{				
				if ( (nType & ((int) oType) ) > 0 )
					Add(oType);
			}
		}
		

		public int Count
		{
			get{ return m_oList.Count; }
		}

		public EventType this[int index]
		{
			get{ return (EventType) m_oList[index];}
		}

		public void Add(EventType type)
		{
			m_oList.Add(type);
		}

		public System.Collections.IEnumerator GetEnumerator() 
		{            
			return(m_oList.GetEnumerator());
		}

	}
	
	

	/// <summary>
	/// This class is a container for all the SearchEventCriteria objects.
	/// All SearchEventCriteria objects are ANDed to satisfy the results.
	/// </summary>
	public class SearchEventCriteriaCollection
	{
		private System.Collections.ArrayList m_oList;

		public SearchEventCriteriaCollection()
		{
			m_oList = new System.Collections.ArrayList();
		}

		public int Count
		{
			get{ return m_oList.Count; }
		}

		public SearchEventCriteria this[int index]
		{
			get{return (SearchEventCriteria) m_oList[index];}
		}

		public void Add(SearchEventCriteria criteria)
		{
			m_oList.Add(criteria);
		}

		public System.Collections.IEnumerator GetEnumerator() 
		{            
			return(m_oList.GetEnumerator());
		}
	}

	#endregion SearchEventCriteria
}
