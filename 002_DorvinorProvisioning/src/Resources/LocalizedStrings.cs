/*
 * Defines the lookup keys for the text of the provisioning admin pages and web service, as
 * compile-time string constants grouped into nested classes by page or area. Each nested class
 * declares a _RESOURCE_NAME, and every other constant in it is that name joined by a tilde to a
 * key. For example, AddLogon.Password is "AddLogon~Password". The values are keys, not display
 * text, so each one has to match its resource entry character for character. Because they are
 * const, C# copies their values into every assembly that compiles against them, so a changed value
 * takes effect there only after those assemblies are rebuilt.
 */
using System;
namespace Dorvinor.Provisioning.Resources
{
	public class LocalizedStrings
	{
		/// <summary>
		/// The character placed between a resource name and its key. The constants below write the
		/// tilde as a literal instead of referring to this field, so a different value here would
		/// not change any of them.
		/// </summary>
		public const String SEPARATOR = "~";
		/// <summary>
		/// Empty constructor. Every member is a constant or a nested class, so an instance carries
		/// no state and the keys are read through the type names.
		/// </summary>
		public LocalizedStrings()
		{
		}

		/// <summary>
		/// Keys for adding a logon to a user. Member names use an underscore where the key uses a
		/// dot, so Error_EnterUserId is "AddLogon~Error.EnterUserId" and Text_btSubmit is
		/// "AddLogon~Text.btSubmit".
		/// </summary>
		public class AddLogon
		{
			/// <summary>
			/// The prefix every key in this class is built from. Editing it renames all keys below
			/// at once; the same holds for _RESOURCE_NAME in each nested class.
			/// </summary>
			public const String _RESOURCE_NAME = "AddLogon";
			public const String Application = _RESOURCE_NAME + "~Application";
			public const String ConfirmPassword = _RESOURCE_NAME + "~ConfirmPassword";
			public const String Description = _RESOURCE_NAME + "~Description";
			public const String Error_EnterConfirm = _RESOURCE_NAME + "~Error.EnterConfirm";
			public const String Error_EnterFourthField = _RESOURCE_NAME + "~Error.EnterFourthField";
			public const String Error_EnterPassword = _RESOURCE_NAME + "~Error.EnterPassword";
			public const String Error_EnterThirdField = _RESOURCE_NAME + "~Error.EnterThirdField";
			public const String Error_EnterUserId = _RESOURCE_NAME + "~Error.EnterUserId";
			public const String Error_PasswordsNotMatch = _RESOURCE_NAME + "~Error.PasswordsNotMatch";
			public const String FourthField = _RESOURCE_NAME + "~FourthField";
			public const String Header_AddLogon = _RESOURCE_NAME + "~Header.AddLogon";
			public const String Header_LogonInfo = _RESOURCE_NAME + "~Header.LogonInfo";
			public const String NoAvailableApps = _RESOURCE_NAME + "~NoAvailableApps";
			public const String Optional = _RESOURCE_NAME + "~Optional";
			public const String Password = _RESOURCE_NAME + "~Password";
			public const String SSOUser = _RESOURCE_NAME + "~SSOUser";
			public const String SuccessfulAdd = _RESOURCE_NAME + "~SuccessfulAdd";
			public const String Text_btSubmit = _RESOURCE_NAME + "~Text.btSubmit";
			public const String Text_ckFilterApps = _RESOURCE_NAME + "~Text.ckFilterApps";
			public const String ThirdField = _RESOURCE_NAME + "~ThirdField";
			public const String UserId = _RESOURCE_NAME + "~UserId";
			/// <summary>
			/// The SA_ keys and the two Error.SA_ keys further down form a separate set of labels
			/// and messages beside UserId, Password and ConfirmPassword. Their keys keep the SA_
			/// spelling exactly as written, for example "AddLogon~SA_Passcode".
			/// </summary>
			public const String SA_UserId = _RESOURCE_NAME + "~SA_UserId";
			public const String SA_OtherField = _RESOURCE_NAME + "~SA_OtherField";
			public const String SA_Passcode = _RESOURCE_NAME + "~SA_Passcode";
			public const String SA_Tokencode = _RESOURCE_NAME + "~SA_Tokencode";
			public const String SA_NextPasscode = _RESOURCE_NAME + "~SA_NextPasscode";
			public const String SA_NextTokencode = _RESOURCE_NAME + "~SA_NextTokencode";
			public const String SA_ConfirmPasscode = _RESOURCE_NAME + "~SA_ConfirmPasscode";
			public const String Error_SA_EnterConfirm = _RESOURCE_NAME + "~Error.SA_EnterConfirm";
			public const String Error_SA_EnterField = _RESOURCE_NAME + "~Error.SA_EnterField";
		}

