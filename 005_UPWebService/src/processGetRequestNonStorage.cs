/*
 * Handles get requests that are answered without user storage. CheckRequest accepts every request.
 * The success response wraps the message as registry XML for the get-schema command or as registry
 * data for the get-setting command. Other commands, or an empty wrapped result, fall back to the
 * base response.
 */
#region

using System;

using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Resources;
using Dorvinor.Provisioning.Storage;


#endregion

/// <summary>
/// Summary description for ProcessGetRequestNonStorage
/// </summary>
namespace UPWebService
{
    public class ProcessGetRequestNonStorage : ProcessMessageBase
    {
        static private Dorvinor.Provisioning.EventLog.EventType TYPE = Dorvinor.Provisioning.EventLog.EventType.GetRequestNonStorage;
        public ProcessGetRequestNonStorage() : base()
        {
        }

        public ProcessGetRequestNonStorage(string strCommand, string strGuid)
            : base(strCommand, strGuid)
        {
        }

        public override void CheckRequest()
        {
        }

        public override string CreateXmlResponseSuccess(string strRespMsg)
        {
            String strRet = String.Empty;
            if (Command == CMD_GETSCHEMA)
                strRet = CreateXmlResponseSuccessAttr(strRespMsg, RESP_REGISTRYXML);
            if (Command == CMD_GETSETTING)
                strRet = CreateXmlResponseSuccessAttr(strRespMsg, RESP_REGISTRYDATA);
            // An empty string from either helper, not only an unmatched command, selects the base
            // response.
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
