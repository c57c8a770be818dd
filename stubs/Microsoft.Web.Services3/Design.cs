// Stand-in for WSE 3.0 (Microsoft.Web.Services3) for running here: the policy types the service and
// the console build. Only the username token is acted on (see WebServicesClientProtocol and
// WseServerExtension).
using System;
using System.Collections.Generic;
using Microsoft.Web.Services3.Security;

namespace Microsoft.Web.Services3.Design
{
    public class Policy
    {
        public Policy() { }

        public Policy(params PolicyAssertion[] assertions)
        {
            Assertions.AddRange(assertions);
        }

        public List<PolicyAssertion> Assertions { get; } = new List<PolicyAssertion>();
    }

    public abstract class PolicyAssertion { }

    public class MessageProtectionRequirements
    {
        public SignatureOptions SignatureOptions { get; set; }
        public bool EncryptBody { get; set; }
    }

    public class MessageProtection
    {
        public MessageProtectionRequirements Request { get; } = new MessageProtectionRequirements();
        public MessageProtectionRequirements Response { get; } = new MessageProtectionRequirements();
        public MessageProtectionRequirements Fault { get; } = new MessageProtectionRequirements();
    }

    public abstract class SecurityPolicyAssertion : PolicyAssertion
    {
        public MessageProtection Protection { get; } = new MessageProtection();
        public bool RequireDerivedKeys { get; set; }
        public int TtlInSeconds { get; set; }
    }

    /// <summary>A UsernameToken with the password in clear; the transport carries it.</summary>
    public class UsernameOverTransportAssertion : SecurityPolicyAssertion
    {
        public UsernameTokenProvider UsernameTokenProvider { get; set; }
    }

    /// <summary>Client: the user and password sent. Server: none (the token comes from the request).</summary>
    public class UsernameTokenProvider
    {
        internal readonly string User, Password;

        public UsernameTokenProvider() { }

        public UsernameTokenProvider(string user, string password)
        {
            User = user;
            Password = password;
        }
    }
}

namespace Microsoft.Web.Services3.Security
{
    [Flags]
    public enum SignatureOptions
    {
        IncludeAction = 1, IncludeAddressing = 2, IncludeSoapBody = 4, IncludeTimestamp = 8, IncludeSoapFault = 16
    }

    /// <summary>The SOAP fault wsse:FailedAuthentication with a message.</summary>
    public class SecurityFault : System.Web.Services.Protocols.SoapHeaderException
    {
        public SecurityFault(string message)
            : base(message, new System.Xml.XmlQualifiedName("FailedAuthentication", Tokens.UsernameToken.Wsse))
        {
        }
    }
}
