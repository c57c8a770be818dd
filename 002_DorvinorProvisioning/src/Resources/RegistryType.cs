/*
 * Dword is value 0, so a default RegistryType is Dword, not Unknown.
 */
using System;

namespace Dorvinor.Provisioning.Resources
{
    public enum RegistryType { Dword, String, Unknown }
}
