/*
 * Lists the directory and store kinds a storage back end can use; Unknown is the zero default.
 */
namespace Dorvinor.Provisioning.Storage {
	/// <summary>
	/// Summary description for DirectoryType
	/// </summary>
	public enum DirectoryType {
		Unknown,
		AD,
		ADAM,
		eDirectory,
		NDS,
		LDAP,
		File,
		Database,
		SunOneDirectoryServer,
		TivoliDirectoryServer,
		OracleInternetDirectory,
		CriticalPathDirectory,
		OpenLDAP
	}
}
