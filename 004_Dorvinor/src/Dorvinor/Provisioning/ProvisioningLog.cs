/*
 * LogItem carries one provisioning log entry as public fields. LogItemCollection gathers these
 * entries in an ArrayList, adding them in call order and handing them out through an untyped
 * enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Dorvinor.Provisioning.EventLog;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning
{
    public class LogItem
    {        
        public DateTime TimeStamp;
        public EventType EventType;
        public string User;
        public string Application;
        public DateTime ExecuteDate;
        public string ProvisioningAgent;
        public string CommandGuid;

        /// <summary>
        /// Each field starts at a defined value: NO_DATE for the two dates, Unknown for the event
        /// type and empty strings elsewhere. A new item therefore holds no null strings.
        /// </summary>
        public LogItem()
        {
            this.TimeStamp = VALUE.NO_DATE;
            this.EventType = EventType.Unknown;
            this.User = "";
            this.Application = "";
            this.ExecuteDate = VALUE.NO_DATE;
            this.ProvisioningAgent = "";
            this.CommandGuid = "";
        }
    }

    public class LogItemCollection
    {
        private ArrayList m_oList;

        public LogItemCollection()
        {
            m_oList = new ArrayList();
        }

        public int Count
        {
            get { return m_oList.Count; }
        }

        /// <summary>
        /// No check is made for null or repeated items, and the enumerator returns them in the
        /// order they were added.
        /// </summary>
        public void Add(LogItem logItem)
        {
            m_oList.Add(logItem);
        }

        public IEnumerator GetEnumerator()
        {
            return m_oList.GetEnumerator();
        }
    }
}
