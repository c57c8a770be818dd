using System;
using System.Web.SessionState;
using System.Web.UI;

namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Summary description for EventLog.
	/// </summary>
	public class eventLogFrame : System.Web.UI.Page, IRequiresSessionState
	{
	    protected Migrated_AdminFrame AdminFrame1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			AdminFrame adminFrame = AdminFrame.GetFrame(this);
			adminFrame.SelectedTopNav = AdminFrame.TopNav.ReportsAndLogs;
			adminFrame.SelectedSubNav = AdminFrame.SubNav.ReportsAndLogs_EventLog;
			// Hosts eventLog.ascx inside the shared admin frame, under Reports and Logs and its
			// Event Log sub-tab, so navigation highlights the right entry.
			UserControl c = (UserControl) LoadControl("eventLog.ascx");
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
