/*
 * Deletes stored logons for the user named in the "u" query value, either for one chosen
 * application or for any application. On the first load it redirects to users.aspx when "u" is
 * missing, fetches that user's logons through the web service and fills the application list.
 * Choosing an application fetches the application list again, relabels the credential rows and
 * shows only those that application uses. Submitting checks that the password and confirmation
 * match, runs the page validators, calls DeleteLogon and reports the result in labelMessage.
 * Service failures while loading replace the whole form with a full-page error panel.
 */
using System;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Dorvinor.Provisioning
{
	/// <summary>
	///		Summary description for advancedDelete.
	/// </summary>
	public partial class advancedDelete : System.Web.UI.UserControl
	{
		/// <summary>
		/// Logon application names that begin with this prefix are left out of the application
		/// list.
		/// </summary>
		protected const string STR_LOCAL_APPS = "-local-";

		/// <summary>
		/// Inline status line: it is red for errors and maroon for success, and it is cleared at
		/// the start of each submit and each selection change.
		/// </summary>
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.RequiredFieldValidator requireUserId;
		
		protected System.Web.UI.WebControls.Label labelSSOUser;
		/// <summary>
		/// Once populated, index 0 holds the localized "any application" entry, or the single "no
		/// available apps" text when no names qualified.
		/// </summary>
		protected System.Web.UI.WebControls.ListBox cbApps;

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


		/// <summary>
		/// Runs on every load, postbacks included, so the button captions are always localized
		/// before rendering.
		/// </summary>
		private void InitializePage()
		{
			btSubmit.Text = LM.GetString("AdminFrame~Button.Submit");
			btCancel.Text = LM.GetString("AdminFrame~Button.Cancel");
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			InitializePage();

			if(!IsPostBack)
			{				
				// The rows stay hidden until an application selection reveals the ones it uses.
				HideAllFields();
				
				string strUserId = Request.QueryString["u"];
				if(strUserId==null || strUserId == "")
				{
					// With endResponse set to true the request ends here, so no control is filled
					// for a missing user id.
					Response.Redirect("users.aspx",true);
					return;
				}
				// Stored HTML-encoded for display; the selection handler decodes it back to the
				// raw id.
				labelSSOUser.Text = Server.HtmlEncode(strUserId);

				if (this.cbApps.Items.Count == 0)
				{		//make sure it doesn't already have items loaded (first load)
					PopulateApplicationList(strUserId);
				}
			}
		}

		private void PopulateApplicationList(string strUserId)
		{
			//validated in caller

			WebResult result = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetUsers(strUserId, false, null, true, false);
			// On a failed lookup the form is replaced by the error panel and the list stays as it
			// was.
			if(!result.Success)
			{
				ShowError( Utils.GetFirstLine(result.ErrorMessage) );
				return;	
			}

			this.cbApps.Items.Clear();
			UserCollection users = (UserCollection)result.Object;
			if (users.Count > 0)
			{
				// Only the first user returned is used.
				User u = users[0];
				for(int i = 0; i < u.Logons.Count; i++)
				{
						Logon l = u.Logons[i];
						if(l.AppName.StartsWith(STR_LOCAL_APPS))
						{
							continue;
						}
						// FindByText removes duplicates, so logons A, A, B and -local-X give the
						// items [any, A, B].
						if(this.cbApps.Items.FindByText(l.AppName) == null)
						{
							this.cbApps.Items.Add(l.AppName);
						}
				}

				if (this.cbApps.Items.Count > 0)
				{
					this.cbApps.Items.Insert(0,LM.GetString("AdvancedDelete~Text.AnyApp"));
				}
			}

			// The count is taken before the placeholder is added, so a list holding only the
			// placeholder leaves submit disabled.
			btSubmit.Enabled = (this.cbApps.Items.Count > 0);
			if (this.cbApps.Items.Count == 0)
			{
				this.cbApps.Items.Add(LM.GetString("AdvancedDelete~NoAvailableApps"));
			}
		}

		private void cbApps_SelectedIndexChanged(object o, System.EventArgs e)
		{
			labelMessage.Text = string.Empty;
			if (cbApps.SelectedIndex < 0)
			{
				HideAllFields();
				return;
			}
			WebResult wr;
			// With no user label the unfiltered application list is requested; otherwise the list
			// is requested for the decoded user id.
			if(labelSSOUser.Text == null || labelSSOUser.Text == "")
			{
				wr = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList();
			}
			else
			{
				wr = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList(Server.HtmlDecode(labelSSOUser.Text));
			}
			if(!wr.Success)
			{
				ShowError( Utils.GetFirstLine(wr.ErrorMessage) );
				return;
			}
			ApplicationCollection apps = (ApplicationCollection)wr.Object;
			Application app = apps[cbApps.SelectedValue];
			// A selection with no matching application, such as the any-application entry, hides
			// every row.
			if(app != null)
			{
				// SecurID applications use passcode wording, and their third-field label is left
				// blank.
				if(!app.IsSecurID)
				{
					lblUserId.Text = LM.GetString("AddLogon~UserId");
					lblPassword.Text = LM.GetString("AddLogon~Password");
					lblConfirm.Text = LM.GetString("AddLogon~ConfirmPassword");
					lblThirdField.Text = LM.GetString("AddLogon~ThirdField");
					lblFourthField.Text = LM.GetString("AddLogon~FourthField");
				}
				else
				{
					lblUserId.Text = LM.GetString("AddLogon~SA_UserId");
					lblPassword.Text = Utils.GetPasscodeText(app.PassKeyType);
					lblConfirm.Text = string.Format(LM.GetString("AddLogon~SA_ConfirmPasscode"),lblPassword.Text);
					lblThirdField.Text = string.Empty;
					lblFourthField.Text = LM.GetString("AddLogon~SA_OtherField");
				}

				// The validator message names whichever user-id label was just chosen.
				requireUserId.ErrorMessage = string.Format(LM.GetString("AddLogon~Error.SA_EnterField"),lblUserId.Text);

				rowUserId.Visible = app.HasUserId;
				if(!app.HasUserId)
				{
					rowPassword.Visible = app.HasPassword;
					rowConfirm.Visible = app.HasPassword;
				}
				else
				{
					rowPassword.Visible = false;
					rowConfirm.Visible = false;
				}
				rowThirdField.Visible = app.HasThirdField;
				rowFourthField.Visible = app.HasFourthField;
				// Clearing stops values typed for the previous application from being sent with
				// the new one.
				ClearAllFields();
			}
			else
			{
				HideAllFields();
			}
		}

		private void ClearAllFields()
		{
			txtUserId.Text = String.Empty;
			txtPassword.Text = String.Empty;
			txtConfirm.Text = String.Empty;
			txtThirdField.Text = String.Empty;
			txtFourthField.Text = String.Empty;
		}
		private void HideAllFields()
		{
			rowUserId.Visible = false;
			rowPassword.Visible = false;
			rowConfirm.Visible = false;
			rowThirdField.Visible = false;
			rowFourthField.Visible = false;
		}


		/// <summary>
		/// Returns to the profile page of the same user, with the id URL-encoded for the query
		/// string.
		/// </summary>
		private void btCancel_Click(object sender, System.EventArgs e)
		{
			string strUrl = "userProfile.aspx?u="+Server.UrlEncode(Request.QueryString["u"]);
			Response.Redirect(strUrl,true);
		}


		private void btSubmit_Click(object sender, System.EventArgs e)
		{
			this.labelErrorFullPage.Text = string.Empty;
			this.labelMessage.Text = string.Empty;

			// The match check runs only when either box has text; when both are empty it is
			// skipped.
			if(this.txtPassword.Text != string.Empty || this.txtConfirm.Text != string.Empty)
			{
				if(this.txtPassword.Text != this.txtConfirm.Text)
				{
					labelMessage.Text = LM.GetString("AdvancedDelete~Error.PasswordsNotMatch");
					labelMessage.ForeColor = Color.Red;
					return;
				}
			}

			if (!ValidateForm())
			{
				return;
			}

			string strSelectedApp;
			// Index 0 is the any-application entry, which is sent to the service as an empty
			// application name.
			if(cbApps.SelectedIndex == 0)
			{		//Any Application
				strSelectedApp = "";
			}
			else
			{
				strSelectedApp = cbApps.SelectedValue;
			}

			// Sends the raw query user id, the application, the credential values and the current
			// UTC time.
			WebResult result = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).DeleteLogon(
				Request.QueryString["u"],
				strSelectedApp,
				txtUserId.Text,
				txtPassword.Text,
				txtThirdField.Text,
				txtFourthField.Text,
				System.DateTime.UtcNow);

			if(!result.Success)
			{
				// Only the first line of the service error is shown.
				this.labelMessage.Text = Utils.GetFirstLine(result.ErrorMessage);
				labelMessage.ForeColor = Color.Red;
			}
			else
			{

				this.labelMessage.Text = LM.GetString("AdvancedDelete~Msg.Success");
				labelMessage.ForeColor = Color.Maroon;
			}
		}

		/// <summary>
		/// Hides the entire form, so the user sees only the error text.
		/// </summary>
		private void ShowError(string strError)
		{
			panelMain.Visible = false;
			panelError.Visible = true;
			labelErrorFullPage.Text = strError;
		}

		private bool ValidateForm()
		{
			// The user-id validator takes part only when the user-id textbox is visible; the
			// results are reported through labelMessage.
			requireUserId.Enabled = txtUserId.Visible;

			return AdminFrame.ValidatePage(this.Page,labelMessage);
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
			// The handlers are attached during init so that postback change and click events reach
			// them.
			this.cbApps.SelectedIndexChanged += new System.EventHandler(this.cbApps_SelectedIndexChanged);
			this.btSubmit.Click += new System.EventHandler(this.btSubmit_Click);
			this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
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