		/// <summary>
		/// Keys for the page that creates a user by name. It has one label, one button and two
		/// validation messages, for example "AddNewUser~Error.InvalidChars".
		/// </summary>
		public class AddNewUser
		{
			public const String _RESOURCE_NAME = "AddNewUser";
			public const String Button_Next = _RESOURCE_NAME + "~Button.Next";
			public const String Error_EnterName = _RESOURCE_NAME + "~Error.EnterName";
			public const String Error_InvalidChars = _RESOURCE_NAME + "~Error.InvalidChars";
			public const String UserName = _RESOURCE_NAME + "~UserName";
		}

		/// <summary>
		/// Keys for the surrounding admin frame. Several keys share a first part before the dot,
		/// such as Settings, Settings.EventLog, Settings.Storage and Settings.WebServiceAccount.
		/// Each is still a separate key and needs its own resource entry.
		/// </summary>
		public class AdminFrame
		{
			public const String _RESOURCE_NAME = "AdminFrame";
			public const String Button_Cancel = _RESOURCE_NAME + "~Button.Cancel";
			public const String Button_Submit = _RESOURCE_NAME + "~Button.Submit";
			public const String Logon_Logon = _RESOURCE_NAME + "~Logon.Logon";
			public const String LogOut = _RESOURCE_NAME + "~LogOut";
			public const String Help = _RESOURCE_NAME + "~Help";
			public const String ReportsAndLogs = _RESOURCE_NAME + "~ReportsAndLogs";
			public const String ReportsAndLogs_EventLog = _RESOURCE_NAME + "~ReportsAndLogs.EventLog";
			public const String ReportsAndLogs_GenerateReport = _RESOURCE_NAME + "~ReportsAndLogs.GenerateReport";
			public const String Settings = _RESOURCE_NAME + "~Settings";
			public const String Settings_EventLog = _RESOURCE_NAME + "~Settings.EventLog";
			public const String Settings_Storage = _RESOURCE_NAME + "~Settings.Storage";
			public const String Settings_WebServiceAccount = _RESOURCE_NAME + "~Settings.WebServiceAccount";
			public const String Status = _RESOURCE_NAME + "~Status";
			public const String Status_Overview = _RESOURCE_NAME + "~Status.Overview";
			public const String Users = _RESOURCE_NAME + "~Users";
			public const String Users_AddNewUser = _RESOURCE_NAME + "~Users.AddNewUser";
			public const String Users_ManageUsers = _RESOURCE_NAME + "~Users.ManageUsers";
			public const String WindowTitle = _RESOURCE_NAME + "~WindowTitle";
		}

		/// <summary>
		/// Keys for advanced delete. Many member names repeat those in AddLogon, but the prefix
		/// makes them distinct keys: AdvancedDelete.Error_EnterUserId is
		/// "AdvancedDelete~Error.EnterUserId", not "AddLogon~Error.EnterUserId", so each needs its
		/// own entry.
		/// </summary>
		public class AdvancedDelete
		{
			public const String _RESOURCE_NAME = "AdvancedDelete";
			public const String Header_AdvancedDelete = _RESOURCE_NAME + "~Header.AdvancedDelete";
			public const String Desc_AdvancedDelete = _RESOURCE_NAME + "~Desc.AdvancedDelete";
			public const String Msg_Success = _RESOURCE_NAME + "~Msg.Success";
			public const String Text_AnyApp = _RESOURCE_NAME + "~Text.AnyApp";
			public const String Error_EnterConfirm = _RESOURCE_NAME + "~Error.EnterConfirm";
			public const String Error_EnterFourthField = _RESOURCE_NAME + "~Error.EnterFourthField";
			public const String Error_EnterPassword = _RESOURCE_NAME + "~Error.EnterPassword";
			public const String Error_EnterThirdField = _RESOURCE_NAME + "~Error.EnterThirdField";
			public const String Error_EnterUserId = _RESOURCE_NAME + "~Error.EnterUserId";
			public const String Error_PasswordsNotMatch = _RESOURCE_NAME + "~Error.PasswordsNotMatch";
			public const String NoAvailableApps = _RESOURCE_NAME + "~NoAvailableApps";
		}

