/*
 * Supplies the status overview page with the running assembly's version and the runtime version it
 * was built for. Each falls back to a localized unknown text if reading it throws.
 */
namespace Dorvinor.Provisioning {
    using System;
    using System.Data;
    using System.Reflection;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    public class overview : System.Web.UI.UserControl {

        private const string STR_VERSION_PREFIX = "v";
        private const string STR_VERSION_SEPARATOR = ".";

        protected System.Web.UI.WebControls.Label labelWSAccount;

        protected void Page_Load(object sender, EventArgs e) {
        }

        protected string Version {
            get {
                try {

                    // GetExecutingAssembly returns the assembly that holds this control's code,
                    // not the page's or the runtime's.
                    Version oVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    if (oVersion.Revision != 0)
                        return STR_VERSION_PREFIX + 
                               oVersion.Major + STR_VERSION_SEPARATOR +
                               oVersion.Minor + STR_VERSION_SEPARATOR +
                               oVersion.Build + STR_VERSION_SEPARATOR + 
                               oVersion.Revision;

                    return STR_VERSION_PREFIX + 
                           oVersion.Major + STR_VERSION_SEPARATOR +
                           oVersion.Minor + STR_VERSION_SEPARATOR +
                           oVersion.Build; 
                
                } catch {
                    return LM.GetString("Overview~Text.Unknown");
                }
            }
        }

        /// <summary>
        /// ImageRuntimeVersion is the runtime version recorded in the assembly's metadata at build
        /// time, which can differ from the runtime that is actually executing it.
        /// </summary>
        protected string CLRVersion {
            get { 
                try {
                    return Assembly.GetExecutingAssembly().ImageRuntimeVersion;
                } catch {
                    return LM.GetString("Overview~Text.Unknown");
                }
            }
        }


        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
        }
        #endregion
    protected System.Web.Profile.DefaultProfile Profile {
    get {
            return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
    }
    protected v_GO_PM_Console.Global ApplicationInstance {
    get {
            return ((v_GO_PM_Console.Global)(this.Context.ApplicationInstance));
            }
    }
}
}
