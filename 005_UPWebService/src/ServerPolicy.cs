/*
 * Builds the WS-Security policy that WSE 3.0 applies to the service, choosing one of two
 * assertions from application settings read at construction. By default a username token is
 * accepted over the transport. Only when the security-type setting equals WSE_SECURITY_X509
 * exactly does it require a username token protected by a server certificate, with signing,
 * encryption, derived keys and a message lifetime. The two private static properties read the
 * certificate subject and the lifetime from configuration each time they are called.
 */
using System;
using System.Configuration;
using Microsoft.Web.Services3.Design;

namespace UPWebService
{
    /// <summary>
    /// Policy class of User Provisioning web service.
    /// </summary>
    public class ServerPolicy : Policy
    {
        private const string WSE_SECURITY_TYPE = "WseSecurityType";
        private const string WSE_SECURITY_X509 = "WseSecurity509";
        private const string WSE_SECURITY_CERT = "WseSecurityCert";
        private const string WSE_SECURITY_TTL = "WseSecurityTTL";
        /// <summary>
        /// Fallback lifetime in seconds, used when the TTL setting is missing, is not an integer,
        /// or is not positive.
        /// </summary>
        private const int WSE_DEFAULT_TTL = 60;

        /// <summary>
        /// Time interval for checking WS-Security authentication.
        /// </summary>
        private static int WseSecurityTTL
        {
            [System.Diagnostics.DebuggerStepThrough]
            get
            {
                string strTTL = ConfigurationManager.AppSettings[WSE_SECURITY_TTL];
                if (string.IsNullOrEmpty(strTTL))
                    return WSE_DEFAULT_TTL;

                int nTTL;
                // Example: "120" returns 120, while "0", "-5" and "abc" all return 60, so the
                // lifetime is never zero or negative.
                if (Int32.TryParse(strTTL, out nTTL))
                {
                    if (nTTL <= 0)
                        return WSE_DEFAULT_TTL;
                    else
                        return nTTL;
                }
                else
                    return WSE_DEFAULT_TTL;
            }
        }

        /// <summary>
        /// Subject of the wse certificate.
        /// </summary>
        private static string WseSecurityCert
        {
            [System.Diagnostics.DebuggerStepThrough]
            get
            {
                string strCert = ConfigurationManager.AppSettings[WSE_SECURITY_CERT];
                // Read only in the certificate branch of the constructor, so a missing subject
                // makes building the policy throw there but not in the username-over-transport
                // mode.
                if (string.IsNullOrEmpty(strCert))
                    throw new ArgumentException("WseSecurityCert: subject name of certificate is not defined.");

                return strCert;
            }
        }

        /// <summary>
        /// Constructor of ServerPolicy.
        /// </summary>
        public ServerPolicy()
            :
            base()
        {

            string strSecType = ConfigurationManager.AppSettings[WSE_SECURITY_TYPE];

            // string.Equals is ordinal and case-sensitive, so any other spelling, including a case
            // variant, falls back to username over transport.
            if (string.IsNullOrEmpty(strSecType) ||
                !string.Equals(strSecType, WSE_SECURITY_X509))
            {
                //try the username over transport policy
                UsernameOverTransportAssertion up = new UsernameOverTransportAssertion();
                up.UsernameTokenProvider = new UsernameTokenProvider();
                Assertions.Add(up);
                return;
            }
            else
            {
                //try the username for certificate policy
                UsernameForCertificateAssertion pta = new UsernameForCertificateAssertion();

                // The server certificate is looked up in the local machine's personal store by its
                // full subject distinguished name, which must match the WseSecurityCert setting.
                pta.X509TokenProvider = new X509TokenProvider(
                    System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                    System.Security.Cryptography.X509Certificates.StoreName.My,
                    WseSecurityCert,
                    System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectDistinguishedName
                    );

                // Signatures cover the action, the addressing headers, the SOAP body and the
                // timestamp, and the same set is used for requests, responses and faults.
                const Microsoft.Web.Services3.Security.SignatureOptions sigOptions = (Microsoft.Web.Services3.Security.SignatureOptions.IncludeAction | Microsoft.Web.Services3.Security.SignatureOptions.IncludeAddressing |
                                                    Microsoft.Web.Services3.Security.SignatureOptions.IncludeSoapBody | Microsoft.Web.Services3.Security.SignatureOptions.IncludeTimestamp);
                SecurityPolicyAssertion security = pta as SecurityPolicyAssertion;
                security.Protection.Request.SignatureOptions = sigOptions;
                security.Protection.Request.EncryptBody = true;
                security.Protection.Response.SignatureOptions = sigOptions;
                security.Protection.Response.EncryptBody = true;
                security.Protection.Fault.SignatureOptions = sigOptions;
                // Fault bodies are signed but left unencrypted, while request and response bodies
                // are encrypted.
                security.Protection.Fault.EncryptBody = false;
                security.RequireDerivedKeys = true;
                // Message lifetime in seconds, always positive because of the fallback in
                // WseSecurityTTL.
                security.TtlInSeconds = WseSecurityTTL;

                // Both modes authenticate the caller with a username token, whose name and
                // password WebService.cs reads to open storage.
                pta.UsernameTokenProvider = new UsernameTokenProvider();
                Assertions.Add(pta);
            }
        }
    }
}
