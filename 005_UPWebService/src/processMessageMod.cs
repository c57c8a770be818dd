/*
 * Turns an SPML modify request into a modify instruction on a user. Like the add handler, it
 * strips the object class, language and user id from the message, but it creates a missing user
 * without any name check. The field check depends on whether the user already has a logon for the
 * application: an existing logon is checked with the modify rules, otherwise the add rules apply.
 * The message is queued on the user only after the application and field checks pass.
 */
#region

using System;
using System.Diagnostics;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;


#endregion

/// <summary>
///    Summary description for ProcessMessageMod
/// </summary>
namespace UPWebService
{
    public class ProcessMessageMod : ProcessMessageBase
    {
        private static Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.ModifyLogon;

        public ProcessMessageMod()
        {
        }

        public ProcessMessageMod(string strCommand, string strGuid)
            : base(strCommand, strGuid)
        {
        }

        public override void ProcessRequest(IStorage iStor)
        {
            ssoMsg.Remove(NAME_OBJECTCLASS);
            ssoMsg.Remove(NAME_LANGUAGE);
            ssoMsg.Remove(NAME_SSOUSERID);
            ssoMsg.Add(KEY_INSTRUCTION_TYPE, VALUE.INSTR_TYPE_MOD);
            // The lookup uses the strUserId field, so removing the user id from ssoMsg just above
            // does not affect it.
            IUser provUser = iStor.GetUser(strUserId);

            if (provUser.Exists == false)
            {
                // create new user if not exist
                provUser = iStor.CreateUser(strUserId);
            }

            string strUserRootPath = UPBase.AdjustUserPath(provUser.UserPath);
            Application app = null;
            string strAppID = ssoMsg.GetString(NAME_CONFIGKEY);

            app = iStor.GetApplication(strUserRootPath, strAppID);
            if (app == null)
            {
                throw new ProvisioningException(LocalizationManager.GetString("Storage~Error.MissingApp").Replace(TOKEN_SETTING, strAppID));
            }

            Debug.Assert(app != null);

            bool bExist = false;
            SSODataCollection logons = provUser.Logons;
            // Application names are compared case-insensitively by upper-casing both sides, so a
            // logon with _APP_NAME "mail" matches a request for "MAIL".
            foreach (SSOData appUser in logons)
            {
                if (appUser.GetString("_APP_NAME").ToUpper() == strAppID.ToUpper())
                {
                    bExist = true;
                    break;
                }
            }

            if (bExist)
            {
                if (!CheckAppFieldsForModify(app))
                {
                    throw new ProvisioningException(LocalizationManager.GetString("Storage~Error.FieldsMismatch").Replace(TOKEN_SETTING, strAppID));
                }
            }
            else
            {
                if (!CheckAppFieldsForAdd(app))
                {
                    throw new ProvisioningException(LocalizationManager.GetString("Storage~Error.FieldsMismatch").Replace(TOKEN_SETTING, strAppID));
                }
            }

            provUser.AddInstruction(ssoMsg);
        }

        public override Dorvinor.Provisioning.EventLog.EventType Type
        {
            get { return TYPE; }
        }
    }
}
