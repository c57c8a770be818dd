namespace localhost {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    /// <remarks>
    /// Proxy of the UPWebService web reference (UserProvisioning.asmx), WSE 3.0 flavour. Url is the
    /// appSetting "localhost.UP".
    /// </remarks>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="UserProvisioningSoap", Namespace="http://dorvinor.com/UP/")]
    public partial class UserProvisioningWse : Microsoft.Web.Services3.WebServicesClientProtocol {
        
        /// <remarks>Read once, before System.Web takes configuration over (outside a web host it
        /// then reads the executable's file instead of the application's).</remarks>
        private static readonly string ServiceUrl = System.Configuration.ConfigurationManager.AppSettings["localhost.UP"];

        /// <remarks/>
        public UserProvisioningWse() {
            this.Url = ServiceUrl;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/AddCredential", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string AddCredential(string strRequest) {
            object[] results = this.Invoke("AddCredential", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/DeleteCredential", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DeleteCredential(string strRequest) {
            object[] results = this.Invoke("DeleteCredential", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/ModifyCredential", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ModifyCredential(string strRequest) {
            object[] results = this.Invoke("ModifyCredential", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/DeleteUser", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DeleteUser(string strRequest) {
            object[] results = this.Invoke("DeleteUser", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/ExtSearch", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string ExtSearch(string strRequest) {
            object[] results = this.Invoke("ExtSearch", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/CancelRequest", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CancelRequest(string strRequest) {
            object[] results = this.Invoke("CancelRequest", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/StatusRequest", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string StatusRequest(string strRequest) {
            object[] results = this.Invoke("StatusRequest", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/GetSchema", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSchema(string strRequest) {
            object[] results = this.Invoke("GetSchema", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/GetSettings", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetSettings(string strRequest) {
            object[] results = this.Invoke("GetSettings", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/SetSettings", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SetSettings(string strRequest) {
            object[] results = this.Invoke("SetSettings", new object[] {
                        strRequest});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dorvinor.com/UP/GetStatus", RequestNamespace="http://dorvinor.com/UP/", ResponseNamespace="http://dorvinor.com/UP/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetStatus(string strParam) {
            object[] results = this.Invoke("GetStatus", new object[] {
                        strParam});
            return ((string)(results[0]));
        }
    }
}
