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
	/// Summary description for logout.
	/// </summary>
	public class logout : System.Web.UI.Page
	{
		protected System.Web.Profile.DefaultProfile Profile
		{
			get
			{
				return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
			}
		}

		protected v_GO_PM_Console.Global ApplicationInstance
		{
			get
			{
				return ((v_GO_PM_Console.Global)(this.Context.ApplicationInstance));
			}
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Loading this page is enough to end the console session; there is no confirmation
			// step.
			ConsoleLogon.Logoff(Session);
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// Designer wiring runs before the base page initialises its controls.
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
