using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Dorvinor.Provisioning
{
	/// <summary>
	///		Summary description for storageFrame.
	/// </summary>
	public class storageFrame : System.Web.UI.Page, IRequiresSessionState
	{
		protected System.Web.Profile.DefaultProfile Profile { get { return (System.Web.Profile.DefaultProfile)Context.Profile; } }
protected v_GO_PM_Console.Global ApplicationInstance { get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; } }
		protected Migrated_AdminFrame AdminFrame1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// The shared admin frame supplies navigation and a placeholder; this page marks
			// Settings and the storage item as selected.
			AdminFrame frame = AdminFrame.GetFrame( this );
			frame.SelectedTopNav = AdminFrame.TopNav.Settings;
			frame.SelectedSubNav = AdminFrame.SubNav.Settings_Storage;

			// storage.ascx is loaded on every request so its controls are rebuilt before post back
			// events run.
			UserControl uc = (UserControl) this.LoadControl( "storage.ascx" );
			frame.PlaceHolder.Controls.Add( uc );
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
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion
	}
}
