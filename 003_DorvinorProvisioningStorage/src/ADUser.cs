/*
 * Represents a directory user as ADAMUser does: the class adds no state or behaviour of its own,
 * and both constructors pass the entry, the storage and, when given, the user name straight to the
 * base.
 */
using System.DirectoryServices;


namespace Dorvinor.Provisioning.Storage
{
    public class ADUser : ADAMUser
    {
        #region Constants
        #endregion

        #region Static Members
        #endregion


        #region Fields
        #endregion

        #region Constructors
        public ADUser(DirectoryEntry entry, BaseStorage storage)
            : base(entry, storage)
        {
        }

        public ADUser(DirectoryEntry entry, BaseStorage storage, string username) : base(entry, storage, username)
        {}

        #endregion

        #region Properties

        #endregion

        #region Static Methods
        #endregion

        #region Public Methods
        #endregion
    }
}
