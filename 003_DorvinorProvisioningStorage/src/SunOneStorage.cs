using System;
using c = System.DirectoryServices;
using System.Runtime.InteropServices;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.Storage {

	public class SunOneStorage : BaseLdapStorage, IStorage {
		/// <summary>
		/// $NAME is replaced with the container DN, and ACI_DENY is appended to close the ACI.
		/// </summary>
		private const string ACI_TARGET = "(targetattr = \"*\")(target = \"ldap:///$NAME\")(version 3.0;acl \"<USER ACI>\";";

		/// <summary>
		/// Denies every access except to the owning user DN and to the admin group.
		/// </summary>
		private const string ACI_DENY = "deny (all) userdn != \"ldap:///$NAME\" and groupdn != \"ldap:///$GROUP\";)";
		private string strStoragePath;
		private string SUN_ROOT = "directory manager";
		private string ADM_GROUP_DN = "cn=configuration administrators,ou=groups,ou=topologymanagement,o=netscaperoot";

		public SunOneStorage(RegistryValueCollection oValues, ConnectAsId asId) {
			m_DirName = "SunOne";
            strStoragePath = "Storage\\SunOne\\";

            LdapValues oLdapValues = new LdapValues();
			if (oValues == null) {
                oValues = RegistryNodeCollection.Instance.GetMachineValues();
			}

			InitStorage(oValues, strStoragePath, ref oLdapValues);
			InitLocalValues(oLdapValues);

			// get the system Admin user default if there was no value set.
			if (String.IsNullOrEmpty(m_strAdUser)) {
				m_strAdUser = GetFullUserName(asId.usrName, true);
				m_strAdPass = asId.usrPass;
			}
			//now construct our m_strPeopleDN
			m_strPeopleDN = "ou=People," + m_strRootDN;
		}

		public IUser CreateUser(string username) {
			m_strUserName = username;

			string strTest = m_strServerQualified + m_strPeopleDN;
			// The People container must exist already; it is not created here.
			if (!DirectoryEntryExists(strTest)) {
				throw new RepositoryConfigurationException();
			}

			string cn = string.Format("{0}={1}", "CN", this.GetUserContainerName(username, m_bPrependDomain));
			string dn = string.Format("{0}={1},{2}", "CN", this.GetUserContainerName(username, m_bPrependDomain), m_strPeopleDN);
			// The user's own entry DN, which can differ from the data container DN in cn.
			string userDn = string.Format("{0}={1},{2}", "UID", this.GetUserContainerName(username, m_bPrependDomain), CheckUsersDir(username));

			using (c.DirectoryEntry parent = new c.DirectoryEntry(m_strServerQualified + m_strPeopleDN, m_strAdUser, m_strAdPass, c.AuthenticationTypes.None)) {
				using (c.DirectoryEntry oEntry = parent.Children.Add(cn, "vGOUserData")) {
					oEntry.Properties["objectClass"].Add("top");
					oEntry.Properties["objectClass"].Add("vGOUserData");
					oEntry.Properties["CN".ToLower()].Add(this.GetUserContainerName(username, m_bPrependDomain));

					// we add ACL information to the attribute
					string strACI = ACI_TARGET.Replace(TOKEN_NAME, dn);
					string strDeny = ACI_DENY.Replace(TOKEN_NAME, userDn);
					// With no configured group, the built-in configuration administrators group is
					// used.
					if (m_strGroupDN.Length == 0) {
						strDeny = strDeny.Replace(TOKEN_GROUP, ADM_GROUP_DN);
					} else {
						strDeny = strDeny.Replace(TOKEN_GROUP, m_strGroupDN);
					}
					strACI += strDeny;
					oEntry.Properties["aci"].Add(strACI);
					try {
						oEntry.CommitChanges();
					}
					catch (COMException e) {
						// An entry that already exists is reported as UserAlreadyExistsException;
						// any other COM error is thrown on as it is.
						if (e.ErrorCode == LDAP.ADS_ALREADY_EXIST) {
							throw new UserAlreadyExistsException();
						}
						throw;
					}
				}

				return new SunOneUser(username, dn, this);
			}
		}

		public IUser GetUser(string username) {
			CheckUsersDir(username);
			this.GetUserBase(username);
			string strDn = string.Format("{0}={1},{2}", "CN", this.EscapeUserName(m_strContainerName), m_strPeopleDN);

			return new SunOneUser(username, strDn, this);
		}

		/// <summary>
		/// Binds to the server with the given credentials and returns the full user name.
		/// </summary>
		/// <param name="strNameIn">The str name in.</param>
		/// <param name="strPass">The str pass.</param>
		/// <returns>The full user name used for the bind.</returns>
		public override string IsValidUser(string strNameIn, string strPass) {
			string strName = GetFullUserName(strNameIn);
			// Binding is the credential check; a failed bind is left to ConnectToServer to report.
			// The connection is closed at once.
			BaseStorage.Server oSrv = BaseStorage.ConnectToServer(m_Server, strName, strPass, m_bUseSSL);
			IntPtr ld = oSrv.intPtr;
            LdapHelper.Disconnect(ld);
			return strName;

		}
		private string GetFullUserName(string strName, bool fAnonymous) {
			string root = SUN_ROOT.ToLower();
			strName = strName.ToLower();
			// The root account itself (its first RDN value) is used as given, since that account
			// is not under the users directory.
			string[] rdn = strName.Split(',')[0].Split('=');
			if (rdn[rdn.Length - 1].Trim() != root) {
				strName = string.Format("{0},{1}", strName, this.CheckUsersDir(strName, fAnonymous));
			}
			return strName;
		}
		private string GetFullUserName(string strName) {
			return GetFullUserName(strName, false);
		}

		public bool IsValidGroup(string strName, string strGroup) {
			// Expects "attr=value"; input without '=' makes words[1] throw.
			string[] words = strName.Split('=');
			if (string.Compare(words[1].Trim(), this.SUN_ROOT, true) == 0) {
				return true;
			}
			// allow for all sorts of spaces in login name
			string loginName = String.Empty;
			// Removes spaces so that "cn=a b" and "cn=ab" compare the same. A name with no spaces
			// keeps its original case.
			string[] wordsLower = strName.ToLower().Trim().Split(' ');

			if (wordsLower.Length > 1) {
				foreach (string strPiece in wordsLower) {
					loginName += strPiece;
				}
			} else {
				loginName = strName;
			}
			return base.IsValidLdapGroup(loginName, strGroup, "uniquemember");
		}
	}
}
