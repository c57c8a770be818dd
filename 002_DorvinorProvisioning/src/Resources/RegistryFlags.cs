/*
 * Bit flags that can be combined; None (0) means no bit set.
 */
using System;

namespace Dorvinor.Provisioning.Resources
{
    [Flags]
    public enum RegistryFlags { None = 0, Hidden = 1, NonPersistent = 2, MustExist = 4 }
}