		/// <summary>
		/// Keys for editing a user. The member AdvancedDelete here is the single key
		/// "EditUser~AdvancedDelete" and has nothing to do with the AdvancedDelete class prefix
		/// above.
		/// </summary>
		public class EditUser
		{
			public const String _RESOURCE_NAME = "EditUser";
			public const String AdvancedDelete = _RESOURCE_NAME + "~AdvancedDelete";
			public const String CreateTime = _RESOURCE_NAME + "~CreateTime";
			public const String DeleteAllLogons = _RESOURCE_NAME + "~DeleteAllLogons";
			public const String Header_EditUser = _RESOURCE_NAME + "~Header.EditUser";
			public const String ExecuteTime = _RESOURCE_NAME + "~ExecuteTime";
			public const String LastUsed = _RESOURCE_NAME + "~LastUsed";
			public const String Logons = _RESOURCE_NAME + "~Logons";
			public const String Modified = _RESOURCE_NAME + "~Modified";
			public const String Msg_DeletedUser = _RESOURCE_NAME + "~Msg.DeletedUser";
			public const String OK = _RESOURCE_NAME + "~OK";
			public const String PendingInstructions = _RESOURCE_NAME + "~PendingInstructions";
			public const String SSOUser = _RESOURCE_NAME + "~SSOUser";
		}

		/// <summary>
		/// Keys for viewing the event log and request status. After the prefix, most keys start
		/// with one of the segments Button., Col., Error., Event. or Header., for example
		/// Event_DeleteUser is "EventLog~Event.DeleteUser".
		/// </summary>
		public class EventLog
		{
			public const String _RESOURCE_NAME = "EventLog";
			public const String Button_Choose = _RESOURCE_NAME + "~Button.Choose";
			public const String Button_ExportLog = _RESOURCE_NAME + "~Button.ExportLog";
			public const String Button_ViewLog = _RESOURCE_NAME + "~Button.ViewLog";
			public const String Col_Application = _RESOURCE_NAME + "~Col.Application";
			public const String Col_DateTime = _RESOURCE_NAME + "~Col.DateTime";
			public const String Col_EventType = _RESOURCE_NAME + "~Col.EventType";
			public const String Col_ExecuteDate = _RESOURCE_NAME + "~Col.ExecuteDate";
			public const String Col_ProvisionedUser = _RESOURCE_NAME + "~Col.ProvisionedUser";
			public const String Col_ProvisioningAgent = _RESOURCE_NAME + "~Col.ProvisioningAgent";
			public const String DateDesc = _RESOURCE_NAME + "~DateDesc";
			public const String DateFrom = _RESOURCE_NAME + "~DateFrom";
			public const String DateTo = _RESOURCE_NAME + "~DateTo";
			public const String Error_InvalidEndDate = _RESOURCE_NAME + "~Error.InvalidEndDate";
			public const String Error_InvalidStartDate = _RESOURCE_NAME + "~Error.InvalidStartDate";
			public const String Error_InvalidDates = _RESOURCE_NAME + "~Error.InvalidDates";
			public const String Event_AddLogon = _RESOURCE_NAME + "~Event.AddLogon";
			public const String Event_CreateUser = _RESOURCE_NAME + "~Event.CreateUser";
			public const String Event_DeleteLogon = _RESOURCE_NAME + "~Event.DeleteLogon";
			public const String Event_DeleteUser = _RESOURCE_NAME + "~Event.DeleteUser";
			public const String Event_ModifyLogon = _RESOURCE_NAME + "~Event.ModifyLogon";
			public const String Event_CancelRequest = _RESOURCE_NAME + "~Event.CancelRequest";
			public const String Event_StatusRequest = _RESOURCE_NAME + "~Event.StatusRequest";
			public const String Event_GetRequestNonStorage = _RESOURCE_NAME + "~Event.GetRequestNonStorage";
			public const String Event_SetRequestNonStorage = _RESOURCE_NAME + "~Event.SetRequestNonStorage";
			public const String FilterEvents = _RESOURCE_NAME + "~FilterEvents";
			/// <summary>
			/// The trailing 2 is part of the key text, so FilterEvents and FilterEvents2 are two
			/// independent entries. The same holds for ConfirmDelete2, ConfirmCancellation2,
			/// Logons2 and UserId2 in FindUsers.
			/// </summary>
			public const String FilterEvents2 = _RESOURCE_NAME + "~FilterEvents2";
			public const String Header_EntriesFound = _RESOURCE_NAME + "~Header.EntriesFound";
			public const String Header_Title = _RESOURCE_NAME + "~Header.Title";
			/// <summary>
			/// These status keys sit in the same class as the log keys, so they also start with
			/// "EventLog~", for example "EventLog~Col.InstrState".
			/// </summary>
			public const String Button_StatusRequest = _RESOURCE_NAME + "~Button.StatusRequest";
			public const String Button_CloseWindow = _RESOURCE_NAME + "~Button.CloseWindow";
			public const String Error_NoSuchRequest = _RESOURCE_NAME + "~Error.NoSuchRequest";
			public const String Header_StatusFound = _RESOURCE_NAME + "~Header.StatusFound";
			public const String Col_InstrState = _RESOURCE_NAME + "~Col.InstrState";
			public const String Col_InstrResult = _RESOURCE_NAME + "~Col.InstrResult";
			public const String Col_InstrDescription = _RESOURCE_NAME + "~Col.InstrDescription";
			public const String Col_InstrLastUsed = _RESOURCE_NAME + "~Col.InstrLastUsed";
			public const String Col_InstrModified = _RESOURCE_NAME + "~Col.InstrModified";
		}

