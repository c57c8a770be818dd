namespace Dorvinor.Provisioning.EventLog
{
	public interface IEventLogger
	{
		/// <summary>
		/// This method logs and event with the following parameters.
		/// </summary>
		void AddEvent(LogItem item);
		
		/// <summary>
		/// This method searches the Log for all events which match the given criteria.
		/// </summary>
		LogItemCollection Search(SearchEventCriteriaCollection criteria);
		
		/// <summary>
		/// Creates the log storage; on Oracle it also empties an existing log.
		/// </summary>
		void InitializeDB();
	}

}
