/*
 * Lets an admin download one of two CSV reports covering all users from the web service: logons
 * per user, or provisioning instructions per user. The submit handler, attached in OnInit, runs
 * whichever radio button is checked. Each report fetches the users and, on a service error, shows
 * its first line in labelError. Otherwise it replaces the response with CSV headers, a localized
 * header row and one line per logon or instruction, then ends the response.
 */
namespace Dorvinor.Provisioning {
    using System;
    using System.Data;
    using System.Data.OleDb;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    public class report : System.Web.UI.UserControl {
        private const string TOKEN_FILE = "$FILE";

        private const string HEADER_CONTENT_TYPE_KEY = "content-type";
        private const string HEADER_CONTENT_TYPE_VALUE = "text/csv";

        private const string HEADER_CONTENT_DISP_KEY = "content-disposition";
        /// <summary>
        /// The $FILE token is replaced by logons.csv or instructions.csv when the header is added;
        /// inline with a filename lets the browser display the file while suggesting a name for
        /// saving.
        /// </summary>
        private const string HEADER_CONTENT_DISP_VALUE = "inline; filename=" + TOKEN_FILE;

        private const string FILENAME_LOGON = "logons.csv";
        private const string FILENAME_INSTRUCTIONS = "instructions.csv";

        private const string STR_SEPARATOR = ",";

        protected System.Web.UI.WebControls.Label labelError;
        protected System.Web.UI.WebControls.RadioButton rbLogons;
        protected System.Web.UI.WebControls.RadioButton rbInstructions;
        protected System.Web.UI.WebControls.Button btSubmit;


        private void InitializePage() {
            this.rbInstructions.Text = LM.GetString("Report~Label.ProvisioningInstructions");
            this.rbLogons.Text = LM.GetString("Report~Label.Logons");
            this.btSubmit.Text = LM.GetString("Report~Label.Submit");
        }

        protected void Page_Load(object sender, System.EventArgs e) {
            InitializePage();
        }

        private void btSubmit_Click(object sender, System.EventArgs e) {
            // The error label is reset on each submit so that a message from an earlier failed
            // request does not linger.
            this.labelError.Visible = false;
            this.labelError.Text = string.Empty;

            // Logons is checked first. If neither button is checked, nothing happens and the page
            // renders as before.
            if (rbLogons.Checked) {
                DoLogonsReport();
                return;
            }

            if (rbInstructions.Checked) {
                DoInstructionsReport();
                return;
            }
        }

        private void DoLogonsReport() {
            // The service call runs as the console logon stored in Session at sign-in.
            WebServiceProxy WSP = new WebServiceProxy(ConsoleLogon.GetLogon(Session));
            WebResult oResult = WSP.GetUsers(null, true, null, true, false);
            if (!oResult.Success) {
                this.labelError.Visible = true;
                this.labelError.Text = Utils.GetFirstLine(oResult.ErrorMessage);
                return;
            }

            // Clearing headers and any buffered output drops the normal page markup, so only the
            // CSV is sent.
            Response.ClearHeaders();
            Response.Clear();

            Response.AppendHeader(HEADER_CONTENT_TYPE_KEY, HEADER_CONTENT_TYPE_VALUE);
            Response.AppendHeader(HEADER_CONTENT_DISP_KEY,
                    HEADER_CONTENT_DISP_VALUE.Replace(TOKEN_FILE, FILENAME_LOGON));

            Response.Write(LM.GetString("Report~Col.User") + STR_SEPARATOR + LM.GetString("Report~Col.Application") + 
                STR_SEPARATOR + LM.GetString("Report~Col.LastUsed") + STR_SEPARATOR + LM.GetString("Report~Col.Modified"));
            Response.Write(System.Environment.NewLine);

            // One CSV line per logon, so a user without logons adds no line. Fields are written as
            // they are, without quoting.
            foreach(User oUser in (UserCollection)oResult.Object) 
                foreach(Logon oLogon in oUser.Logons) {
                    // The pattern writes a four-digit year, 24-hour time and a literal Z; the
                    // value is formatted as held, with no conversion to UTC.
                    Response.Write(oUser.Name + STR_SEPARATOR + oLogon.AppName + STR_SEPARATOR +
                        oLogon.LastUsedDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'Z'") + STR_SEPARATOR + 
                        oLogon.ModifiedDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'Z'"));
                    Response.Write(System.Environment.NewLine);
                }

            // Ending the response stops page processing, so nothing is appended after the CSV.
            Response.End();
        }

        private void DoInstructionsReport() {
            
            WebServiceProxy WSP = new WebServiceProxy(ConsoleLogon.GetLogon(Session));
            // Differs from the logons call only in the last two flags, and the loop below reads
            // each user's Instructions instead of Logons.
            WebResult oResult = WSP.GetUsers(null, true, null, false, true);
            if (!oResult.Success) {
                this.labelError.Visible = true;
                this.labelError.Text = Utils.GetFirstLine(oResult.ErrorMessage);
                return;
            }

            Response.ClearHeaders();
            Response.Clear();

            Response.AppendHeader(HEADER_CONTENT_TYPE_KEY, HEADER_CONTENT_TYPE_VALUE);
            Response.AppendHeader(HEADER_CONTENT_DISP_KEY,
                    HEADER_CONTENT_DISP_VALUE.Replace(TOKEN_FILE, FILENAME_INSTRUCTIONS));

            Response.Write(LM.GetString("Report~Col.User") + STR_SEPARATOR + LM.GetString("Report~Col.GUID") + 
                STR_SEPARATOR + LM.GetString("Report~Col.Operation") + STR_SEPARATOR + LM.GetString("Report~Col.Application") + 
                STR_SEPARATOR + LM.GetString("Report~Col.CreateDate") + STR_SEPARATOR + LM.GetString("Report~Col.ExecuteDate") + 
                STR_SEPARATOR + LM.GetString("Report~Col.ProvisioningAgent") + STR_SEPARATOR + LM.GetString("Report~Col.Status"));
            Response.Write(System.Environment.NewLine);

            foreach (User oUser in (UserCollection)oResult.Object) {
                foreach (Instruction oInstr in oUser.Instructions) {
                    Response.Write(oUser.Name + STR_SEPARATOR + oInstr.Guid.ToString() + STR_SEPARATOR + 
                        oInstr.InstructionType + STR_SEPARATOR + oInstr.AppName + STR_SEPARATOR +
                        oInstr.CreateDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'Z'") + STR_SEPARATOR + 
                        oInstr.ExecuteDate.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'Z'") + STR_SEPARATOR + 
                        oInstr.ProvisioningAgent + STR_SEPARATOR + oInstr.Status);
                    Response.Write(System.Environment.NewLine);
                }
            }
            Response.End();
        }




        override protected void OnInit(EventArgs e) {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
            // The click handler is attached here in code; without this line the submit button
            // would post back without running any report.
            btSubmit.Click += new System.EventHandler(btSubmit_Click);
        }
        
        /// <summary>
        ///        Required method for Designer support - do not modify
        ///        the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {    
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