		/// <summary>
		/// Holds only the heading key, "EventLogSettings~Header.EventLogSettings".
		/// </summary>
		public class EventLogSettings
		{
			public const String _RESOURCE_NAME = "EventLogSettings";
			public const String Header_EventLogSettings = _RESOURCE_NAME + "~Header.EventLogSettings";
		}

		/// <summary>
		/// Keys for searching users and acting on the results: buttons, column headers,
		/// confirmation prompts and match options.
		/// </summary>
		public class FindUsers
		{
			public const String _RESOURCE_NAME = "FindUsers";
			public const String AdditionalInfo = _RESOURCE_NAME + "~AdditionalInfo";
			public const String Button_AddLogon = _RESOURCE_NAME + "~Button.AddLogon";
			public const String Button_DeleteLogon = _RESOURCE_NAME + "~Button.DeleteLogon";
			public const String Button_DeleteUser = _RESOURCE_NAME + "~Button.DeleteUser";
			public const String Button_FindUsers = _RESOURCE_NAME + "~Button.FindUsers";
			public const String Button_ModifyLogon = _RESOURCE_NAME + "~Button.ModifyLogon";
			public const String Button_NextPage = _RESOURCE_NAME + "~Button.NextPage";
			public const String Button_PrevPage = _RESOURCE_NAME + "~Button.PrevPage";
			public const String Button_CancelRequest = _RESOURCE_NAME + "~Button.CancelRequest";
			public const String Column_Logons = _RESOURCE_NAME + "~Column.Logons";
			public const String Column_PendingInstructions = _RESOURCE_NAME + "~Column.PendingInstructions";
			public const String Column_UserName = _RESOURCE_NAME + "~Column.UserName";
			public const String ConfirmDelete = _RESOURCE_NAME + "~ConfirmDelete";
			public const String ConfirmDelete2 = _RESOURCE_NAME + "~ConfirmDelete2";
			public const String ConfirmCancellation = _RESOURCE_NAME + "~ConfirmCancellation";
			public const String ConfirmCancellation2 = _RESOURCE_NAME + "~ConfirmCancellation2";
			public const String ExactMatch = _RESOURCE_NAME + "~ExactMatch";
			public const String Header_FindUsers = _RESOURCE_NAME + "~Header.FindUsers";
			public const String Header_SearchResults = _RESOURCE_NAME + "~Header.SearchResults";
			public const String Label_NoFilter = _RESOURCE_NAME + "~Label.NoFilter";
			public const String Logons = _RESOURCE_NAME + "~Logons";
			public const String Logons2 = _RESOURCE_NAME + "~Logons2";
			public const String SubstringMatch = _RESOURCE_NAME + "~SubstringMatch";
			public const String UserId = _RESOURCE_NAME + "~UserId";
			public const String UserId2 = _RESOURCE_NAME + "~UserId2";
			/// <summary>
			/// The key text is upper case, "FindUsers~DELETEALL", while the member name is mixed
			/// case. The resource entry must be spelled like the key, not like the member.
			/// </summary>
			public const String DeleteAll = _RESOURCE_NAME + "~DELETEALL";
		}

