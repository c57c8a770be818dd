using System;
using System.Collections;
using System.Collections.Generic;

namespace Dorvinor.Provisioning
{
    /// <summary>
    /// Counting in GetLogonInstances assumes logons with the same AppName are next to each other in
    /// the list.
    /// </summary>
    public class LogonCollection
    {
        private ArrayList m_oList;

        public LogonCollection()
        {
            m_oList = new ArrayList();
        }

        public int Count
        {
            get { return m_oList.Count; }
        }

        public Logon this[int index]
        {
            get { return (Logon)m_oList[index]; }
        }

        public void Add(Logon logon)
        {
            m_oList.Add(logon);
        }

        /// <summary>
        /// Retrieves a sorted list of use counts for logon instances.
        /// </summary>
        /// <returns>
        /// A SortedList with.
        /// Key = the name of the logon instance
        /// Value = the number of times the logon instance was used
        /// </returns>
        public SortedList GetLogonInstances()
        {
            SortedList slInstances = new SortedList();

            if (m_oList.Count < 1)
            {
                return slInstances;
            }

            if (m_oList.Count == 1)
            {
                // A single logon gets a count of 1 without running the loop.
                slInstances.Add(((Logon)m_oList[0]).AppName, 1);
                return slInstances;
            }

            int nLengthOfList = 1;
            Logon loginTemp = (Logon)m_oList[0];

            // Scan through the list of logons to see how many times each unique logon app occurs                                       
            for (int i = 1; i < m_oList.Count; i++)
            {
                // Cast the object back to a Logon object
                Logon loginObject = (Logon)m_oList[i];

                // If the two logon objects have the same AppName
                // they belong to the same logon instance

                if (loginTemp.AppName == loginObject.AppName)
                {
                    // Number of logon objects with the same AppName
                    nLengthOfList++;

                    // Keep counting until the end of the list is reached
                    if (i < m_oList.Count - 1)
                    {
                        continue;
                    }
                }

                // When AppName changes, add a new key/value pair

                // Add the logon instance to the list
                slInstances.Add(loginTemp.AppName, nLengthOfList);

                // On the last run, add the last logon instance name
                if (i == m_oList.Count - 1 && loginTemp.AppName != loginObject.AppName)
                {
                    slInstances.Add(loginObject.AppName, 1);
                }

                // Reset the current logon object
                loginTemp = loginObject;

                // Reset the use counter
                nLengthOfList = 1;
            }

            return slInstances;
        }

        public IEnumerator GetEnumerator()
        {
            return m_oList.GetEnumerator();
        }
    }
}
