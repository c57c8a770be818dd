/*
 * Holds the string and numeric constants for working with a directory over LDAP: a path prefix,
 * attribute and class names, container prefixes, search scopes, filters and result and option
 * codes. The class is sealed and its only constructor is private, so it cannot be instantiated,
 * and every member is a public constant read straight from the type. Container prefixes mostly end
 * in a comma so they can be placed in front of a parent distinguished name by plain concatenation.
 */
using System;

namespace Dorvinor.Provisioning.Storage
{
    public sealed class LDAP
    {
        #region Protocol 
        public const string PROTOCOL = "LDAP://";
        #endregion

        #region Attribute Names
        public const string ROOTDSE = "RootDSE";

        /// <summary>
        /// Prefixes for building relative names, e.g. PREF_DC + "example" gives "dc=example".
        /// </summary>
        public const string PREF_DC = "dc=";
        public const string PREF_O = "o=";

        public const string ATTR_DELETESSOUSER = "deletessouser";
        public const string ATTR_PROVISIONINGRIGHTS = "ProvisioningRights";
        public const string ATTR_WEBAPPLICATION = "WebApplication";
        public const string ATTR_WINDOWAPPLICATION = "WindowsApplication";
        public const string ATTR_MAINFRAMEAPPLICATION = "MainFrameApplication";
        public const string ATTR_VGOCONFIGTYPE = "vGOConfigType";
        public const string ATTR_VGOCONFIGDATA = "vGOConfigData";
        public const string ATTR_CN = "CN";
        public const string ATTR_DISTINGUISHEDNAME = "distinguishedName";
        public const string ATTR_UID = "UID";
        public const string ATTR_OU = "OU";
        public const string ATTR_NTSECURITYDESCRIPTOR = "nTSecurityDescriptor";
        public const string ATTR_VGOSECRETDATA = "vGOSecretData";

        public const string ATTR_VGOLOCATOR = "vGoLocatorAttribute";

        /// <summary>
        /// Same string as ATTR_DISTINGUISHEDNAME, so either name reads the same attribute.
        /// </summary>
        public const string ATTR_DN = "distinguishedName";
        public const string ATTR_DEFAULTNAMINGCONTEXT = "defaultNamingContext";

        public const string ATTR_OBJECTCLASS = "objectClass";

        // Active Directory attributes
        public const string ATTR_USERPRINCIPALNAME = "userPrincipalName";
        public const string ATTR_SAMACCOUNTNAME = "sAMAccountName";
        public const string ATTR_SAMACCOUNTTYPE = "sAMAccountType";
        public const string ATTR_NAME = "Name";
        
        public const string ATTR_SSOPROVISIONING = "SSOProvisioning";
        public const string ATTR_UNIQUEMEMBER = "uniquemember";
        public const string ATTR_MEMBER = "member";
        public const string ATTR_AUTHENTICATEDUSERS = "AllAuthenticatedUsers";
        public const string ATTR_ALLUSERS = "AllUsers";
        public const string ATTR_ACI = "aci";
        /// <summary>
        /// Values in these pairs name the authenticated-user and anyone subjects in access-control
        /// attributes, grouped by the directory named in each prefix.
        /// </summary>
        public const string SUN_AUTHENTICATED_USERS = "all";
        public const string SUN_ALL_USERS = "anyone";
        public const string ATTR_ACLENTRY = "aclEntry";
        public const string IBM_AUTHENTICATED_USERS = "cn=authenticated";
        public const string IBM_ALL_USERS = "cn=anybody";
        public const string ATTR_ORCLACI = "orclaci";
        public const string ATTR_NOVACI = "novaci";
        #endregion

        #region Class Names
        public const string CLASS_VGOCONFIG = "vGOConfig";
        public const string CLASS_VGOSECRET = "vGOSecret";
        public const string CLASS_VGOUSERDATA = "vGOUserData";
        public const string CLASS_TOP = "top";
        #endregion

        #region Containers
        /// <summary>
        /// Common location for vGO LDAP data containers
        /// </summary>
        public const string OU_PEOPLE = "ou=People,";

        /// <summary>
        /// Used with Novell
        /// </summary>
        public const string OU_USERS = "ou=Users,";