		/// <summary>
		/// Keys for the admin sign-in form: four error messages and three labels.
		/// </summary>
		public class Logon
		{
			public const String _RESOURCE_NAME = "Logon";
			public const String Error_WrongFormat = _RESOURCE_NAME + "~Error.WrongFormat";
			public const String Error_EmptyName = _RESOURCE_NAME + "~Error.EmptyName";
			public const String Error_EmptyPassword = _RESOURCE_NAME + "~Error.EmptyPassword";
			public const String Error_CannotLogon = _RESOURCE_NAME + "~Error.CannotLogon";
			public const String Label_Username = _RESOURCE_NAME + "~Label.Username";
			public const String Label_Password = _RESOURCE_NAME + "~Label.Password";
			public const String Label_Submit = _RESOURCE_NAME + "~Label.Submit";
		}

		/// <summary>
		/// Keys for changing an existing logon. The Error. keys are the validation messages and
		/// Success is the plain key "ModifyLogon~Success".
		/// </summary>
		public class ModifyLogon
		{
			public const String _RESOURCE_NAME = "ModifyLogon";
			public const String Error_AtLeastOneField = _RESOURCE_NAME + "~Error.AtLeastOneField";
			public const String Error_AtLeastOneField2 = _RESOURCE_NAME + "~Error.AtLeastOneField2";
			public const String Error_EnterUserId = _RESOURCE_NAME + "~Error.EnterUserId";
			public const String Error_LogonHasNoUserId = _RESOURCE_NAME + "~Error.LogonHasNoUserId";
			public const String Error_LogonOnlyHasUserId = _RESOURCE_NAME + "~Error.LogonOnlyHasUserId";
			public const String Header_ModifyLogon = _RESOURCE_NAME + "~Header.ModifyLogon";
			public const String Header_NewLogonInfo = _RESOURCE_NAME + "~Header.NewLogonInfo";
			public const String Text_btSubmit = _RESOURCE_NAME + "~Text.btSubmit";
			public const String Text_BlankFields = _RESOURCE_NAME + "~Text.BlankFields";
			public const String Success = _RESOURCE_NAME + "~Success";
		}

		/// <summary>
		/// Keys for the overview page. Text_Unknown is a separate key, "Overview~Text.Unknown",
		/// beside the CLR and product version labels.
		/// </summary>
		public class Overview
		{
			public const String _RESOURCE_NAME = "Overview";
			public const String Header_Overview = _RESOURCE_NAME + "~Header.Overview";
			public const String Header_VersionInfo = _RESOURCE_NAME + "~Header.VersionInfo";
			public const String Text_CLRVersion = _RESOURCE_NAME + "~Text.CLRVersion";
			public const String Text_ProductVersion = _RESOURCE_NAME + "~Text.ProductVersion";
			public const String Text_Unknown = _RESOURCE_NAME + "~Text.Unknown";
		}

		/// <summary>
		/// Keys for generating a report. The Col. keys are column headers and the Label. keys name
		/// the report choices, for example "Report~Label.ProvisioningInstructions".
		/// </summary>
		public class Report
		{
			public const String _RESOURCE_NAME = "Report";
			public const String Col_Application = _RESOURCE_NAME + "~Col.Application";
			public const String Col_CreateDate = _RESOURCE_NAME + "~Col.CreateDate";
			public const String Col_ExecuteDate = _RESOURCE_NAME + "~Col.ExecuteDate";
			public const String Col_GUID = _RESOURCE_NAME + "~Col.GUID";
			public const String Col_LastUsed = _RESOURCE_NAME + "~Col.LastUsed";
			public const String Col_Modified = _RESOURCE_NAME + "~Col.Modified";
			public const String Col_Operation = _RESOURCE_NAME + "~Col.Operation";
			public const String Col_ProvisioningAgent = _RESOURCE_NAME + "~Col.ProvisioningAgent";
			public const String Col_Status = _RESOURCE_NAME + "~Col.Status";
			public const String Col_User = _RESOURCE_NAME + "~Col.User";
			public const String Header_GenerateReport = _RESOURCE_NAME + "~Header.GenerateReport";
			public const String Header_ReportType = _RESOURCE_NAME + "~Header.ReportType";
			public const String Label_Logons = _RESOURCE_NAME + "~Label.Logons";
			public const String Label_ProvisioningInstructions = _RESOURCE_NAME + "~Label.ProvisioningInstructions";
			public const String Label_Submit = _RESOURCE_NAME + "~Label.Submit";
			public const String Text_Instruction = _RESOURCE_NAME + "~Text.Instruction";
		}

