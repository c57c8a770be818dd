/*
 * Hosts statusRequest.ascx inside the shared admin frame. Page_Load gets the frame for this page
 * and selects the Reports and Logs top tab with its event log sub tab. It then adds the loaded
 * control to the frame's placeholder. IRequiresSessionState gives the page read-write session
 * state.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Dorvinor.Provisioning {
	public class statusRequestFrame : System.Web.UI.Page, IRequiresSessionState {
		
		protected Migrated_AdminFrame AdminFrame1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			AdminFrame adminFrame = AdminFrame.GetFrame(this);
			adminFrame.SelectedTopNav = AdminFrame.TopNav.ReportsAndLogs;
			adminFrame.SelectedSubNav = AdminFrame.SubNav.ReportsAndLogs_EventLog;
			// The control is loaded on every request, including postbacks, so it takes part in
			// each page lifecycle.
			UserControl c = (UserControl) LoadControl("statusRequest.ascx");
			adminFrame.PlaceHolder.Controls.Add(c);
		}

		#region My code to overload properties that I will use in my code in the .aspx
		/// <summary>
		/// This hides the base Profile with a typed cast of Context.Profile, which throws on any
		/// other profile type.
		/// </summary>
		protected new System.Web.Profile.DefaultProfile Profile
		{
			get { return (System.Web.Profile.DefaultProfile) Context.Profile; }
		}

		protected new v_GO_PM_Console.Global ApplicationInstance
		{
			get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; }
		}
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{    

		}
		#endregion

	}
}
