using System;
using System.Web.SessionState;
using System.Web.UI;

namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Summary description for addNewUserFrame.
	/// </summary>
	public class addNewUserFrame : System.Web.UI.Page, IRequiresSessionState
	{
        protected Migrated_AdminFrame AdminFrame1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			AdminFrame adminFrame = AdminFrame.GetFrame(this);
			adminFrame.SelectedTopNav = AdminFrame.TopNav.Users;
			adminFrame.SelectedSubNav = AdminFrame.SubNav.Users_AddNewUser;
			// Hosts addNewUser.ascx inside the shared admin frame, under the Users tab and its Add
			// New User sub-tab, so navigation highlights the right entry.
			UserControl c = (UserControl) LoadControl("addNewUser.ascx");
			adminFrame.PlaceHolder.Controls.Add(c);
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Windows Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
	}

}
