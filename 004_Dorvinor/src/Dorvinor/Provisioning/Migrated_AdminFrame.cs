/*
 * Acts as the shared frame of the admin console pages: each page sets the selected top and sub
 * navigation values, and the frame turns them into link markup, a header text, banner image names
 * and a help page path. Three static tables drive this: top-level sections, sub-pages tied to a
 * parent section, and help files keyed by sub-page. On load the frame fills both navigation
 * labels, ends the response for a signed-in user who has no console logon in session, and shows
 * the logout link only to authenticated users. Rendering is buffered so that form references in
 * script can be rewritten before output.
 */
namespace Dorvinor.Provisioning {
    using System;
    using System.Data;
    using System.Web;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    public class Migrated_AdminFrame : AdminFrame {
        /// <summary>
        /// Selection defaults to None, which matches no table row, so a page that sets nothing gets
        /// an empty header, no sub links and an empty help page.
        /// </summary>
        private AdminFrame.TopNav m_nTopNav = AdminFrame.TopNav.None;
        private AdminFrame.SubNav m_nSubNav = AdminFrame.SubNav.None;
        private string m_strHelpURL = string.Empty;

        // banner artwork
        static private string[][] m_rgBanner = new string[][] {new string[] {"logon_pane.gif", "logon_main.gif"}, new string[] {"banner_pane.gif", "banner_main.gif"}};

        // top nav names
        static private object[][] m_oTopNav = new object [][] {
            new object[] {TopNav.Settings, "webservice.aspx", "settings.gif", "Settings", LM.GetString("AdminFrame~Settings"), BannerImage.Autoplay},
            new object[] {TopNav.Users, "users.aspx", "users.gif", "Users", LM.GetString("AdminFrame~Users"), BannerImage.Autoplay},
            new object[] {TopNav.ReportsAndLogs, "eventLog.aspx", "reports.gif", "EventLog", LM.GetString("AdminFrame~ReportsAndLogs"), BannerImage.Autoplay},
            new object[] {TopNav.Status, "overview.aspx", "status.gif", "Status", LM.GetString("AdminFrame~Status"), BannerImage.Autoplay},
            new object[] {TopNav.Logon, null, null, null, LM.GetString("AdminFrame~Logon.Logon"), BannerImage.Logon}
            };

        // sub nav names
        static private object[][] m_oSubNav = new object[][] {
            new object[] {SubNav.Status_Overview, TopNav.Status, "overview.aspx", LM.GetString("AdminFrame~Status.Overview")},
            new object[] {SubNav.Settings_WebServiceAccount, TopNav.Settings, "webservice.aspx", LM.GetString("AdminFrame~Settings.WebServiceAccount")},
            new object[] {SubNav.Settings_Storage, TopNav.Settings, "storage.aspx", LM.GetString("AdminFrame~Settings.Storage")},
            new object[] {SubNav.Settings_EventLog, TopNav.Settings, "eventLogSettings.aspx", LM.GetString("AdminFrame~Settings.EventLog")},
            new object[] {SubNav.Users_ManageUsers, TopNav.Users, "users.aspx", LM.GetString("AdminFrame~Users.ManageUsers")},
            new object[] {SubNav.Users_AddNewUser, TopNav.Users, "addnewuser.aspx", LM.GetString("AdminFrame~Users.AddNewUser")},
            new object[] {SubNav.ReportsAndLogs_EventLog, TopNav.ReportsAndLogs, "eventLog.aspx", LM.GetString("AdminFrame~ReportsAndLogs.EventLog")},
            new object[] {SubNav.ReportsAndLogs_GenerateReport, TopNav.ReportsAndLogs, "report.aspx", LM.GetString("AdminFrame~ReportsAndLogs.GenerateReport")},
            new object[] {SubNav.Logon_Logon, TopNav.Logon, "logon.aspx", LM.GetString("AdminFrame~Logon.Logon")}
            };

        // help pages
        static private object[][] m_oHelp = new object [][] {
            new object[] {SubNav.Status_Overview,         "status/overview.htm"},
            new object[] {SubNav.Settings_WebServiceAccount,   "settings/webserviceaccount.htm"},
            new object[] {SubNav.Settings_Storage,        "settings/storage.htm"},
            new object[] {SubNav.Settings_EventLog,        "settings/eventlogsettings.htm"},
            new object[] {SubNav.Users_ManageUsers,        "users/manage_users/manageusers.htm"},
            new object[] {SubNav.Users_AddLogon,          "users/manage_users/add_new_logon.htm"},
            new object[] {SubNav.Users_ModifyLogon,       "users/manage_users/modify_logon.htm"},
            new object[] {SubNav.Users_EditUser,          "users/manage_users/edit_users.htm"},
            new object[] {SubNav.Users_AdvancedDelete,    "users/manage_users/edit_users.htm"},
            new object[] {SubNav.Users_AddNewUser,        "users/addnewuser.htm"},
            new object[] {SubNav.ReportsAndLogs_EventLog,        "reports/eventlogreports.htm"},
            new object[] {SubNav.ReportsAndLogs_GenerateReport,        "reports/generatereport.htm"},
            new object[] {SubNav.Logon_Logon,        "logon.htm"}
            };

        /// <summary>
        /// The tables above are static, so their localized descriptions are fetched once, when the
        /// type initializes, and are then shared by every request.
        /// </summary>
        private static string TOP_NAV_HTML = "<a href='$LINK' class='nav'>$DESC</a>";

        private static string SUB_NAV_HTML =
                "<li class='sectionNav'><a class='sectionLink' href='$LINK'>$DESC</a></li>";

        /// <summary>
        /// Column positions within each m_oTopNav row: enum value, page link, image file, id,
        /// localized description, banner row. If a table's column order changes, these constants
        /// must change with it.
        /// </summary>
        private static int TOP_IDX_ENUM       = 0;
        private static int TOP_IDX_LINK       = 1;
        private static int TOP_IDX_IMG        = 2;
        private static int TOP_IDX_ID         = 3;
        private static int TOP_IDX_DESC       = 4;
        private static int TOP_IDX_HEADER     = 5;

        /// <summary>
        /// Column positions within each m_oSubNav row. SUB_IDX_HELP is also used on m_oHelp rows,
        /// whose column 1 holds the help path, while SUB_IDX_ID reads their column 0.
        /// </summary>
        private static int SUB_IDX_ID         = 0;
        private static int SUB_IDX_PARENT     = 1;
        private static int SUB_IDX_LINK       = 2;
        private static int SUB_IDX_DESC       = 3;
        private static int SUB_IDX_HELP       = 1;
        protected System.Web.UI.WebControls.Table tableTopNav;
        protected System.Web.UI.WebControls.Label lbTopNav;
        protected System.Web.UI.HtmlControls.HtmlAnchor linkLogOut;
        protected System.Web.UI.WebControls.Label lbSubNav;
        protected System.Web.UI.WebControls.PlaceHolder oPlaceHolder;

        public override AdminFrame.TopNav SelectedTopNav {
            get {
                return m_nTopNav;
            }
            set {
                m_nTopNav = value;
            }
        }

        public override AdminFrame.SubNav SelectedSubNav {
            get {
                return m_nSubNav;
            }
            set {
                m_nSubNav = value;
            }
        }

        public override PlaceHolder PlaceHolder {
            get {
                return oPlaceHolder;
            }
        }

        public override string HelpURL {
            get { 
                return m_strHelpURL; 
            }
            set { 
                m_strHelpURL = value;
            }
        }

        /// <summary>
        /// Linear search of m_oTopNav for the row whose enum matches SelectedTopNav. It returns
        /// null for None or for any value without a row, and callers treat null as nothing
        /// selected.
        /// </summary>
        private object[] GetTopNav() {
            for (int i=0; i < m_oTopNav.Length; i++) {
                object[] oTopNav = m_oTopNav[i];
                if (SelectedTopNav == (AdminFrame.TopNav)oTopNav[TOP_IDX_ENUM])
                    return oTopNav;
            }
            return null;
        }

        /// <summary>
        /// Yields the localized description from the selected row, so selecting Users gives the
        /// AdminFrame~Users string; it is empty when no row matches.
        /// </summary>
        public override string HeaderText {
            get {
                string strRet = string.Empty;
                object[] oTopNav = GetTopNav();
                if (oTopNav != null) {
                    string strDesc = oTopNav[TOP_IDX_DESC] as string;
                    if (strDesc != null)
                        strRet = strDesc;
                }
                return strRet;
            }
        }

        /// <summary>
        /// The selected row's BannerImage value, as an integer, picks the m_rgBanner row, and the
        /// region's integer value picks the column; row 1, column 0 would give banner_pane.gif. Any
        /// conversion or index failure is swallowed and, like a missing row, returns an empty
        /// string.
        /// </summary>
        public override string HeaderImage(BannerRegion brgn) {
            object[] oTopNav = GetTopNav();
            if (oTopNav != null) {
                try {
                    int nBann = Convert.ToInt32(oTopNav[TOP_IDX_HEADER]);
                    int nBRgn = Convert.ToInt32(brgn);

                    return m_rgBanner[nBann][nBRgn];
                }
                catch {}
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the path of the first m_oHelp row matching SelectedSubNav. The help table also
        /// covers sub-pages that have no navigation link, such as Users_EditUser, and two values
        /// share edit_users.htm. No match gives an empty string.
        /// </summary>
        public override string HelpPage
        {
            get {
                foreach (object[] pgHelp in m_oHelp) {
                    if (SelectedSubNav == (SubNav)pgHelp[SUB_IDX_ID]) {
                        return (string)pgHelp[SUB_IDX_HELP];
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Navigation is filled before the session check, so the labels are already set even when
        /// the response is ended below.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e) {
            PopulateTopNavTable();
            PopulateSubNavTable();

            // A forms-authenticated request whose session holds no console logon is logged off,
            // and the response ends so no page content follows.
            if (System.Web.HttpContext.Current.User.Identity.IsAuthenticated 
                && ConsoleLogon.GetLogon(Session) == null)
            {
                ConsoleLogon.Logoff(Session);
                Response.End();
                return;
            }

            // If we only want to show logoff link if user is logged in, then we will have to use a server side link instead of login status
            this.linkLogOut.Visible = System.Web.HttpContext.Current.User.Identity.IsAuthenticated; 
        }

        /// <summary>
        /// Emits one list item per m_oSubNav row whose parent equals SelectedTopNav, in table
        /// order. Selecting Users yields users.aspx, then addnewuser.aspx; a section with no
        /// children leaves the label empty.
        /// </summary>
        private void PopulateSubNavTable() {
            string strHTML = "";
            foreach (object[] oSubNav in m_oSubNav) {
                if ((TopNav)oSubNav[SUB_IDX_PARENT] == SelectedTopNav) {
                    string strTemp = SUB_NAV_HTML;
                    strTemp = strTemp.Replace("$LINK", oSubNav[SUB_IDX_LINK].ToString());
                    strTemp = strTemp.Replace("$DESC", oSubNav[SUB_IDX_DESC].ToString());
                    strHTML += strTemp + System.Environment.NewLine;
                }
            }
            this.lbSubNav.Text = strHTML;
        }

        /// <summary>
        /// Every row with a link becomes an anchor with its description uppercased. The Logon row,
        /// whose link is null, is left out, and the four sections appear in table order whatever is
        /// selected.
        /// </summary>
        private void PopulateTopNavTable() {
            string strHTML = "";

            foreach (object[] oTopNav in m_oTopNav) {
                if (oTopNav[TOP_IDX_LINK] != null) {
                    string strTemp = TOP_NAV_HTML.Replace("$LINK", oTopNav[TOP_IDX_LINK].ToString());
                    strTemp = strTemp.Replace("$IMAGE", oTopNav[TOP_IDX_IMG].ToString());
                    strTemp = strTemp.Replace("$ID", oTopNav[TOP_IDX_ID].ToString());
                    strTemp = strTemp.Replace("$DESC", oTopNav[TOP_IDX_DESC].ToString().ToUpper());
                    strHTML = strHTML + strTemp + System.Environment.NewLine;
                }
            }
            this.lbTopNav.Text = strHTML;
        }


        // This code is to work around a bug in .NET 1.1 where you can only
        // have one form in an .ASPX page that uses the Login control.
        // --------------------------------------------------------------
        protected override void Render(HtmlTextWriter writer) {
            // The whole frame is rendered into this buffer first so the markup can be edited as a
            // string before anything reaches the real writer.
            System.Text.StringBuilder newSB = new System.Text.StringBuilder();
            System.IO.StringWriter stringWriter = new System.IO.StringWriter(newSB);
            HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWriter);
            base.Render(htmlWriter);

            string strHTML = newSB.ToString();

            // Twelve is the length of the searched text, so nStart lands on the first character of
            // the first form's name value and nEnd on its closing quote.
            int nStart = strHTML.IndexOf("<form name=\"") + 12;
            int nEnd = strHTML.IndexOf("\"", nStart);
            string strUniqueId = strHTML.Substring(nStart, nEnd - nStart);

            // Colons become underscores in script references only: a form named a:b has
            // document.a:b rewritten to document.a_b, while the name attribute itself stays as it
            // was.
            string strNewUID = strUniqueId.Replace(":", "_");
            strHTML = strHTML.Replace("document." + strUniqueId, "document." + strNewUID);

            writer.Write(strHTML);
        }
        // --------------------------------------------------------------

        protected void LogoutLink_OnClick(object sender, EventArgs e) {
            // Clears the console logon held in Session; no redirect is issued here.
            ConsoleLogon.Logoff(Session);
        }

        protected override void OnInit(EventArgs e) {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        ///        Required method for Designer support - do not modify
        ///        the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {    
        }
    /// <summary>
    /// Typed access to the request's profile and application objects; each cast fails if the
    /// context holds a different type.
    /// </summary>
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
