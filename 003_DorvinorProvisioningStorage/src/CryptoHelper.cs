/*
 * Gets a Windows CryptoAPI provider handle for a key container that belongs to the current
 * account. AcquireContext picks the provider type from the OS version. It tries the AES type first
 * when the version is at or above the configured threshold, and otherwise uses RSA full with the
 * Enhanced provider. AcquireProviderContext then tries four CryptAcquireContext flag combinations
 * in turn until one succeeds. Failures surface as WebSrvException, and the caller owns the
 * returned handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Configuration;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning.Storage
{
    public class CryptoHelper
    {
        /// <summary>
        /// Appended to the bare account name to build the container name, so each Windows account
        /// gets its own container; e.g. account "user1" gives "user1SSOPROVISIONINGKEYS".
        /// </summary>
        private const string KEY_CONTAINER_SUFFIX = "SSOPROVISIONINGKEYS";
        private const string MS_ENHANCED_CSP = "Microsoft Enhanced Cryptographic Provider v1.0";
        /// <summary>
        /// Provider type and flag values match the CryptoAPI definitions; the two flags 8 and 32
        /// can be OR'ed together, as the last fallback below does.
        /// </summary>
        private const int PROV_RSA_FULL = 1;
        private const int PROV_RSA_AES = 24;
        /// <summary>
        /// Zero flags make CryptAcquireContext open an existing container only and fail if it is
        /// missing.
        /// </summary>
        private const int CRYPT_EXISTING_KEYSET = 0;
        private const int CRYPT_NEWKEYSET = 8;
        private const int CRYPT_MACHINE_KEYSET = 32;

        /// <summary>
        /// Returns false on failure and fills hProv on success; a null provider name selects the
        /// default provider for the requested type.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern bool CryptAcquireContext(ref IntPtr hProv, string strContainer, string strProvider, int dwProvType, int dwFlags);
        // Return a handle to a cryptographic context for the key container.
        // Create a new container if none exists.  Throws WebSrvException
        // in the event of an error generating private/public keys.
        public static IntPtr AcquireContext()
        {
            IntPtr hProv = IntPtr.Zero;
            // default provider type and provider name
            int provType = PROV_RSA_AES;
            // Left null on the AES path so CryptoAPI picks the default provider registered for
            // that type.
            string strProvider = null;

            // check the OS version
            OperatingSystem os = Environment.OSVersion;
            Version ver = os.Version;
            // A higher major version always qualifies; an equal major version also needs a minor
            // version of at least VALUE.MINOR_OS_VER.
            int nMajor = ver.Major;
            int nMinor = ver.Minor;
            // Windows Vista and Windows 2008 -- OK to try RSA/AES
            if (nMajor > VALUE.MAJOR_OS_VER || (nMajor == VALUE.MAJOR_OS_VER && nMinor >= VALUE.MINOR_OS_VER))
            {
                // AcquireProviderContext throws WebSrvException when all four container attempts
                // fail for the AES type, which sends control to the RSA fallback.
                try
                {
                    // Try Vista with AES since this machine Windows Vista or Windows 2008
                    provType = PROV_RSA_AES;
                    hProv = AcquireProviderContext(provType, strProvider);
                }
                catch (WebSrvException)
                {
                    // Could not access the container with AES
                    // fall back to RSA and the Microsoft Enhanced Cryptographic Provider
                    provType = PROV_RSA_FULL;
                    // If this fallback also fails, its WebSrvException leaves AcquireContext to
                    // the caller.
                    hProv = AcquireProviderContext(provType, MS_ENHANCED_CSP);
                    // Since configured to use AES, inform user that expected encryption function was not possible
                    string strAlg = ConfigurationManager.AppSettings[VALUE.CONFIG_ENCRYPTION];
                    // Only an exact, case-sensitive match with VALUE.CONFIG_AES_256 turns the
                    // fallback into an error; a missing setting is null, compares unequal, and the
                    // RSA handle is returned.
                    if (string.Compare(strAlg, VALUE.CONFIG_AES_256) == 0)
                    {
                        // Alert user of algorithm setting and current system
                        string strNotAllowed = LocalizationManager.GetString("WebService~Error.Error_EncAlgNotAllowed");
                        // The handle is released here because the caller never receives it and
                        // could not release it.
                        Encryption.CryptReleaseContext(hProv, 0);
                        throw new WebSrvException(strNotAllowed);
                    }
                }
            }
            else
            {
                // Try XP with RSA and MS Enhanced Key Container
                provType = PROV_RSA_FULL;
                hProv = AcquireProviderContext(provType, MS_ENHANCED_CSP);
            }
            // The caller must release this handle.
            return hProv;
        }

        /// <summary>
        /// Tries in fixed order: open the user container, create it, open a machine container,
        /// create one. Each attempt returns on success. Opening comes before creating because
        /// creating a container that already exists fails.
        /// </summary>
        private static IntPtr AcquireProviderContext(int provType, string strProvider)
        {
            IntPtr hProv = IntPtr.Zero;
            bool bRet;

            // Acquire a CSP context.   
            string strContainerName = GetCurrentUsername() + KEY_CONTAINER_SUFFIX;
            // Attempt to acquire the existing container
            bRet = CryptAcquireContext(ref hProv, strContainerName, strProvider, provType, CRYPT_EXISTING_KEYSET);
            // An existing container is reused, so keys generated earlier stay available.
            if (bRet == true)
            {
                return hProv;
            }
            // Logged on user does not have a current container
            GetLastError();
            // Create a new keyset
            bRet = CryptAcquireContext(ref hProv, strContainerName, strProvider, provType, CRYPT_NEWKEYSET);
            if (bRet == true)
            {
                return hProv;
            }
            // Try for machine keyset
            bRet = CryptAcquireContext(ref hProv, strContainerName, strProvider, provType, CRYPT_MACHINE_KEYSET);
            // Reached only when the user-level container could be neither opened nor created.
            if (bRet == true)
            {
                return hProv;
            }
            // Create a new machine keyset
            bRet = CryptAcquireContext(ref hProv, strContainerName, strProvider, provType, (CRYPT_NEWKEYSET | CRYPT_MACHINE_KEYSET));
            // Flags 8 | 32 = 40 ask for a new container in the machine key store.
            if (bRet == true)
            {
                return hProv;
            }
            // Anything to this point fails
            string strErr = LocalizationManager.GetString("WebService~Error.Error_CryptAcquireCntx");
            throw new WebSrvException(strErr);
        }

        [DllImport("Kernel32.dll")]
        static extern uint GetLastError();

        // No calls to CryptoAPI involve username parameter at this time
        // remove prepended domain string from username if it is present
        private static string GetCurrentUsername()
        {
            // The identity name normally has the form "DOMAIN\name".
            string strUsername = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            int nLoc = strUsername.IndexOf("\\");
            if (nLoc >= 0)
            {
                strUsername = strUsername.Substring(nLoc + 1);
            }
            return strUsername;
        }
    }
}
