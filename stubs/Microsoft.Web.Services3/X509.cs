// Stand-in for WSE 3.0 (Microsoft.Web.Services3) for running here. The X.509 assertion only keeps
// its settings: it signs, encrypts and protects nothing. Only its UsernameToken is sent and checked,
// as with UsernameOverTransportAssertion.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.Services3.Design
{
    public class UsernameForCertificateAssertion : SecurityPolicyAssertion
    {
        public UsernameTokenProvider UsernameTokenProvider { get; set; }
        public X509TokenProvider X509TokenProvider { get; set; }
    }

    public class X509TokenProvider
    {
        readonly StoreLocation location;
        readonly StoreName name;
        readonly string findValue;
        readonly X509FindType findType;

        public X509TokenProvider(StoreLocation location, StoreName name, string findValue, X509FindType findType)
        {
            this.location = location;
            this.name = name;
            this.findValue = findValue;
            this.findType = findType;
        }
    }
}
