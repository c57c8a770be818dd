/*
 * Enumerates six value kinds with default numbering, ending with Unknown.
 */
using System;

namespace Dorvinor.Provisioning.Resources
{
    public enum PMDataType { Bool, Enum, Int, Password, String, Unknown };
}
