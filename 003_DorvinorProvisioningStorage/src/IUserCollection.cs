using System;
using System.Collections;
using System.Collections.Generic;

namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// Maintains a collection of IUser objects within a SortedList of String and IUser, and instantiates the object
    /// with an initial capacity of 1000.  Use of the collection will reduce overhead for lookups.
    /// </summary>
    public class IUserCollection : IEnumerable, IDisposable
    {
        private const Int32 DEFAULT_CAPACITY = 1000;

        private SortedList<String, IUser> m_oUserList = new SortedList<string, IUser>(DEFAULT_CAPACITY);

        //--------------------------------------------------
        //
        // Constructors, Destructors
        // -------------------------
        //
        //--------------------------------------------------
        // Name - IUserCollection Constructor
        //--------------------------------------------------
        // The default constructor with a default capacity of DEFAULT_CAPACITY.
        // This buffers available space for additional records in the SortedList until Clear is called.
        //
        public IUserCollection()
        {
        }

        //--------------------------------------------------
        //
        // Properties
        // ----------
        //
        //--------------------------------------------------
        // Name - Count
        //--------------------------------------------------
        // Provides the public interface for number of items in the IUserCollection array.
        //
        public Int32 Count
        {
            get { return m_oUserList.Count; }
        }

        //--------------------------------------------------
        // 
        // Name - Item indexer routine.
        //--------------------------------------------------
        // Provides the default indexer for the IUserCollection class, and is read-only.
        // Users multiply-inherits the IEnumerable interface for exposing an enumerator.
        //      
        public IUser this[Int32 index]
        {
            // Index is positional in key order; an out-of-range index throws.
            get { return m_oUserList.Values[index]; }
        }

        //--------------------------------------------------
        // 
        // Methods
        // -------
        //
        //--------------------------------------------------
        // Name - Add method
        //--------------------------------------------------
        // Appends an IUser user object to the current SortedList of items.  Relies upon UserID as key.
        //
        public void Add(IUser user)
        {
            // A duplicate UserId throws ArgumentException, and a null UserId throws as well.
            m_oUserList.Add(user.UserId, user);
        }

        //--------------------------------------------------
        // 
        // Name - Clear method
        //--------------------------------------------------
        // Removes all items from the enumerated list, and restores the default initial capacity.
        //
        public void Clear()
        {
            m_oUserList.Clear();
            // Resetting capacity keeps the preallocated space of 1000 entries.
            m_oUserList.Capacity = DEFAULT_CAPACITY;
        }

        //--------------------------------------------------
        // 
        // Name - Exists method
        //--------------------------------------------------
        // Indicates whether the incoming IUser object, matching by UserID as a key, exists within the
        // current collection.
        //
        public Boolean Exists(IUser user)
        {
            return m_oUserList.ContainsKey(user.UserId);
        }

        //--------------------------------------------------
        // 
        // Name - ExistsUserPath method
        //--------------------------------------------------
        // Indicates whether the incoming IUser object, matching by UserID for the key, exists within the
        // current collection.  This method is aware of context, and will return false, even if the
        // UserID key exists, if the context of the user varies from this collections' exisitng record.
        //
        public Boolean ExistsUserPath(IUser user)
        {
            if (Exists(user))
            {
                IUser userOld = m_oUserList[user.UserId];
                // Compares paths ignoring case.
                return (String.Compare(userOld.UserPath, user.UserPath, true) == 0);
            }
            else
            {
                return false;
            }
        }

        //--------------------------------------------------
        // 
        // Name - GetEnumerator method
        //--------------------------------------------------
        //
        // Returns the enumerator for the values of the SortedList
        //
        public IEnumerator GetEnumerator()
        {
            return m_oUserList.Values.GetEnumerator();
        }

        #region IDisposable Members
        //--------------------------------------------------
        // 
        // Name - Dispose method
        //--------------------------------------------------
        // Called when the object is about to be disposed of.
        //      
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //--------------------------------------------------
        // 
        // Name - Dispose method
        //--------------------------------------------------
        // Releases the list of users.
        //      
        protected virtual void Dispose(Boolean disposing)
        {
            // Check to see if Dispose has already been called.

            if (m_oUserList != null)
            {
                // Set large fields to null, if possible.
                m_oUserList = null;
            }
        }
        #endregion
    }
}
