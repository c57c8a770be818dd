using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Summary description for addNewUser.
	/// </summary>
	public class addNewUser : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.TextBox txtUserName;
		protected System.Web.UI.WebControls.Button btSubmit;

		private void InitializePage()
		{
			btSubmit.Text				= LM.GetString("AddNewUser~Button.Next");
			string strReferer			= Request.QueryString["u"];
			if (strReferer != null)
			{
				txtUserName.Text		= strReferer;
			}
			// Registers the submit button as the event target so that pressing Enter in the name
			// box is handled as a click.
			Page.ClientScript.RegisterHiddenField("__EVENTTARGET", btSubmit.ID);
		}
		
		protected void Page_Load(object sender, System.EventArgs e)
		{
			InitializePage();
			// Posts back for the button are detected by hand and the raw form value is read, then
			// the click handler runs directly.
			if (Request.Form["__EVENTTARGET"] == btSubmit.ID)
			{
				txtUserName.Text	= AdminFrame.GetFormValue(txtUserName.ID, Request, IdSeparator);
				btSubmit_Click(null,null);
			}
		}

		void btSubmit_Click(object sender, EventArgs e)
		{
			// Names made only of whitespace are rejected.
			if (txtUserName.Text.Trim().Length == 0)
			{
				labelMessage.Text = LM.GetString("AddNewUser~Error.EnterName");
				return;
			}
			// The name is trimmed and URL-encoded before it goes into the query; "r=add" makes
			// Cancel on the next page return here.
			string strUrl = "addLogon.aspx?u=" + Server.UrlEncode(txtUserName.Text.Trim()) + "&r=add";
			Response.Redirect(strUrl, true);
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Windows Form Designer.
			//
			base.OnInit(e);
			InitializeComponent();
			btSubmit.Click += new EventHandler(btSubmit_Click);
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