        /// <summary>
        /// The trailing comma lets a parent name follow directly: OU_CREDENTIALS +
        /// "dc=example,dc=com" gives "ou=Credentials,dc=example,dc=com".
        /// </summary>
        public const string OU_CREDENTIALS = "ou=Credentials,";
        public const string OU_VGOLOCATOR = "ou=vgoLocator,";
        /// <summary>
        /// Comma-free form for when nothing is appended after the container name.
        /// </summary>
        public const string OU_VGOLOCATOR_NO_COMMA = "ou=vgoLocator";

        /// <summary>
		/// Container for domain entitlements
		/// </summary>
        public const string OU_VGOENTLIST = "ou=vgoentlist,";
        
        /// <summary>
		/// Used with AD
		/// </summary>
        public const string CN_USERS = "CN=Users,";

        public const string CN_CREDENTIALS = "CN=Credentials,";
    
        /// <summary>
        /// Unlike CN_USERS and CN_CREDENTIALS this has no trailing comma, so a separator must be
        /// added before a parent name.
        /// </summary>
        public const string CN_PROVISIONING_CONTAINER = "CN=SSOProvisioning";
        #endregion

        #region Scopes
        /// <summary>
        /// Standard LDAP search scopes: the base entry only, its direct children, or the whole
        /// subtree.
        /// </summary>
        public const int LDAP_SCOPE_BASE = 0;
        public const int LDAP_SCOPE_ONELEVEL = 1;
        public const int LDAP_SCOPE_SUBTREE = 2;
        #endregion

        /// <summary>
        /// Matches every entry, since every entry carries an objectClass.
        /// </summary>
        public const string NO_FILTER = "(objectClass=*)";
        public const string FILTER_PUB_PRIV_KEY = "(&(objectClass=vGOConfig)(vGOConfigType=KEYS))";
        public const string FILTER_VGOSECRET = "(objectClass=vGOSecret)";
        public const string FILTER_VGOCONFIG = "(objectClass=vGOConfig)";
        public const string FILTER_VGOUSERDATA = "(objectClass=vGOUserData)";
        /// <summary>
        /// Selects vGOConfig entries whose type is not KEYS, so a KEYS entry is matched by
        /// FILTER_PUB_PRIV_KEY and not by this filter.
        /// </summary>
        public const string FILTER_INSTRUCTIONS = "(&(objectClass=vGOConfig)(!(vGOConfigType=KEYS)))";

        #region AD Constants
        public const int AD_FULL_ACCESS = 0x000F01FF;
        /// <summary>
        /// The hex value is larger than int.MaxValue, so unchecked is needed to store its bit
        /// pattern as a negative int for comparison with signed error codes.
        /// </summary>
        public const int ADS_ALREADY_EXIST = unchecked((int)0x80071392);
        #endregion

        #region LDAP Constants
        public const string STR_DEFAULT = "default";
        public const string STR_USEROBJECT = "User Object";
        public const string STR_OU_LOCATOR = "=OU=";
        public const string STR_CN_LOCATOR = "=CN=";
        public const int LDAP_PROTOCOL_VERSION2 = 2;
        public const int LDAP_PROTOCOL_VERSION3 = 3;
        public const int LDAP_OPT_SSL = 0xa;
        public const int LDAP_OPT_PROTOCOL_VERSION = 0x11;
        public const int LDAP_AUTH_NEGOTIATE = 0x486;
        /// <summary>
        /// Declared as ulong while the other codes are int, so comparisons and arguments must use
        /// the matching type.
        /// </summary>
        public const ulong LDAP_AUTH_SIMPLE = 0x80;
        /// <summary>
        /// Standard LDAP modify operation codes: add, delete and replace.
        /// </summary>
        public const int LDAP_MOD_ADD = 0;
        public const int LDAP_MOD_DELETE = 1;
        public const int LDAP_MOD_REPLACE = 2;
        public const int LDAP_MOD_BER = 0x80;
        public const int LDAP_SUCCESS = 0;
        /// <summary>
        /// 0x44 is 68, the standard LDAP result code for an entry that already exists.
        /// </summary>
        public const int LDAP_ALREADY_EXIST = 0x44;
        public const int LDAP_NO_LIMIT = 0;
        public const int LDAP_OPT_SIZELIMIT = 0x03;
        public const int LDAP_SAM_USER_OBJECT = 0x30000000;
        #endregion

        /// <summary>
        /// Private so the type serves only as a container for its constants.
        /// </summary>
        private LDAP()
        {
        }
    }
}