		/// <summary>
		/// Keys for the storage settings page, most of them error messages. Member names map to
		/// keys as elsewhere, for example Error_MissingRootDN is "Storage~Error.MissingRootDN".
		/// </summary>
		public class Storage
		{
			public const String _RESOURCE_NAME = "Storage";
			public const String Button_Submit = _RESOURCE_NAME + "~Button.Submit";
			public const String ColHeader_Setting = _RESOURCE_NAME + "~ColHeader.Setting";
			public const String ColHeader_Value = _RESOURCE_NAME + "~ColHeader.Value";
			public const String Error_LoadSchema = _RESOURCE_NAME + "~Error.LoadSchema";
			public const String Error_MissingValue = _RESOURCE_NAME + "~Error.MissingValue";
			public const String Error_NumericValue = _RESOURCE_NAME + "~Error.NumericValue";
			public const String Header_StorageSettings = _RESOURCE_NAME + "~Header.StorageSettings";
			public const String Item_PleaseChoose = _RESOURCE_NAME + "~Item.PleaseChoose";
			public const String SuccessfulSave = _RESOURCE_NAME + "~SuccessfulSave";
			public const String Error_EmptyEntlist = _RESOURCE_NAME + "~Error.EmptyEntlist";
			public const String Error_NoCOFound = _RESOURCE_NAME + "~Error.NoCOFound";
			public const String Error_MissingEntlist = _RESOURCE_NAME + "~Error.MissingEntlist";
			public const String Error_MissingPeople = _RESOURCE_NAME + "~Error.MissingPeople";
			public const String Error_MissingObject = _RESOURCE_NAME + "~Error.MissingObject";
			public const String Error_MissingGroup = _RESOURCE_NAME + "~Error.MissingGroup";
			public const String Error_MissingMembers = _RESOURCE_NAME + "~Error.MissingMembers";
			public const String Error_MissingUserPath = _RESOURCE_NAME + "~Error.MissingUserPath";
			public const String Error_MissingRootDN = _RESOURCE_NAME + "~Error.MissingRootDN";
			public const String Error_DuplicateUser = _RESOURCE_NAME + "~Error.DuplicateUser";
			public const String Error_SettingsConflict = _RESOURCE_NAME + "~Error.SettingsConflict";
			public const String Error_SettingStorage = _RESOURCE_NAME + "~Error.SettingStorage";
			public const String Error_MissingLogonName = _RESOURCE_NAME + "~Error.MissingLogonName";
			public const String Error_WinUserNotFound = _RESOURCE_NAME + "~Error.WinUserNotFound";
			public const String Error_LDAPUserNotFound = _RESOURCE_NAME + "~Error.LDAPUserNotFound";
			public const String Error_UserNotFound = _RESOURCE_NAME + "~Error.UserNotFound";
			public const String Error_MultiUserFound = _RESOURCE_NAME + "~Error.MultiUserFound";
			public const String Error_MissingDirObject = _RESOURCE_NAME + "~Error.MissingDirObject";
			public const String Error_MissingApp = _RESOURCE_NAME + "~Error.MissingApp";
			public const String Error_FieldsMismatch = _RESOURCE_NAME + "~Error.FieldsMismatch";
			public const String Error_MissingDirRootDN = _RESOURCE_NAME + "~Error.MissingDirRootDN";
			public const String Error_MissingDirUserPath = _RESOURCE_NAME + "~Error.MissingDirUserPath";
			public const String Error_MissingDirCODN = _RESOURCE_NAME + "~Error.MissingDirCODN";
			public const String Error_MissingDirGroupDN = _RESOURCE_NAME + "~Error.MissingDirGroupDN";
		}

