namespace Dorvinor.Provisioning {
	
	
	/// <summary>
	///		Summary description for AddLogonFrame.
	/// </summary>
	public class addLogonFrame : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState {
        
        /// <summary>
        /// Host frame control; Page_Load reaches it through AdminFrame.GetFrame.
        /// </summary>
        protected global::Dorvinor.Provisioning.Migrated_AdminFrame AdminFrame1;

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

		/// <summary>
		/// Marks Users &gt; Add Logon as the selected navigation, then hosts addLogon.ascx in the
		/// frame's placeholder. Added during Load, the control catches up on its lifecycle and
		/// still handles its postback events.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e) {
			AdminFrame f = AdminFrame.GetFrame(this);
			f.SelectedTopNav = AdminFrame.TopNav.Users;
			f.SelectedSubNav = AdminFrame.SubNav.Users_AddLogon;

			System.Web.UI.Control ct = LoadControl("addLogon.ascx");

			f.PlaceHolder.Controls.Add(ct);
		}

		#region Web Form Designer generated code
		override protected void OnInit(System.EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
		}
		#endregion
	}
}
