/*
 * Groups two public strings, usrName and usrPass, into one value type.
 */
namespace Dorvinor.Provisioning.Resources
{
    public struct ConnectAsId
    {
        public string usrName;
        public string usrPass;
    }
}
