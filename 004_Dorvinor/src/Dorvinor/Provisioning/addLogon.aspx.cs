/*
 * Adds a credential for the user named in the "u" query value to one application chosen from a
 * drop-down list. Page_Load stores that user HTML-encoded in labelSSOUser, and GetSSOUser decodes
 * it for every service call. Page_Load also fills the list once. Each selection relabels the input
 * rows and shows only the fields that application has. Submit checks the visible fields and sends
 * them with a UTC timestamp to AddCredential. Failed service calls replace the whole form with the
 * error panel.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Drawing;

namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Summary description for AddLogon.
	/// </summary>
	public class AddLogon : System.Web.UI.UserControl
	{
		/// <summary>
		/// Used both as the "r" query value that sends Cancel back to addNewUser.aspx and as the
		/// lower-case type of pending add instructions.
		/// </summary>
		private const string INSTRUCTION_TYPE_ADD = "add";
		protected System.Web.UI.WebControls.Label labelError;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireUserId;
		protected System.Web.UI.WebControls.RequiredFieldValidator requirePassword;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireConfirm;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireThirdField;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireFourthField;
		protected System.Web.UI.WebControls.CompareValidator comparePasswords;
		protected System.Web.UI.WebControls.Label labelSSOUser;
		protected System.Web.UI.WebControls.DropDownList cbApps;
		protected System.Web.UI.WebControls.CheckBox ckFilterApps;
		protected System.Web.UI.WebControls.TextBox txtDesc;
		protected System.Web.UI.WebControls.Label lblUserId;
		protected System.Web.UI.WebControls.TextBox txtUserId;
		protected System.Web.UI.HtmlControls.HtmlTableRow rowUserId;
		protected System.Web.UI.WebControls.Label lblPassword;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		protected System.Web.UI.HtmlControls.HtmlTableRow rowPassword;
		protected System.Web.UI.WebControls.Label lblConfirm;
		protected System.Web.UI.WebControls.TextBox txtConfirm;
		protected System.Web.UI.HtmlControls.HtmlTableRow rowConfirm;
		protected System.Web.UI.WebControls.Label lblThirdField;
		protected System.Web.UI.WebControls.TextBox txtThirdField;
		protected System.Web.UI.HtmlControls.HtmlTableRow rowThirdField;
		protected System.Web.UI.WebControls.Label lblFourthField;
		protected System.Web.UI.WebControls.TextBox txtFourthField;
		protected System.Web.UI.HtmlControls.HtmlTableRow rowFourthField;
		protected System.Web.UI.WebControls.Button btSubmit;
		protected System.Web.UI.WebControls.Button btCancel;
		protected System.Web.UI.WebControls.Panel panelMain;
		protected System.Web.UI.WebControls.Label labelErrorFullPage;
		protected System.Web.UI.WebControls.Panel panelError;
	
		private void InitializePage()
		{
			ckFilterApps.Text = LM.GetString("AddLogon~Text.ckFilterApps");
			btSubmit.Text = LM.GetString("AddLogon~Text.btSubmit");
			btCancel.Text = LM.GetString("AdminFrame~Button.Cancel");
			comparePasswords.ErrorMessage = LM.GetString("AddLogon~Error.PasswordsNotMatch");
		}
		
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Captions are set on every request, postbacks included, before anything else runs.
			InitializePage();
			if (!IsPostBack)
			{
				//Do SSO User Name Initialization
				string strReferer = Request.QueryString["u"];
				if ((strReferer == null) || (strReferer == ""))
				{
					// With endResponse true, the redirect stops the request, so an empty user
					// never reaches the list loading below.
					Response.Redirect("users.aspx", true);
				}
				// Encoded for display; GetSSOUser reverses this. For example, "a&b" is stored as
				// "a&amp;b" and read back as "a&b".
				labelSSOUser.Text = HttpUtility.HtmlEncode(strReferer);
				if (cbApps.Items.Count == 0)
				{
					PopulateApplicationList(GetSSOUser());
				}
			}		
		}

		void btSubmit_Click(object o, EventArgs e)
		{
			if (!ValidateForm())
			{
				return;
			}
			// The list items are built from application names alone, so the selected item's text
			// is the application name.
			WebResult webRes = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).AddCredential(
				GetSSOUser(), cbApps.SelectedItem.Text, txtDesc.Text, txtUserId.Text, txtPassword.Text, 
				txtThirdField.Text, txtFourthField.Text, DateTime.UtcNow);
			
			if (webRes.Success)
			{
				labelError.ForeColor = Color.Maroon;
				labelError.Text = LM.GetString("AddLogon~SuccessfulAdd").Replace("$NAME", cbApps.SelectedItem.Text);
                // When the filter is on, reloading drops the application just added, since it now
                // has a pending add or a logon.
                if (ckFilterApps.Checked)
                {
                    PopulateApplicationList(GetSSOUser());
                }
				ClearAllFields();
			}
			else
			{
				// Only the first line of the service error is shown, in the inline label, and the
				// form stays visible.
				labelError.Text = Utils.GetFirstLine(webRes.ErrorMessage);
			}
		}

		void btCancel_Click(object o, EventArgs e)
		{
			string strRedir = Request.QueryString["r"];
			// "edit" returns to the user's profile and "add" returns to the new-user page. Any
			// other value, or none, goes to the user list. Each redirect ends the request, so only
			// one is applied.
			if (strRedir == "edit")
			{
				Response.Redirect("userProfile.aspx?u=" + Server.UrlEncode(Request.QueryString["u"]), true);
			}
			if (strRedir == INSTRUCTION_TYPE_ADD)
			{
				Response.Redirect("addNewUser.aspx?u=" + Server.UrlEncode(Request.QueryString["u"]), true);
			}
		    Response.Redirect("users.aspx", true);
			
		}

		/// <summary>
		/// Also called directly, with null arguments, by PopulateApplicationList to refresh the
		/// fields after the list is rebuilt.
		/// </summary>
		void cbApps_SelectedIndexChanged(object o, EventArgs e)
		{
			if (cbApps.SelectedIndex < 0)
			{
				HideAllFields();
				return;
			}
			WebResult webRes;
			// Without a user name, the unfiltered application list is fetched instead.
			if ((labelSSOUser.Text == null) || (labelSSOUser.Text == ""))
			{
				webRes = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList();
			}
			else
			{
				webRes = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList(GetSSOUser());
			}
			if (!webRes.Success)
			{
				ShowError(Utils.GetFirstLine(webRes.ErrorMessage));
				return;
			}
			ApplicationCollection appCol = (ApplicationCollection) webRes.Object;
			// Looks the application up by the selected value, which equals its name. A missing
			// name hides every field.
			Application app = appCol[cbApps.SelectedValue];
			if (app != null)
			{
				// SecurID applications get passcode labels instead of the password labels, and
				// their third field has an empty label.
				if (!app.IsSecurID)
				{
					lblUserId.Text		= LM.GetString("AddLogon~UserId");
					lblPassword.Text	= LM.GetString("AddLogon~Password");
					lblConfirm.Text		= LM.GetString("AddLogon~ConfirmPassword");
					lblThirdField.Text	= LM.GetString("AddLogon~ThirdField");
					lblFourthField.Text	= LM.GetString("AddLogon~FourthField");
				}
				else
				{
					lblUserId.Text		= LM.GetString("AddLogon~SA_UserId");
					lblPassword.Text	= Utils.GetPasscodeText(app.PassKeyType);
					lblConfirm.Text		= String.Format(LM.GetString("AddLogon~SA_ConfirmPasscode"), lblPassword.Text);
					lblThirdField.Text	= String.Empty;
					lblFourthField.Text	= LM.GetString("AddLogon~SA_OtherField");
				}

				// Validator messages are built from the label texts just set, so these lines must
				// stay after the label assignments.
				requireUserId.ErrorMessage		= String.Format(LM.GetString("AddLogon~Error.SA_EnterField"), lblUserId.Text);
				requirePassword.ErrorMessage	= String.Format(LM.GetString("AddLogon~Error.SA_EnterField"), lblPassword.Text);
				requireConfirm.ErrorMessage		= String.Format(LM.GetString("AddLogon~Error.SA_EnterConfirm"), lblPassword.Text);
				requireThirdField.ErrorMessage	= String.Format(LM.GetString("AddLogon~Error.SA_EnterField"), lblThirdField.Text);
				requireFourthField.ErrorMessage	= String.Format(LM.GetString("AddLogon~Error.SA_EnterField"), lblFourthField.Text);

				rowUserId.Visible		= app.HasUserId;
				rowPassword.Visible		= app.HasPassword;
				rowConfirm.Visible		= app.HasPassword;
				rowThirdField.Visible	= app.HasThirdField;
				rowFourthField.Visible	= app.HasFourthField;
				// Clearing the fields here stops values typed for the previous application from
				// being sent for the new one.
				ClearAllFields();
			}
			else
			{
				HideAllFields();
			}
		}

		void ckFilterApps_CheckedChanged(object sender, System.EventArgs e)
		{
			PopulateApplicationList(GetSSOUser());
		}

		private string GetSSOUser()
		{
			return HttpUtility.HtmlDecode(labelSSOUser.Text);
		}

		private void ClearAllFields()
		{
			txtUserId.Text		= "";
			txtPassword.Text	= "";
			txtConfirm.Text		= "";
			txtThirdField.Text	= "";
			txtFourthField.Text	= "";
			txtDesc.Text		= "";
		}

		private void HideAllFields()
		{
			rowUserId.Visible		= false;
			rowPassword.Visible		= false;
			rowConfirm.Visible		= false;
			rowThirdField.Visible	= false;
			rowFourthField.Visible	= false;
		}

		/// <summary>
		/// Rebuilds the list from the service, sorted. When the filter is on, it then removes
		/// applications the user already has or has pending. It refreshes the fields and enables
		/// Submit only when at least one real application remains.
		/// </summary>
		private void PopulateApplicationList(string strUserId)
		{
			WebResult webRes = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList(strUserId);
			if (!webRes.Success)
			{
			    ShowError(Utils.GetFirstLine(webRes.ErrorMessage));
			    return;
			}
			
			ApplicationCollection appCol = (ApplicationCollection) webRes.Object;
			appCol.Sort();
			cbApps.Items.Clear();
			foreach (Application app in appCol)
			{
                cbApps.Items.Add(new ListItem(app.Name));
			}

			if (ckFilterApps.Checked)
			{
				RemoveUserApps();
			}

			// With items present, a DropDownList reports index 0, so the fields follow the first
			// application. With no items the index is -1 and all fields are hidden.
			cbApps_SelectedIndexChanged(null, null);
			btSubmit.Enabled = (cbApps.Items.Count > 0);
			// The placeholder is added after Submit is disabled, so the placeholder alone never
			// enables Submit.
			if (cbApps.Items.Count == 0)
			{
				cbApps.Items.Add(LM.GetString("AddLogon~NoAvailableApps"));
			}
		}

		/// <summary>
		/// Removes only the first item whose text matches exactly; a name not in the list leaves it
		/// unchanged.
		/// </summary>
		private void RemoveApplicationFromList(string app)
		{
			ListItem itemToRemove = null;
			foreach (ListItem item in cbApps.Items)
			{
				if (item.Text == app)
				{
					itemToRemove = item;
					break;
				}
			}
			if (itemToRemove != null)
			{
				cbApps.Items.Remove(itemToRemove);
			}
		}

		private void RemoveUserApps()
		{
			WebServiceProxy wsProxy = new WebServiceProxy(ConsoleLogon.GetLogon(Session));
			// Only the first user returned is used. An empty result leaves the list unfiltered.
			WebResult webRes = wsProxy.GetUsers(GetSSOUser(), false, null, true, true);
			if (!webRes.Success)
			{
				ShowError(Utils.GetFirstLine(webRes.ErrorMessage));
				return;
			}
			
			UserCollection userCol = (UserCollection) webRes.Object;
			if (userCol.Count == 0)
			{
				return;
			}

			User user = userCol[0];
			
			foreach (Logon logon in user.Logons)
			{
				RemoveApplicationFromList(logon.AppName);
			}
			foreach (Instruction inst in user.Instructions)
			{
				// Only pending instructions of type "add" block an application; the type is
				// compared case-insensitively through ToLower.
				if ((inst.Status == Resources.VALUE.STATUS_PENDING) && (inst.InstructionType.ToLower() == INSTRUCTION_TYPE_ADD))
				{
					RemoveApplicationFromList(inst.AppName);
				}
			}
		}

		private void ShowError(string strError)
		{
			// Hides the whole form rather than showing an inline message, so the page stays on the
			// error until the user reloads it.
			panelMain.Visible		= false;
			panelError.Visible		= true;
			labelErrorFullPage.Text	= strError;
		}

		private bool ValidateForm()
		{
			// A control inside a hidden table row reports Visible as false. This means only the
			// fields of the selected application are required.
			requireUserId.Enabled		= txtUserId.Visible;
			requirePassword.Enabled		= txtPassword.Visible;
			requireConfirm.Enabled		= txtPassword.Visible;
			requireThirdField.Enabled	= txtThirdField.Visible;
			requireFourthField.Enabled	= txtFourthField.Visible;
			// The password comparison runs only when the password field is required.
			comparePasswords.Enabled	= requirePassword.Enabled;
			return AdminFrame.ValidatePage(Page, labelError);
		}
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Windows Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
			// Handlers are attached after base.OnInit, so postback events reach these methods;
			// Page_Load runs before any of them.
			cbApps.SelectedIndexChanged += new System.EventHandler(cbApps_SelectedIndexChanged);
			btSubmit.Click += new EventHandler(btSubmit_Click);
			btCancel.Click += new EventHandler(btCancel_Click);
			ckFilterApps.CheckedChanged += new System.EventHandler(ckFilterApps_CheckedChanged);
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
