namespace Dorvinor.Provisioning.Storage
{
    #region Constants (class)

    /// <summary>
    /// This class contains the set of keys used pretty much everywhere
    /// throughout the product.
    /// </summary>
    
    public sealed class KEYS
    {
        // CONFIG_KEY is a constant name getting the value of the key saved in
        //  an Instruction's UserData container
        public const string CONFIG_KEY = "ConfigKey";
        // CONFIG_NAME is a constant name getting the name of the section saved
        //  in an Instruction's UserData container
        public const string CONFIG_NAME = "ConfigName";
        // CREATION_TIME is a constant name getting the value of the time an
        //  request is made, in UTC format
        public const string CREATION_TIME = "CREATIONTIME";
        // DESCRIPTION is a constant name getting the value of the description
        //  of the instruction
        public const string DESCRIPTION = "DESCRIPTION";
        // EXECUTION_TIME is a constant name getting the value of the time an
        //  instruction is written into the user's history, in local-time
        public const string EXECUTION_TIME = "EXECUTIONTIME";
        //  Indicates a string that cannot be changed by the END USER and must
        //  be at least 1 char long, it is used when business rules for disabling
        //  specific applications must be put in place.
        public const string FOURTH_FIELD = "FOURTHFIELD";
        // INSTRUCTION_CSP is a constant name getting the algorithm of the
        //  cryptographic service provider (whether it's 3 DES or AES)
        public const string INSTRUCTION_CSP = "INSTRUCTIONCSP";
        // INSTRUCTION_KEY is a constant name getting the value of the encrypted
        //  session key
        public const string INSTRUCTION_KEY = "INSTRUCTIONKEY";
        // INSTRUCTION_TYPE is a constant name getting the type of request,
        //  from a valid set of enumeration choices.
        public const string INSTRUCTION_TYPE = "INSTRUCTIONTYPE";
        public const string APP_NAME = "_APP_NAME";
        // MAIN_SECTION_NAME is a constant name getting the value of the name of
        //  the section, as listed in the Nameserver data.
        public const string MAIN_SECTION_NAME = "MainSectionName";
        public const string PASSWORD = "PASSWORD";
        public const string PM_SORT_DATE = "PM_SORT_DATE";
        // PRIVATE_KEY is a constant name getting the value of the private key
        //  in  a temporary user data container 
        public const string PRIVATE_KEY = "PrivateKey";
        public const string PROVISIONING_AGENT = "PROVISIONINGAGENT";
        // PUBLIC_KEY gets the value of the public key in the temporary user
        //  data
        public const string PUBLIC_KEY = "PublicKey";
        // RESULT_CODE is a constant name getting the value of the numeric result
        //  code for an instruction or set of instructions
        public const string RESULT_CODE = "ResultCode";
        // SSO_USERID is a constant name getting value of the user's ID from the
        //  keychain for the single instance of the plugin that is loaded in
        //  any browsing session.
        public const string SSO_USERID = "SSOUSERID";
        // THIRD_FIELD is a constant name getting the value of an indicated field
        //  set by the advanced management features (individual web apps, for example)
        public const string THIRD_FIELD = "THIRDFIELD";
        // KEY_TYPE is a constant name for a registry variable indicating the client
        //  encryption algorithm for a window in nameserver.
        public const string KEY_TYPE = "KEYTYPE";
        public const string UID = "UID";
        public const string USERID = "USERID";
        public const string URL = "URL";

        private KEYS() { }
    }

    /// <summary>
    /// Fixed value strings; HOST_APP and WEB_APP equal the INISections names Mainframe and Web.
    /// </summary>
    public sealed class VALS
    {
        public const string DELETED_UIDS = "DeletedUIDs";
        public const string HOST_APP = "*Mainframe";
        public const string KEYS = "KEYS";
        public const string PROV_MGR = "ProvManager";

        // SECTION_NAME is a constant name for the name of the section as listed
        //  in the arrays during a Nameserver upgrade.
        public const string SECTION_NAME = "SectionName";
        public const string SSOPROVISIONING = "SSOProvisioning";
        public const string SYNC_STATE = "SyncState";
        public const string TEMP_KEY = "TEMP";
        public const string USER_KEY = "USER";
        public const string WEB_APP = "*Other Webs";
        public const string WEB_SITE = "*Web Site";

        private VALS() { }
    }

    /// <summary>
    /// Key names read from application INI sections; lookup of these keys is case-sensitive.
    /// </summary>
    public sealed class INIKeys
    {
        // AT_RIGHTSGRANTED is a constant name getting the value of the variable
        //  indicating administrator-level authroization to modify global entries.
        public const string AT_RIGHTSGRANTED = "AT_RightsGranted";
        public const string APPLICATION_NAME = "ApplicationName";
        // SECTION is a constant name getting the value of the name of the section
        //  for a given app, to match up against the correct set of credentials.
        public const string SECTION = "Section";
        public const string APP_SUBTYPE = "AppSubType";
        public const string PASS_KEYTYPE = "PassKeyType";
        public const string ID_CONTROL = "IDCtrl";
        // PASS_CONTROL is a constant name getting the value of the control name
        //  for a given application - used in mainframe logon function
        public const string PASS_CONTROL = "PassKeyCtrl";
        public const string THIRD_CONTROL = "OtherCtrl1";
        public const string FOURTH_CONTROL = "OtherCtrl2";
        public const string ID_FIELD = "IDField";
        public const string PASS_FIELD = "PassField";
        public const string THIRD_FIELD = "OtherField1";
        public const string FOURTH_FIELD = "OtherField2";

        private INIKeys() { }
    }

    #endregion
}