		/// <summary>
		/// Keys for messages raised by the web service, all but Warning under the Error. segment.
		/// </summary>
		public class WebService
		{
			public const String _RESOURCE_NAME = "WebService";
			public const String Warning = _RESOURCE_NAME + "~Warning";
			public const String Error_IncompleteStorage = _RESOURCE_NAME + "~Error.IncompleteStorage";
			public const String Error_MissingStorageType = _RESOURCE_NAME + "~Error.MissingStorageType";
			public const String Error_StorageTypeMismatch = _RESOURCE_NAME + "~Error.StorageTypeMismatch";
			public const String Error_MissingServer = _RESOURCE_NAME + "~Error.MissingServer";
			public const String Error_MissingSetting = _RESOURCE_NAME + "~Error.MissingSetting";
			public const String Error_InvalidChar = _RESOURCE_NAME + "~Error.InvalidChar";
			public const String Error_InvalidUser = _RESOURCE_NAME + "~Error.InvalidUser";
			public const String Error_InvalidLogon = _RESOURCE_NAME + "~Error.InvalidLogon";
			public const String Error_CannotConnect = _RESOURCE_NAME + "~Error.CannotConnect";
			public const String Error_InvalidStorage = _RESOURCE_NAME + "~Error.InvalidStorage";
			/// <summary>
			/// For these three members the key repeats the Error_ prefix after the dot:
			/// Error_EncAlgNotAllowed is "WebService~Error.Error_EncAlgNotAllowed", not
			/// "WebService~Error.EncAlgNotAllowed". The resource entries must carry that longer
			/// name.
			/// </summary>
			public const String Error_EncAlgNotAllowed = _RESOURCE_NAME + "~Error.Error_EncAlgNotAllowed";
			public const String Error_UnknownEncAlg = _RESOURCE_NAME + "~Error.Error_UnknownEncAlg";
			public const String Error_CryptAcquireCntx = _RESOURCE_NAME + "~Error.Error_CryptAcquireCntx";
			public const String Error_MissingUser = _RESOURCE_NAME + "~Error.MissingUser";
			public const String Error_MissingRight = _RESOURCE_NAME + "~Error.MissingRight";
			public const String Error_UnauthorizedUser = _RESOURCE_NAME + "~Error.UnauthorizedUser";
			public const String Error_NonSoapRequest = _RESOURCE_NAME + "~Error.NonSoapRequest";
			public const String Error_SoapNotSigned = _RESOURCE_NAME + "~Error.SoapNotSigned";
			public const String Error_SoapNotEncrypted = _RESOURCE_NAME + "~Error.SoapNotEncrypted";
		}

		/// <summary>
		/// Keys for the page that sets the web service account. Unlike most classes, its message
		/// keys have no Error. segment: EnterPassword is just "WebServiceAccount~EnterPassword".
		/// </summary>
		public class WebServiceAccount
		{
			public const String _RESOURCE_NAME = "WebServiceAccount";
			public const String CannotRetrieveAccount = _RESOURCE_NAME + "~CannotRetrieveAccount";
			public const String EnterConfirm = _RESOURCE_NAME + "~EnterConfirm";
			public const String EnterPassword = _RESOURCE_NAME + "~EnterPassword";
			public const String EnterUserName = _RESOURCE_NAME + "~EnterUserName";
			public const String FieldConfirm = _RESOURCE_NAME + "~FieldConfirm";
			public const String FieldPassword = _RESOURCE_NAME + "~FieldPassword";
			public const String FieldSave = _RESOURCE_NAME + "~FieldSave";
			public const String FieldUserName = _RESOURCE_NAME + "~FieldUserName";
			public const String IncorrectConfirmPassword = _RESOURCE_NAME + "~IncorrectConfirmPassword";
			public const String IncorrectUserNameFormat = _RESOURCE_NAME + "~IncorrectUserNameFormat";
			public const String Info1 = _RESOURCE_NAME + "~Info1";
			public const String Info2 = _RESOURCE_NAME + "~Info2";
			public const String Info3 = _RESOURCE_NAME + "~Info3";
			public const String Info4 = _RESOURCE_NAME + "~Info4";
			public const String InvalidCredentials = _RESOURCE_NAME + "~InvalidCredentials";
			public const String NotInstalled = _RESOURCE_NAME + "~NotInstalled";
			public const String PageTitle = _RESOURCE_NAME + "~PageTitle";
			public const String Success = _RESOURCE_NAME + "~Success";
		}
	}
}
