/*
 * Edits one stored logon for one SSO user and one application. Page_Load reads the user from the u
 * query parameter and the application from the a parameter, and sends the page to users.aspx when
 * either is missing or empty. It then loads that user's application list from the web service, and
 * the matching application decides which input rows appear and how they are labelled. On submit,
 * ValidateForm must pass before ModifyCredential sends every text box value with the current UTC
 * time. Cancel goes back to the page named by the r parameter.
 */
using System;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Dorvinor.Provisioning {
	public class ModifyLogon : System.Web.UI.UserControl {

		// Initialize the labels with the proper localization
		private void InitializePage() {
			// These texts are set on every request, postbacks included, because Page_Load calls
			// this method first.
			btSubmit.Text = LM.GetString("ModifyLogon~Text.btSubmit");
			btCancel.Text = LM.GetString("AdminFrame~Button.Cancel");
			
			// set error message
			comparePasswords.ErrorMessage = LM.GetString("AddLogon~Error.PasswordsNotMatch");

			// Every optional row starts hidden and only InitFieldVisibility shows rows again. If
			// the service call fails or the application is not found, no input rows appear.
			rowUserId.Visible = false;
			rowPassword.Visible = false;
			rowConfirm.Visible = false;
			rowThirdField.Visible = false;
			rowFourthField.Visible = false;
		}

		/// <summary>
		/// The inline message label is shared by validation errors, service errors and the maroon
		/// success text.
		/// </summary>
		protected System.Web.UI.WebControls.Label labelError;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireUserId;
		protected System.Web.UI.WebControls.CompareValidator comparePasswords;
		protected System.Web.UI.WebControls.Label labelSSOUser;
		protected System.Web.UI.WebControls.Label labelApplication;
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
		protected System.Web.UI.WebControls.TextBox txtDesc;
		protected System.Web.UI.WebControls.Button btSubmit;
		protected System.Web.UI.WebControls.Button btCancel;

		// The message switching panel
		protected System.Web.UI.WebControls.Panel panelMain;
		/// <summary>
		/// ShowError fills this label after it swaps panelMain for panelError.
		/// </summary>
		protected System.Web.UI.WebControls.Label labelErrorFullPage;
		protected System.Web.UI.WebControls.Panel panelError;

		#region My code to overload properties that I will use in my code in the .aspx
		/// <summary>
		/// This hides the base Profile with a typed cast of Context.Profile, so it throws if the
		/// profile is another type.
		/// </summary>
		protected new System.Web.Profile.DefaultProfile Profile
		{
			get { return (System.Web.Profile.DefaultProfile) Context.Profile; }
		}

		/// <summary>
		/// This typed view of the application instance uses the same cast pattern as Profile.
		/// </summary>
		protected new v_GO_PM_Console.Global ApplicationInstance
		{
			get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; }
		}
		#endregion
			
		/// <summary>
		/// This runs before the button click handlers on a postback, so field visibility is rebuilt
		/// before ValidateForm reads txtPassword.Visible.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e) {
			// initialize page's labels
			InitializePage();

			// get the sso user from the url
			string strSSOUser = Request.QueryString["u"];

			// application id should always be in the url
			string strApp = Request.QueryString["a"];

			// if a user or app does not exist, redirect to User's page
			if ((strSSOUser == null) || (strSSOUser == "") || (strApp == null) || (strApp == "")) {
				// Redirect with true ends the request here.
				Response.Redirect("users.aspx", true);
				return;
			}

			//Set the SSOUser and Application labels
			labelSSOUser.Text = Server.HtmlEncode(strSSOUser);
			// Both labels hold HTML-encoded text, and the success message reuses
			// labelApplication.Text.
			labelApplication.Text = Server.HtmlEncode(strApp);

			// The lookup repeats on every postback, so the form always reflects the service's
			// current application data.
			WebResult res = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList(strSSOUser);
			if (!res.Success)
			{
				// A service failure replaces the whole form with the full-page error panel and
				// shows only the first line of the error.
				ShowError(Utils.GetFirstLine(res.ErrorMessage));
				return;
			}
			ApplicationCollection apps = (ApplicationCollection) res.Object;
			// The a value is read from the query string again. An unknown name returns null, which
			// leaves all optional rows hidden and submit disabled.
			Application app = apps[Request.QueryString["a"]];
			if (app == null)
			{
				btSubmit.Enabled = false;
				return;
			}			
			InitFieldVisibility(app);
		}

		/// <summary>
		/// The user and application are taken from the URL, not from posted fields, so the logon
		/// changed is always the one named in the query string.
		/// </summary>
		private void btSubmit_Click(object o, EventArgs e)
		{
			if (!ValidateForm())
				return;
			
			// Text from hidden boxes is sent as well, typically empty, because Visible does not
			// stop the Text property being read.
			WebResult res = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).ModifyCredential(Request.QueryString["u"], 
				Request.QueryString["a"], txtDesc.Text, txtUserId.Text, txtPassword.Text, 
				txtThirdField.Text, txtFourthField.Text, DateTime.UtcNow);

			if (res.Success)
			{
				// The inputs are cleared only after a successful change.
				ClearAllFields();
				labelError.ForeColor = System.Drawing.Color.Maroon;
				// $NAME becomes the encoded application label, so a=Mail yields the success text
				// with Mail in it.
				labelError.Text = LM.GetString("ModifyLogon~Success").Replace("$NAME", labelApplication.Text);
			}
			else
			{
				// On failure the fields keep what was typed, and only the first line of the
				// service error is shown.
				labelError.Text = Utils.GetFirstLine(res.ErrorMessage);
			}
		}

		/// <summary>
		/// r=edit returns to userProfile.aspx, r=add returns to addNewUser.aspx, and any other or
		/// missing value goes to users.aspx. Each Redirect with true ends the request, so a later
		/// redirect runs only when the earlier test fails.
		/// </summary>
		private void btCancel_Click(object o, EventArgs e)
		{
			string redirect = Request.QueryString["r"];
			if (redirect == "edit")
				Response.Redirect("userProfile.aspx?u=" + Server.UrlEncode(Request.QueryString["u"]), true);
			if (redirect == "add")
				Response.Redirect("addNewUser.aspx?u=" + Server.UrlEncode(Request.QueryString["u"]), true);
			Response.Redirect("users.aspx", true);
		}

		/// <summary>
		/// Returns true when the user id is the application's only field.
		/// </summary>
		private bool AppOnlyHasUserId(Application oApp)
		{
			return (oApp.HasUserId && !oApp.HasPassword && !oApp.HasThirdField && !oApp.HasFourthField);
		}

		/// <summary>
		/// Only boxes that are visible are counted, and their whitespace is trimmed. A password of
		/// three spaces counts as empty, and the user id box is never counted.
		/// </summary>
		private bool IsAtLeastOneFieldIsFilled()
		{
			bool bAtLeastOneFieldFilled = false;
			if (txtPassword.Visible)		if (txtPassword.Text.Trim().Length > 0) bAtLeastOneFieldFilled = true;
			if (txtThirdField.Visible)		if (txtThirdField.Text.Trim().Length > 0) bAtLeastOneFieldFilled = true;
			if (txtFourthField.Visible)		if (txtFourthField.Text.Trim().Length > 0) bAtLeastOneFieldFilled = true;
			if (txtDesc.Visible)			if (txtDesc.Text.Trim().Length > 0) bAtLeastOneFieldFilled = true;
			return bAtLeastOneFieldFilled;
		}

		/// <summary>
		/// This empties every box, including the confirmation and user id boxes.
		/// </summary>
		private void ClearAllFields()
		{
			txtDesc.Text	= "";
			txtUserId.Text	= "";
			txtPassword.Text= "";
			txtConfirm.Text = "";
			txtThirdField.Text = "";
			txtFourthField.Text = "";
		}

		// Show/Hide field as necessary
		private void InitFieldVisibility(Application oApp)
		{
			// Non-SecurID applications get the generic labels. SecurID applications get passcode
			// wording built from PassKeyType, and the third field's label is blank.
			if (!oApp.IsSecurID) {
				lblUserId.Text		= LM.GetString("AddLogon~UserId");
				lblPassword.Text	= LM.GetString("AddLogon~Password");
				lblConfirm.Text		= LM.GetString("AddLogon~ConfirmPassword");
				lblThirdField.Text	= LM.GetString("AddLogon~ThirdField");
				lblFourthField.Text	= LM.GetString("AddLogon~FourthField");
			} else {
				lblUserId.Text		= LM.GetString("AddLogon~SA_UserId");
				lblPassword.Text	= Utils.GetPasscodeText(oApp.PassKeyType);
				// The confirmation label puts the passcode label into a format placeholder, so
				// both labels name the same thing.
				lblConfirm.Text		= string.Format(LM.GetString("AddLogon~SA_ConfirmPasscode"), lblPassword.Text);
				lblThirdField.Text	= string.Empty;
				lblFourthField.Text	= LM.GetString("AddLogon~SA_OtherField");
			}

			// Set error message
			requireUserId.ErrorMessage	= string.Format(LM.GetString("AddLogon~Error.SA_EnterField"), lblUserId.Text);
			
			// The confirmation row follows HasPassword, because it pairs with the password row.
			rowUserId.Visible = oApp.HasUserId;
			rowPassword.Visible = oApp.HasPassword;
			rowConfirm.Visible = oApp.HasPassword;
			rowThirdField.Visible = oApp.HasThirdField;
			rowFourthField.Visible = oApp.HasFourthField;

			// Disable the rows if this attribute doesn't exist in this application
			if (!oApp.HasUserId)
			{
				// Without a user id field, the message is shown and the password, confirmation,
				// description and submit controls are disabled.
				AdminFrame.ShowError(LM.GetString("ModifyLogon~Error.LogonHasNoUserId"), labelError);
				txtPassword.Enabled = false;
				txtConfirm.Enabled = false;
				txtDesc.Enabled = false;
				btSubmit.Enabled = false;
			}
		}

		/// <summary>
		/// The form panel and the error panel are switched as a pair, so only one of them renders.
		/// </summary>
		private void ShowError(string strError)
		{
			panelMain.Visible = false;
			panelError.Visible = true;
			labelErrorFullPage.Text = strError;
		}

		/// <summary>
		/// The custom "at least one field" check runs before the page validators, so an empty form
		/// reports that message rather than a validator message.
		/// </summary>
		private bool ValidateForm()
		{
			if (!IsAtLeastOneFieldIsFilled())
			{
				// The message wording depends on whether the user id box is shown.
				if (txtUserId.Visible)		AdminFrame.ShowError(LM.GetString("ModifyLogon~Error.AtLeastOneField"), labelError);
				else						AdminFrame.ShowError(LM.GetString("ModifyLogon~Error.AtLeastOneField2"), labelError);
				return false;
			}
			// The password comparison is enabled only while the password row is visible, so
			// applications without a password never fail on it.
			comparePasswords.Enabled = txtPassword.Visible;
			// The overall result comes from AdminFrame.ValidatePage, which reports into
			// labelError.
			return AdminFrame.ValidatePage(Page, labelError);
		}

		#region Override OnInit
		/// <summary>
		/// Click handlers are attached after base.OnInit, when the declared buttons exist.
		/// </summary>
		protected override void OnInit(EventArgs e) {
			InitializeComponent();
			base.OnInit(e);
			btSubmit.Click += new System.EventHandler(this.btSubmit_Click);
			btCancel.Click += new System.EventHandler(this.btCancel_Click);

		}
		
		private void InitializeComponent() {
		}
		#endregion		

	}
}
