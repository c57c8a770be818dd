/*
 * Handles set requests that are answered without user storage. CheckRequest accepts every request.
 * For the set-setting command, the success message is wrapped under the name "description" through
 * CreateXmlResponseSuccessAttr. Other commands, or an empty wrapped result, use the base response.
 */
#region

using System;

using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;


#endregion

/// <summary>
/// Summary description for ProcessSetRequestNonStorage
/// </summary>
namespace UPWebService
{
    public class ProcessSetRequestNonStorage : ProcessMessageBase
    {
        static private Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.SetRequestNonStorage;

        public ProcessSetRequestNonStorage()
            : base()
        {
        }

        public ProcessSetRequestNonStorage(string strCommand, string strGuid)
            : base(strCommand, strGuid)
        {
        }

        public override void CheckRequest()
        {
        }

        public override string CreateXmlResponseSuccess(string strRespMsg)
        {
            String strRet = String.Empty;
            if (Command == CMD_SETSETTING)
                strRet = CreateXmlResponseSuccessAttr(strRespMsg, "description");
            // An empty string here, whether from a different command or from the helper, selects
            // the base response.
            if (strRet == String.Empty)
                strRet = base.CreateXmlResponseSuccess(strRespMsg);
            return strRet;
        }

        public override Dorvinor.Provisioning.EventLog.EventType Type
        {
            get { return TYPE; }
        }
    }
}
