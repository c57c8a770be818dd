/*
 * Turns an SPML add request into an add instruction on a user. ProcessRequest strips the object
 * class, language and user id from the parsed message and tags it as an add. If the user is
 * absent, it validates the name and creates the user. It then requires that the named application
 * exists under the user's path and that the message's fields fit it, and finally queues the
 * message on the user.
 */
#region

using System;
using System.Diagnostics;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;


#endregion

/// <summary>
///    Summary description for ProcessMessageAdd
/// </summary>
namespace UPWebService
{
    public class ProcessMessageAdd : ProcessMessageBase
    {
        private static Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.AddLogon;

        public ProcessMessageAdd()
        {
        }

        public ProcessMessageAdd(string strCommand, string strGuid)
            : base(strCommand, strGuid)
        {
        }

        public override void ProcessRequest(IStorage iStor)
        {
            ssoMsg.Remove(NAME_OBJECTCLASS);
            ssoMsg.Remove(NAME_LANGUAGE);
            ssoMsg.Remove(NAME_SSOUSERID);
            ssoMsg.Add(KEY_INSTRUCTION_TYPE, VALUE.INSTR_TYPE_ADD);

            String strUID = strUserId; 

            IUser provUser = iStor.GetUser(strUserId);
            if (provUser.Exists == false)
            {
                // IsValidName takes the id by reference; its value after the call is what the
                // error message shows. Creation still uses the unmodified strUserId.
                if (!iStor.IsValidName(ref strUID, null))
                {
                    string strEr = LocalizationManager.GetString("WebService~Error.InvalidChar");
                    throw new WebSrvException(strEr + strUID);
                }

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

            if (!CheckAppFieldsForAdd(app))
            {
                throw new ProvisioningException(LocalizationManager.GetString("Storage~Error.FieldsMismatch").Replace(TOKEN_SETTING, strAppID));
            }

            // Reached only after both the application check and the field check pass, so a
            // rejected request queues no instruction.
            provUser.AddInstruction(ssoMsg);
        }

        public override Dorvinor.Provisioning.EventLog.EventType Type
        {
            get { return TYPE; }
        }
    }
}
