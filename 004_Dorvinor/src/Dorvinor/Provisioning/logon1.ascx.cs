/*
 * Handles the console logon form. After checking that both fields are filled, it builds a
 * ConsoleLogon from them and probes the web service with a status call. A successful probe stores
 * the logon in the session and goes to the forms default page. A failure that names invalid
 * storage still logs on, after a direct credential check, but sends the user to storage.aspx to
 * correct the storage settings. Every other failure stays on the form with a message.
 */
namespace Dorvinor.Provisioning {
    using System;
    using System.Data;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    public class logon1 : System.Web.UI.UserControl {
        protected System.Web.UI.WebControls.Label labelMessage;
        protected System.Web.UI.WebControls.TextBox txtUsername;
        protected System.Web.UI.WebControls.TextBox txtPassword;
        protected System.Web.UI.WebControls.Button btSubmit;

        protected void Page_Load(object sender, System.EventArgs e) {
            btSubmit.Text = LM.GetString("Logon~Label.Submit");
        }

        protected void btSubmit_Click(object sender, System.EventArgs e) {
            // Validate the user is not blank
            if (string.IsNullOrEmpty(txtUsername.Text)) {
                labelMessage.Text = LM.GetString("Logon~Error.EmptyName");
                return;
            }

            // Validate the password was entered
            if (string.IsNullOrEmpty(txtPassword.Text)) {
                labelMessage.Text = LM.GetString("Logon~Error.EmptyPassword");
                return;
            }

            bool isInvalidCredential = false;
            ConsoleLogon oLogon;

            try {
                // A throwing constructor is reported as a format error, so the web service is
                // never called with that input.
                oLogon = new ConsoleLogon(this.txtUsername.Text, this.txtPassword.Text);
            } catch {
                labelMessage.Text = LM.GetString("Logon~Error.WrongFormat");
                return;
            }

            // Authenticate the ID and Password against the Web Service
            try {
                WebServiceProxy oWS = new WebServiceProxy(oLogon);
                WebResult oResult = oWS.GetStatus(string.Empty);
                if (!oResult.Success) {
                    string errorMessage = oResult.ErrorMessage;
                    string invalidStorageMessage = LM.GetString("WebService~Error.InvalidStorage");

                    // Matched by substring against the localized invalid-storage text, so this
                    // branch is taken only when the service returns that same wording.
                    if (errorMessage.IndexOf(invalidStorageMessage) != -1) {
                        // Try to authenticate WS Logon before sending user to storage page
                        try {
                            // A false result and an exception both land in the catch below, which
                            // shows the same cannot-log-on message with the service error
                            // appended.
                            if (!oLogon.Authenticate())
                                throw new Exception();
                        } catch {
                            // Generic "Unable to Log On" error
                            this.labelMessage.Text = LM.GetString("Logon~Error.CannotLogon") + " - " + errorMessage;
                            return;
                        }

                        // Set only when the service reported invalid storage and Authenticate
                        // succeeded; it selects the storage.aspx redirect below.
                        isInvalidCredential = true;
                    } else {
                        // Some other error
                        this.labelMessage.Text = Utils.GetFirstLine(errorMessage);
                        return;
                    }
                }
            } catch (Exception ex) {
                // WS call failed
                this.labelMessage.Text = Utils.GetMessage(ex);
                return;
            }

            if (!isInvalidCredential) {
                // Path OK
                oLogon.Logon(Session, false);
                // The logon is stored in the session before the redirect so the next page finds it
                // through ConsoleLogon.GetLogon; passing true ends the response here.
                Response.Redirect(FormsAuthentication.DefaultUrl, true);
                return;
            } else {
                // Bad DC or WS logon - force user to correct storage values
                oLogon.Logon(Session, false);
                Response.Redirect("storage.aspx", true);
                return;
            }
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
}
}
