using System;
using System.Drawing;
using System.Web;
using System.Web.UI.WebControls;

namespace Dorvinor.Provisioning {
	/// <summary>
	/// Shows and sets the account the backing web service runs under, using IIS server variables to
	/// locate the site and the application.
	/// </summary>
	public class webService : System.Web.UI.UserControl {
		private const string INSTANCE_META_PATH = "INSTANCE_META_PATH";
		private const string APPL_MD_PATH = "APPL_MD_PATH";

		protected global::System.Web.UI.WebControls.Label labelError;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator requireUserName;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator requirePassword;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator requireConfirm;
		protected global::System.Web.UI.WebControls.CompareValidator comparePasswords;
		protected global::System.Web.UI.WebControls.TextBox txtUserName;
		protected global::System.Web.UI.WebControls.TextBox txtPassword;
		protected global::System.Web.UI.WebControls.TextBox txtConfirm;
		protected global::System.Web.UI.WebControls.Button btSave;

		private void InitializePage() {
			requireConfirm.ErrorMessage = LM.GetString("WebServiceAccount~EnterConfirm");
			requirePassword.ErrorMessage = LM.GetString("WebServiceAccount~EnterPassword");
			requireUserName.ErrorMessage = LM.GetString("WebServiceAccount~EnterUserName");
			comparePasswords.ErrorMessage = LM.GetString("WebServiceAccount~IncorrectConfirmPassword");
			btSave.Text = LM.GetString("WebServiceAccount~FieldSave");
			// Wired on every load, including postbacks. Click is raised after Load, so the handler
			// is in place in time.
			btSave.Click += new System.EventHandler(this.btSave_Click);
		}
		protected void Page_Load(object sender, System.EventArgs e) {
			InitializePage();
			// A success message of an earlier save left the label blue in view state.
			labelError.ForeColor = Color.Red;
			// Access is checked on the site instance path, but the account is read from the
			// application path, on the first load only so a name typed before Save is kept.
			// Without access, the name box is cleared and an error is shown.
			if (WebServiceAccountHelper.HasAccess(Request.ServerVariables[INSTANCE_META_PATH])) {
				try {
					if (!IsPostBack) txtUserName.Text = WebServiceAccountHelper.GetAccountName(Request.ServerVariables[APPL_MD_PATH]);
				} catch (WebServiceNotFoundException) {
					labelError.Text = LM.GetString("WebServiceAccount~NotInstalled");
				}
			} else {
				txtUserName.Text = string.Empty;
				labelError.Text = LM.GetString("WebServiceAccount~CannotRetrieveAccount");
			}
		}
		private void btSave_Click(object sender, System.EventArgs e) {
			// Stops when the validators fail: required fields, or a password confirmation that
			// does not match.
			if (!AdminFrame.ValidatePage(Page, labelError)) return;

			try {
				WebServiceAccountHelper.SetAccount(txtUserName.Text, txtPassword.Text, Request.ServerVariables[APPL_MD_PATH]);
			} catch (WebServiceNotFoundException) {
				labelError.Text = LM.GetString("WebServiceAccount~NotInstalled");
				return;
			} catch (InvalidCredentialsException) {
				labelError.Text = LM.GetString("WebServiceAccount~InvalidCredentials");
				return;
			} catch (ArgumentException) {
				labelError.Text = LM.GetString("WebServiceAccount~IncorrectUserNameFormat");
				return;
			}

			labelError.Text = LM.GetString("WebServiceAccount~Success");
			// The success message reuses the error label, so its colour changes to blue.
			labelError.ForeColor = Color.Blue;
		}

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

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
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
