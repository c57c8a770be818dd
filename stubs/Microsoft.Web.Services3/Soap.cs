// Stand-in for WSE 3.0 (Microsoft.Web.Services3) for running here. Server: WseServerExtension, listed
// in web.config under system.web/webServices/soapExtensionTypes, checks the wsse:Security
// UsernameToken of each request with the token manager that the section microsoft.web.services3
// registers; a service marked [Policy] requires that token. Client: WebServicesClientProtocol sends that header.
using System;
using System.Configuration;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Microsoft.Web.Services3
{
    /// <summary>Marks a service whose requests must carry a verified UsernameToken.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PolicyAttribute : Attribute
    {
        /// <summary>
        /// The policy type passed in is ignored: any service carrying the attribute only has to
        /// present a verified UsernameToken, whereas WSE applies the assertions of the named
        /// policy.
        /// </summary>
        public PolicyAttribute(Type policyType) { }
    }

    public class SoapContext
    {
        public SecurityToken IdentityToken { get; internal set; }
    }

    public static class RequestSoapContext
    {
        /// <summary>The context of the current request; null when no token was verified.</summary>
        public static SoapContext Current
        {
            get { return HttpContext.Current?.Items[typeof(SoapContext)] as SoapContext; }
        }
    }

    public class WebServicesClientProtocol : SoapHttpClientProtocol
    {
        Policy policy;

        public void SetPolicy(Policy policy)
        {
            this.policy = policy;
        }

        /// <summary>Adds the wsse:Security header with the policy's user and password (PasswordText).</summary>
        protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize)
        {
            UsernameTokenProvider p = null;
            if (policy != null)
                foreach (PolicyAssertion a in policy.Assertions)
                    p = p ?? (a as UsernameOverTransportAssertion)?.UsernameTokenProvider ?? (a as UsernameForCertificateAssertion)?.UsernameTokenProvider;
            // Only a wsse:UsernameToken with the password in clear is added, with no timestamp or
            // signature, even under UsernameForCertificateAssertion, where WSE would secure the
            // token with the server certificate.
            if (p != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<wsse:Security soap:mustUnderstand='1' xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/' xmlns:wsse='" + UsernameToken.Wsse
                    + "'><wsse:UsernameToken><wsse:Username/><wsse:Password Type='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText'/></wsse:UsernameToken></wsse:Security>");
                XmlElement ut = doc.DocumentElement["UsernameToken", UsernameToken.Wsse];
                ut["Username", UsernameToken.Wsse].InnerText = p.User;
                ut["Password", UsernameToken.Wsse].InnerText = p.Password;
                message.Headers.Add(new SoapUnknownHeader { Element = doc.DocumentElement });
            }
            return base.GetWriterForMessage(message, bufferSize);
        }
    }
}

namespace Microsoft.Web.Services3.Configuration
{
    /// <summary>Handler of the section microsoft.web.services3: hands back its XML.</summary>
    public class WebServicesConfiguration : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }
    }
}

namespace Microsoft.Web.Services3.Messaging
{
    public class WseServerExtension : SoapExtension
    {
        static readonly Lazy<UsernameTokenManager> manager = new Lazy<UsernameTokenManager>(() =>
        {
            XmlElement add = (ConfigurationManager.GetSection("microsoft.web.services3") as XmlNode)?.SelectSingleNode(
                "security/securityTokenManager/add[@localName='UsernameToken']") as XmlElement;
            return add == null ? new UsernameTokenManager()
                : (UsernameTokenManager)Activator.CreateInstance(Type.GetType(add.GetAttribute("type"), true));
        });

        bool policy;

        public override object GetInitializer(Type serviceType)
        {
            return serviceType.IsDefined(typeof(PolicyAttribute), true);
        }

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return false;
        }

        public override void Initialize(object initializer)
        {
            policy = (bool)initializer;
        }

        public override void ProcessMessage(SoapMessage message)
        {
            if (message.Stage != SoapMessageStage.AfterDeserialize || !(message is SoapServerMessage))
                return;
            UsernameToken token = null;
            foreach (SoapHeader h in message.Headers)
            {
                XmlElement e = (h as SoapUnknownHeader)?.Element;
                if (e == null || e.LocalName != "Security" || e.NamespaceURI != UsernameToken.Wsse)
                    continue;
                h.DidUnderstand = true;
                XmlElement ut = e["UsernameToken", UsernameToken.Wsse];
                if (ut != null)
                    token = new UsernameToken(ut["Username", UsernameToken.Wsse]?.InnerText, ut["Password", UsernameToken.Wsse]?.InnerText);
            }
            if (token == null)
            {
                if (policy)
                    throw new SecurityFault("The request carries no UsernameToken");
                return;
            }
            try
            {
                manager.Value.VerifyToken(token);
            }
            catch (Exception ex) when (!(ex is SoapException))
            {
                throw new SecurityFault(ex.Message);
            }
            HttpContext.Current.Items[typeof(SoapContext)] = new SoapContext { IdentityToken = token };
        }
    }
}
