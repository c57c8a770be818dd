using System;

namespace Dorvinor.Provisioning.EventLog
{
    /// <summary>
    /// Flags which represent the event types for reporting a change to a user record.
    /// </summary>
    [Flags]
    public enum EventType { Unknown = 0, AddLogon = 1, ModifyLogon = 2, DeleteLogon = 4, DeleteUser = 8, CancelRequest = 16, StatusRequest = 32,
        /// <summary>
        /// The values are powers of two, so several event types can be combined in one value.
        /// </summary>
        GetRequestNonStorage = 64, SetRequestNonStorage = 128};
}
