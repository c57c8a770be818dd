/*
 * Shows the current state of one provisioning request, identified by the u and guid query values,
 * in a results table. On first load it asks the web service for the status as of the current UTC
 * time. An unknown request gets a localized message and any other failure shows its first line;
 * both hide the results panel. On success the table keeps its first three rows and gains one row
 * of state, result, description and modified time. The button returns to eventLog.aspx.
 */
namespace Dorvinor.Provisioning {
    using System;
    using System.Data;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using Dorvinor.Provisioning.Resources;

    public class statusRequest : System.Web.UI.UserControl
    {
        /// <summary>
        /// Compared case-insensitively against the whole error text, so any extra text around it
        /// sends the error down the generic path instead.
        /// </summary>
        private const string STATUS_RESP_NOSUCHREQUEST = "Error: noSuchRequest";

        protected System.Web.UI.WebControls.Label labelMessage;
        protected System.Web.UI.WebControls.Button btSubmit;
        protected System.Web.UI.WebControls.Table tableResults;
        protected System.Web.UI.WebControls.Panel panelResults;

        private void InitializePage() {
            this.btSubmit.Text = LM.GetString("EventLog~Button.CloseWindow");
        }
                
        protected void Page_Load(object sender, System.EventArgs e) {
            InitializePage();

            string strUserId = Request.QueryString["u"];
            string strGuid = Request.QueryString["guid"];

            // Only the first load queries the service; a postback comes from the button, which
            // redirects away.
            if (!IsPostBack) { 
                StatusRequest(strUserId, strGuid);
            }
        }

        private void StatusRequest(string strUserId, string strGuid) {

            WebResult oResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).StatusRequest(strUserId, strGuid, DateTime.UtcNow);

            if (!oResult.Success) {

                if (string.Compare(oResult.ErrorMessage, STATUS_RESP_NOSUCHREQUEST, true) == 0) {
                    this.ShowError(LM.GetString("EventLog~Error.NoSuchRequest"));
                    return;
                }

                this.ShowError(Utils.GetFirstLine(oResult.ErrorMessage));
                return;
            }

            Status oStatus = (Status) oResult.Object;
            this.PopulateResultTable(oStatus);
        }

        private void btSubmit_Click(object sender, System.EventArgs e) {
            Response.Redirect("eventLog.aspx", true);
        }

        private void PopulateResultTable(Status oStatus) {

            // The table must already hold at least three rows, which are kept; with fewer, this
            // indexing throws.
            TableRow[] oRows = {tableResults.Rows[0],
                               tableResults.Rows[1],
                               tableResults.Rows[2]};

            // Removed one by one: Mono's TableRowCollection does not take back a row once cleared.
            while (tableResults.Rows.Count > oRows.Length)
                tableResults.Rows.RemoveAt(oRows.Length);


            // Status
            TableRow oNewRow = new TableRow();
            // Cells are added in a fixed order: state, result, description, modified time.
            AddCellToRow(oStatus.InstructionState, oNewRow);

            // Result
            AddCellToRow(oStatus.InstructionResult, oNewRow);

            // Description
            AddCellToRow(oStatus.InstructionDescription, oNewRow);

            // Data/Time
            if (oStatus.Modified != VALUE.NO_DATE)
                // Data/Time
                AddCellToRow(GetDateString(oStatus.Modified), oNewRow);
            else
                AddCellToRow("", oNewRow);

            tableResults.Rows.Add(oNewRow);
        }

        /// <summary>
        /// Runs the button handler directly, so it also redirects to eventLog.aspx.
        /// </summary>
        void ProcessPostBack(string args)
        {
            btSubmit_Click(null, null);
        }
        
        /// <summary>
        /// An empty string becomes a dash, so the no-date case above shows - rather than a blank
        /// cell.
        /// </summary>
        private void AddCellToRow(string text, TableRow row) {
            TableCell oNewCell = new TableCell();
            if (text != "") {
                oNewCell.Text = text;
            } else {
                oNewCell.Text = "-";
            }

            row.Cells.Add(oNewCell);
        }


        /// <summary>
        /// No time zone conversion is done. The value is formatted with the current culture's
        /// short date and short time patterns.
        /// </summary>
        private string GetDateString(DateTime oUtc) {
            return oUtc.ToString("d") + " " + oUtc.ToString("t");
        }

        /// <summary>
        /// Hiding the panel keeps the results table from showing next to the error message.
        /// </summary>
        private void ShowError(string msg) {
            labelMessage.Text = msg;
            panelResults.Visible = false;
        }

		#region Web Form Designer generated code

        override protected void OnInit(EventArgs e) {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
            // Attached in code as in the report control; without it the close button would only
            // post back.
            btSubmit.Click += new System.EventHandler(btSubmit_Click);
        }
        
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {    
        }
		#endregion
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
