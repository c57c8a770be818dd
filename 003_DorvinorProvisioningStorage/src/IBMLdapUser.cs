using System.DirectoryServices; // for the DirectoryEntry

using Dorvinor.Provisioning.Resources; // for the Logging TraceSource

namespace Dorvinor.Provisioning.Storage
{
    /// <summary>
    /// IBMLdapUser is a Tivoli Directory Server specific implementation of the IUser interface.
    /// </summary>

    public class IBMLdapUser : SunOneUser
    {
        /// <summary>
        /// Always throws; IBM users must be built from an ID and DN.
        /// </summary>
        public IBMLdapUser(DirectoryEntry entry, BaseStorage storage)
            : base(entry, storage)
        {
            throw new RepositoryConfigurationException("Not allowed to use MS DirectoryEntry");
        }

        public IBMLdapUser(string strID, string strDN, BaseStorage storage)
            : base(strID, strDN, storage)
        {
        }

    } // end of IBMLdapUser class
}
