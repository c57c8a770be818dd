/*
 * Hosts users.ascx inside the shared admin frame. Page_Load gets the frame for this page, selects
 * the Users top tab with its Manage Users sub tab, and adds the loaded control to the frame's
 * placeholder. IRequiresSessionState gives the page read-write session state.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Dorvinor.Provisioning {
	public class usersFrame : System.Web.UI.Page, IRequiresSessionState {
				
		protected Migrated_AdminFrame AdminFrame1;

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
		#endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{
			AdminFrame adminFrame = AdminFrame.GetFrame(this);
			adminFrame.SelectedTopNav = AdminFrame.TopNav.Users;
			adminFrame.SelectedSubNav = AdminFrame.SubNav.Users_ManageUsers;
			// The control is loaded on every request, including postbacks, so it takes part in
			// each page lifecycle.
			UserControl c = (UserControl) LoadControl("users.ascx");
			adminFrame.PlaceHolder.Controls.Add(c);
		}

		#region Override OnInit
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
