/*
 * ASP.NET application class for the web service. Its only active work is installing a
 * SpmlRequestValidator as the static validator on UserProvisioning when the application starts, so
 * the validator is in place before requests are handled. The other application and session event
 * handlers are empty. The constructor only builds the designer component container.
 */
#region

using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using Dorvinor.Provisioning;
using Dorvinor.Provisioning.Storage;
using Dorvinor.Provisioning.Resources;


#endregion

namespace UPWebService
{
    /// <summary>
    /// Summary description for Global.
    /// </summary>
    public class Global : System.Web.HttpApplication
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public Global()
        {
            // Creates the components container that the designer region expects.
            InitializeComponent();
        }

        protected void Application_Start(Object sender, EventArgs e)
        {
            // Runs once per application start. The value is stored in a static property, so every
            // request that goes through UserProvisioning in this application domain uses the same
            // validator instance.
            UserProvisioning.SpmlRequestValidator = new SpmlRequestValidator();
        }

        protected void Session_Start(Object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
        }

        protected void Application_EndRequest(Object sender, EventArgs e)
        {
        }

        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
        }

        protected void Application_Error(Object sender, EventArgs e)
        {
        }

        protected void Session_End(Object sender, EventArgs e)
        {
        }

        protected void Application_End(Object sender, EventArgs e)
        {
        }

        #region Web Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
