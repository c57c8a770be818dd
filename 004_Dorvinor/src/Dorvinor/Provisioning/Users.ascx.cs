/*
 * Searches users by name and application and lists them in a table with buttons per user, per
 * logon and per pending instruction. Results are paged in slices of MAX_USERS rows. A fresh search
 * fetches users from the web service and stores them in session under "userFromSearch". Next and
 * Prev only move that stored collection's start and finish window. Row buttons post back with an
 * ID such as "DeleteLogon:user:app". ProcessPostBack decodes that ID, runs the action, reloads the
 * posted form values and reruns the search, so the table shows the result of the action.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Specialized;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning {
	public class users : System.Web.UI.UserControl {
		private const string CSS_HLINE = "hline";
		private const int TABLE_WIDTH = 550;
		private const int WIDTH_USER = 200;
		private const int WIDTH_LOGON = 180;
		/// <summary>
		/// Position of the substring item in cbMatchType; this matches the order in which
		/// InitializePage adds the two items.
		/// </summary>
		private const int IDX_SUBSTRING = 0;
		private const string TEXT_EMPTY_DATA = "-";
		private const string STATE_ON = "on";
		/// <summary>
		/// Marks an application name as local. Only the text after it is shown, and such logons get
		/// no modify button.
		/// </summary>
		protected const string STR_LOCAL_APPS = "-local-";
		private const string CHECK_LOGON = "fLogon";
		private const string CHECK_INSTRUCT = "fInstruct";
		/// <summary>
		/// Page size: the number of rows shown per page, and the step Next and Prev move by.
		/// </summary>
		private const int MAX_USERS = 1000;

		protected global::System.Web.UI.WebControls.TextBox txtUserId;
		protected global::System.Web.UI.WebControls.DropDownList cbMatchType;
		protected global::System.Web.UI.WebControls.ListBox lbApps;
		protected global::System.Web.UI.WebControls.CheckBox ckLogons;
		protected global::System.Web.UI.WebControls.CheckBox ckInstructions;
		protected global::System.Web.UI.WebControls.Button btPrev;
		protected global::System.Web.UI.WebControls.Button btSubmit;
		protected global::System.Web.UI.WebControls.Button btNext;
		protected global::System.Web.UI.WebControls.Label labelError;

		protected global::System.Web.UI.WebControls.Table tblResults;
		protected global::System.Web.UI.WebControls.Panel panelResults;
		protected global::System.Web.UI.WebControls.Panel panelMain;
		protected global::System.Web.UI.WebControls.Label labelErrorFullPage;
		protected global::System.Web.UI.WebControls.Panel panelError;
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;

		// paging variables
		private int iUsersCount;
		/// <summary>
		/// Together with iUsersCount, set by bt_Click on each search or page move and read right
		/// after by the button handlers to decide which paging buttons are enabled. Values are
		/// 1-based.
		/// </summary>
		private int iUsersStartIndex;
		private System.Web.SessionState.HttpSessionState hssSession;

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

		private void InitializePage() {
			// Index 0 must be the substring match, since bt_Click compares the selected index with
			// IDX_SUBSTRING.
			if (cbMatchType.Items.Count == 0) {
				cbMatchType.Items.Add(new ListItem(LM.GetString("FindUsers~SubstringMatch")));
				cbMatchType.Items.Add(new ListItem(LM.GetString("FindUsers~ExactMatch")));
			}
			// The cast to int needs the session entry iMatchTypeIndex to hold an int;
			// btSubmit_Click writes it.
			cbMatchType.SelectedIndex = (int)hssSession["iMatchTypeIndex"];
			ckLogons.Text = LM.GetString("FindUsers~Column.Logons");
			ckInstructions.Text = LM.GetString("FindUsers~Column.PendingInstructions");
			ckLogons.Checked = Utils.GetCookieBool(Request, CHECK_LOGON, true);
			ckInstructions.Checked = Utils.GetCookieBool(Request, CHECK_INSTRUCT, true);
			btSubmit.Text = LM.GetString("FindUsers~Button.FindUsers");
			btNext.Text = LM.GetString("FindUsers~Button.NextPage");
			// Paging stays off until a search sets it from the result count.
			btNext.Enabled = false;
			btPrev.Text = LM.GetString("FindUsers~Button.PrevPage");
			btPrev.Enabled = false;

			// On failure the error replaces the whole form and the application list is left
			// unfilled.
			WebResult oConsoleResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetApplicationList();
			if (oConsoleResult.Success == false) {
				ShowError(Utils.GetFirstLine(oConsoleResult.ErrorMessage));
				return;
			}
			ApplicationCollection oApps = (ApplicationCollection)oConsoleResult.Object;
			oApps.Sort();

			lbApps.Items.Clear();
			// A placeholder for no filter; bt_Click and LoadControlState skip index 0, so
			// selecting it adds no application to the filter.
			lbApps.Items.Add(new ListItem(LM.GetString("FindUsers~Label.NoFilter")));

			foreach (Application oApp in oApps) {
				lbApps.Items.Add(new ListItem(oApp.Name));
			}
		}

		protected void Page_Load(object sender, System.EventArgs e) {
			try {
				hssSession = Session;

				if (!IsPostBack) {
					// let's set the "submit" button as the sumbit button for the form
					InitializePage();
					// ProcessPostBack ignores this value, so a plain submit runs no row action.
					Page.ClientScript.RegisterHiddenField("__EVENTTARGET", btSubmit.ID);
				} else {
					// On postback this holds the unique ID of the clicked row LinkButton. The
					// action runs here, before any button Click handler fires.
					if (Request.Form.Get("__EVENTTARGET") != null) {
						ProcessPostBack(Request.Form.Get("__EVENTTARGET"));
					}
				}

			} catch (Exception ex) {
				ShowError(Utils.GetMessage(ex));
			}
		}

		private void btSubmit_Click(object sender, System.EventArgs e) {
			// A call with both sender and e null comes from ProcessPostBack; it skips saving the
			// match type, because LoadControlState already restored it from session.
			if (sender != null || e != null) {
				hssSession["iMatchTypeIndex"] = cbMatchType.SelectedIndex;
			}
			bt_Click(SEARCH_MODE.EXT_SEARCH, sender, e);
			// Next is enabled once the count reaches MAX_USERS. With 999 results it stays off.
			btNext.Enabled = iUsersCount < MAX_USERS ? false : true;
			btPrev.Enabled = false;
		}

		private void btNext_Click(object sender, System.EventArgs e) {
			bt_Click(SEARCH_MODE.EXT_SEARCH_NEXT, sender, e);
			// Example with 2500 results: start 1001 gives 1001+999=2000<2500, so Next stays on;
			// start 2001 gives 3000, which is not below 2500, so Next turns off.
			btNext.Enabled =  (iUsersStartIndex + MAX_USERS - 1 < iUsersCount) ? true : false;
			btPrev.Enabled = true;

		}

		private void btPrev_Click(object sender, System.EventArgs e) {
			bt_Click(SEARCH_MODE.EXT_SEARCH_PREV, sender, e);
			btNext.Enabled = iUsersCount < MAX_USERS ? false : true;
			// Prev is off only when the window is back at the first row.
			btPrev.Enabled = iUsersStartIndex > 1 ? true : false;

		}

		/// <summary>
		/// Builds the application filter from the list box, then either queries the service or
		/// moves the stored window, depending on the mode. It saves the checkbox cookies, and
		/// rebuilds the headers and the visible rows. Any exception replaces the form with its
		/// message.
		/// </summary>
		private void bt_Click(SEARCH_MODE in_eSearchMode, System.Object sender, System.EventArgs e) {
			try {
				UserCollection oUsers = null;

				bool fSubstring = cbMatchType.SelectedIndex == IDX_SUBSTRING;
				StringCollection scApps = new StringCollection();
				for (int i = 0; i < lbApps.Items.Count; i++) // skip first hardcoded item
				{
					ListItem oItem = lbApps.Items[i];
					if ((i != 0) && (oItem.Selected)) {
						scApps.Add(oItem.Text);
					}
				}

				hssSession = Session;
				if (in_eSearchMode == SEARCH_MODE.EXT_SEARCH) {
					// Only a fresh search calls the service. Next and Prev reuse the stored
					// collection, so changed filters take effect only on Find.
					WebResult oConsoleResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetUsersPortion(in_eSearchMode, txtUserId.Text, fSubstring, scApps, ckLogons.Checked, ckInstructions.Checked);
					if (oConsoleResult.Success == false) {
						ShowError(Utils.GetFirstLine(oConsoleResult.ErrorMessage));
						return;
					}
					
					oUsers = (UserCollection)oConsoleResult.Object;
					iUsersCount = oUsers.Count;

					// Window example: 2500 users gives rows 1 to 1000; 300 users gives rows 1 to
					// 300 after the clamp below.
					oUsers.iStartIndex = 1;
					iUsersStartIndex = oUsers.iStartIndex;
					oUsers.iFinishIndex = oUsers.iStartIndex + MAX_USERS - 1;

					if (oUsers.iFinishIndex > oUsers.Count) oUsers.iFinishIndex = oUsers.Count;

					// Replaces the stored collection if one exists, otherwise adds the entry, so
					// the session always holds the latest search.
					UserCollection userFromSearch = (UserCollection)hssSession["userFromSearch"];
					if (userFromSearch != null) {
						hssSession["userFromSearch"] = oUsers;
					} else {
						hssSession.Add("userFromSearch", oUsers);
					}
				}
				if (in_eSearchMode == SEARCH_MODE.EXT_SEARCH_NEXT) {
					// If no search was stored in this session, oUsers is null, the Count access
					// throws, and the catch below shows the message.
					oUsers = (UserCollection)hssSession["userFromSearch"];
					iUsersCount = oUsers.Count;

					// The window moves only if the new start is still within the results. Example:
					// start 2001 with 2500 users gives 3001, so the window stays at 2001.
					int iStartIndex = oUsers.iStartIndex + MAX_USERS;
					if (iStartIndex <= oUsers.Count) {
						oUsers.iStartIndex = iStartIndex;
						iUsersStartIndex = oUsers.iStartIndex;
					}

					oUsers.iFinishIndex = oUsers.iStartIndex + MAX_USERS - 1;
					if (oUsers.iFinishIndex > oUsers.Count) oUsers.iFinishIndex = oUsers.Count;
				}
				if (in_eSearchMode == SEARCH_MODE.EXT_SEARCH_PREV) {
					oUsers = (UserCollection)hssSession["userFromSearch"];
					iUsersCount = oUsers.Count;

					int iStartIndex;
					// Example: start 1001 gives 1; start 1 gives -999, so the else branch resets
					// the start to 1.
					if ((iStartIndex = oUsers.iStartIndex - MAX_USERS) >= 0) {
						oUsers.iStartIndex = iStartIndex;
						iUsersStartIndex = oUsers.iStartIndex;
					} else {
						oUsers.iStartIndex = 1;
						iUsersStartIndex = oUsers.iStartIndex;
					}
					oUsers.iFinishIndex = oUsers.iStartIndex + MAX_USERS - 1; 
					if (oUsers.iFinishIndex > oUsers.Count) oUsers.iFinishIndex = oUsers.Count;
				}
				// These cookies carry the checkbox choices into InitializePage on the next first
				// load.
				Utils.SetCookieBool(Response, CHECK_LOGON, ckLogons.Checked);
				Utils.SetCookieBool(Response, CHECK_INSTRUCT, ckInstructions.Checked);
				panelResults.Visible = true;
				// The header setup clears every row, so it must run before the new result rows are
				// added.
				SetupTableHeaders();
				PopulateSearchResults(oUsers);
			} catch (Exception ex) {
				ShowError(Utils.GetMessage(ex));
			}
		
		}

		/// <summary>
		/// strGuid comes from the fifth part of a CancelRequest row ID, which holds the
		/// instruction's Guid.
		/// </summary>
		private void CancelRequest(string strUserId, string strGuid) {
			try {
				WebResult cr = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).CancelRequest(strUserId, strGuid, DateTime.UtcNow);
				if (cr.Success == false) {
					ShowError(Utils.GetFirstLine(cr.ErrorMessage));
				}
			} catch (Exception ex) {
				ShowError(Utils.GetMessage(ex));
			}
		}

		private void DeleteLogon(string strUserId, string strAppName) {
			try {
				// Looks up the user's pending instructions first, so repeated clicks do not queue
				// duplicate delete requests. The check applies only when exactly one user matches.
				// If the lookup fails, nothing is sent and its error is shown.
				WebResult csr = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetUsers(strUserId, false, null, false, true);
				if (csr.Success == false) {
					ShowError(Utils.GetFirstLine(csr.ErrorMessage));
					return;
				}
				UserCollection users = (UserCollection)csr.Object;
				if (users.Count == 1) {
					foreach (Instruction instr in users[0].Instructions) {
						if ((instr.Status == VALUE.STATUS_PENDING) && 
							(instr.InstructionType == VALUE.INSTR_TYPE_DEL) && 
							(instr.AppName == strAppName)) {
							//no need to add another delete instruction
							return;
						}
					}
				}
				csr = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).DeleteLogon(strUserId, strAppName, "", DateTime.UtcNow);
				if (csr.Success == false) {
					ShowError(Utils.GetFirstLine(csr.ErrorMessage));
				}
			} catch (Exception ex) {
				ShowError(Utils.GetMessage(ex));
			}
		}

		/// <summary>
		/// A failure reported by the service, or an exception, replaces the form with the error
		/// text; success shows nothing.
		/// </summary>
		private void DeleteUser(string strUserId) {
			try {
				WebResult csr = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).DeleteUser(strUserId, DateTime.UtcNow);
				if (csr.Success == false) {
					ShowError(Utils.GetFirstLine(csr.ErrorMessage));
				}
			} catch (Exception ex) {
				ShowError(Utils.GetMessage(ex));
			}
		}

		/// <summary>
		/// Restores the controls from the raw posted form so that the search rerun by
		/// ProcessPostBack uses what the user had on screen. A checked HTML checkbox posts "on" and
		/// an unchecked one posts nothing, which reads as false.
		/// </summary>
		private void LoadControlState() {
			txtUserId.Text = AdminFrame.GetFormValue(txtUserId.ID, Request, this.IdSeparator);
			ckLogons.Checked = AdminFrame.GetFormValue(ckLogons.ID, Request, this.IdSeparator) == STATE_ON;
			ckInstructions.Checked = AdminFrame.GetFormValue(ckInstructions.ID, Request, this.IdSeparator) == STATE_ON;
			cbMatchType.SelectedIndex = (int)hssSession["iMatchTypeIndex"];
			
			NameValueCollection oFormElementCollection = Request.Form;
			string[] aKeys = oFormElementCollection.AllKeys;
			for (int iKey = 0; iKey < aKeys.Length; iKey++) {
				string strId = aKeys[iKey];
				// Any form key that contains the list box ID is taken as the list box. A
				// multi-select posts several values under one key, and each value that matches an
				// item's text reselects that item, skipping the placeholder.
				if (strId.IndexOf(lbApps.ID) != -1) {
					string[] aValues = Request.Form.GetValues(iKey);

					for (int i = 0; i < lbApps.Items.Count; i++) {
						ListItem oItem = lbApps.Items[i];
						if (i != 0) {
							foreach (string strValue in aValues) {
								if (oItem.Text == strValue) {
									oItem.Selected = true;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Counts users from 1 and adds rows only for positions from iStartIndex to iFinishIndex.
		/// Example: a window of 1001 to 2000 renders users 1001 through 2000.
		/// </summary>
		private void PopulateSearchResults(UserCollection oUsers) {
			// The alt text is filled once here. $NAME is filled per row with the encoded name that
			// the confirm dialog shows.
			string strImgAddUser = "<img class='miniButton' src='i/add_off.gif' onmouseover='this.src=imgAdd.src' onmouseout='this.src=imgAddOff.src' alt='$ALT'>".Replace("$ALT", LM.GetString("FindUsers~Button.AddLogon"));
			string strImgDeleteUser = "<img class='miniButton' src='i/delete_off.gif' onmouseover='this.src=imgDelete.src' onmouseout='this.src=imgDeleteOff.src' onclick='return ConfirmDelete(\"$NAME\")' alt='$ALT'>".Replace("$ALT", LM.GetString("FindUsers~Button.DeleteUser"));
			string strImgModifyLogon = "<img class='miniButton' src='i/modify_off.gif' onmouseover='this.src=imgModify.src' onmouseout='this.src=imgModifyOff.src' alt='$ALT'>".Replace("$ALT", LM.GetString("FindUsers~Button.ModifyLogon"));
			string strImgDeleteLogon = "<img class='miniButton' src='i/delete_off.gif' onmouseover='this.src=imgDelete.src' onmouseout='this.src=imgDeleteOff.src' onclick='return ConfirmDelete(\"$NAME\")' alt='$ALT'>".Replace("$ALT", LM.GetString("FindUsers~Button.DeleteLogon"));
			string strImgCancelRequest = "<img class='miniButton' src='i/delete_off.gif' onmouseover='this.src=imgDelete.src' onmouseout='this.src=imgDeleteOff.src' onclick='return ConfirmCancellation(\"$NAME\")' alt='$ALT'>".Replace("$ALT", LM.GetString("FindUsers~Button.CancelRequest"));
			string strEncApp = string.Empty;
			int iCount = 0;
			foreach(User oUser in oUsers) {
				iCount++;
				if ((iCount >= oUsers.iStartIndex) && 
					(iCount <= oUsers.iFinishIndex)) {

					string strEncUser = AdminFrame.EncodeName(oUser.Name);
	
					TableRow tr = new TableRow();
					TableCell tdUserDelete = new TableCell();
					LinkButton lbAddLogon = new LinkButton();
					// Names pass through EncodeName before entering the ID; ProcessPostBack splits
					// the ID on ':' and reverses each part with DecodeName.
					lbAddLogon.ID = "AddLogon:" + strEncUser;
					lbAddLogon.Text = strImgAddUser;
					tdUserDelete.Controls.Add(lbAddLogon);

					LinkButton lbDeleteUser = new LinkButton();
					lbDeleteUser.ID = "DeleteUser:" + strEncUser;
					lbDeleteUser.Text = strImgDeleteUser.Replace("$NAME", strEncUser);
					tdUserDelete.Controls.Add(lbDeleteUser);

          // The link target is URL-encoded and then HTML-escaped; the shown name is HTML-escaped.
          tdUserDelete.Controls.Add(new LiteralControl("<a href='userProfile.aspx?u=$URL' class='pmLink'>$NAME</a>".Replace("$URL", AdminFrame.EscapeHtmlString(Server.UrlEncode(oUser.Name))).Replace("$NAME", AdminFrame.EscapeHtmlString(oUser.Name))));

					tdUserDelete.CssClass = CSS_HLINE;
					tr.Cells.Add(tdUserDelete);
					if (ckLogons.Checked) {
						TableCell tdLogons = new TableCell();
						foreach (DictionaryEntry oEntry in oUser.Logons.GetLogonInstances()) {
							string strAppName = (string)oEntry.Key;
							int iInstances = (int)oEntry.Value;
							bool fEditable = true;
							// Example: "-local-~Foo" becomes "Foo" once the marker and the leading
							// tilde are removed; any text before the marker is dropped too.
							int unmanagedPos = strAppName.IndexOf(STR_LOCAL_APPS);
							if (unmanagedPos != -1) {
								strAppName = strAppName.Substring(unmanagedPos + STR_LOCAL_APPS.Length);
								if (strAppName.StartsWith("~")) {
									strAppName = strAppName.Remove(0, 1);
								}
								fEditable = false;
							} 
							strEncApp = AdminFrame.EncodeName(strAppName);

							LinkButton lbModifyLogon = new LinkButton();
							lbModifyLogon.ID = "ModifyLogon:" + strEncUser + ":" + strEncApp;
							lbModifyLogon.Text = strImgModifyLogon;
							lbModifyLogon.Visible = fEditable;
							tdLogons.Controls.Add(lbModifyLogon);

							LinkButton lbDeleteLogon = new LinkButton();
							// The delete carries the stored application name, marker included.
							lbDeleteLogon.ID = "DeleteLogon:" + strEncUser + ":" + AdminFrame.EncodeName((string)oEntry.Key);
							lbDeleteLogon.Text = strImgDeleteLogon.Replace("$NAME", strEncApp);
							lbDeleteLogon.Visible = true;
							tdLogons.Controls.Add(lbDeleteLogon);

							// A count above one is shown after the name, as in "Foo (3)".
							if (iInstances == 1) {
								tdLogons.Controls.Add(new LiteralControl(AdminFrame.EscapeHtmlString(strAppName) + "<br>"));
							} else {
								tdLogons.Controls.Add(new LiteralControl(AdminFrame.EscapeHtmlString(strAppName) + " (" + iInstances + ")<br>"));
							}
						}
						if (tdLogons.Controls.Count == 0) tdLogons.Text = "-";
						tdLogons.CssClass = CSS_HLINE;
						tr.Cells.Add(tdLogons);
					}
					if (ckInstructions.Checked) {
						TableCell tdInstruct = new TableCell();
						foreach (Instruction oInstruction in oUser.Instructions) {
							// Only pending instructions are listed, each with a cancel button.
							if (oInstruction.Status != VALUE.STATUS_PENDING) continue;

							string strInstruction = "";
							// An empty application name is shown as the delete-all text; otherwise
							// the type is shown followed by the quoted application name.
							if (oInstruction.AppName == "") {
								strInstruction += LM.GetString("FindUsers~DELETEALL");
							} else {
								strInstruction += oInstruction.InstructionType + " \"" + oInstruction.AppName + "\"";
							}
							if (strInstruction == "") strInstruction = "-";
							strEncApp = AdminFrame.EncodeName(oInstruction.AppName);

							LinkButton lbCancelRequest = new LinkButton();
							// The third ID part is the instruction Guid rather than an
							// application, and ProcessPostBack passes it on as CancelRequest's
							// second argument.
							lbCancelRequest.ID = "CancelRequest:" + strEncUser + ":" + oInstruction.Guid.ToString();
							lbCancelRequest.Text = strImgCancelRequest.Replace("$NAME",AdminFrame.EncodeName(strInstruction));
							lbCancelRequest.Visible = true;
							tdInstruct.Controls.Add(lbCancelRequest);
							tdInstruct.Controls.Add(new LiteralControl(AdminFrame.EscapeHtmlString(strInstruction) + "<br>"));
						}
						tdInstruct.CssClass = CSS_HLINE;
						tr.Cells.Add(tdInstruct);
					}
					tblResults.Rows.Add(tr);
				}
			}
		}

		/// <summary>
		/// After each IdSeparator is replaced with ':', the action must sit at index 2, the user at
		/// 3 and the application or Guid at 4. For example, "p:q:DeleteLogon:u:a" gives DeleteLogon
		/// with u and a. IDs with fewer than three parts are ignored.
		/// </summary>
		private void ProcessPostBack(string args) {
			if (args != btSubmit.ID) {
				args = args.Replace(this.IdSeparator, ':');
				string[] strParts = args.Split(':');
				if (strParts.Length < 3) return;

				string strUserId = "";
				if (strParts.Length > 3) strUserId = AdminFrame.DecodeName(strParts[3]);
				string strAppName = "";
				if (strParts.Length > 4) strAppName = AdminFrame.DecodeName(strParts[4]);

				switch (strParts[2]) {
					// A redirect with true ends the response, so only delete, cancel and unmatched
					// actions reach the reload and rerun below.
					case "AddLogon":	if (strParts.Length > 3) Response.Redirect("addLogon.aspx?u=" + Server.UrlEncode(strUserId), true); break;
					case "ModifyLogon": if (strParts.Length > 4) Response.Redirect("modifyLogon.aspx?u=" + Server.UrlEncode(strUserId) + "&a=" + Server.UrlEncode(strAppName), true); break;
					case "DeleteLogon":	if (strParts.Length > 4) DeleteLogon(strUserId, strAppName); break;
					case "DeleteUser":	if (strParts.Length > 3) DeleteUser(strUserId); break;
					case "CancelRequest":
						if (strParts.Length > 4) {
							CancelRequest(strUserId, strAppName);
						}
						break;

					default:			break;
				}

				// Restores the posted filters and reruns the search with null arguments, so the
				// table reflects the action just taken.
				LoadControlState();
				btSubmit_Click(null, null);
			}
		}

		/// <summary>
		/// Column widths: both checkboxes off gives one 550-wide column. Logons only gives 200 and
		/// 350, and instructions only gives 200 and 350. Both on gives 200 and 180, with the
		/// instructions column left unsized.
		/// </summary>
		private void SetupTableHeaders() {
			this.tblResults.Rows.Clear();
			TableRow tr = new TableRow();
			TableCell td = new TableCell();

			if (ckInstructions.Checked == false && ckLogons.Checked == false) {
				td.Width = TABLE_WIDTH;
			} else {
				td.Width = WIDTH_USER;
			}
			td.Text = "<b>" + LM.GetString("FindUsers~Column.UserName") + "</b>";
			tr.Cells.Add(td);

			if (ckLogons.Checked) {
				td = new TableCell();
				if (ckInstructions.Checked) {
					td.Width = WIDTH_LOGON;
				} else {
					td.Width = 350;
				}
				td.Text = "<b>" + LM.GetString("FindUsers~Column.Logons") + "</b>";
				tr.Cells.Add(td);
			}

			if (ckInstructions.Checked) {
				td = new TableCell();
				if (ckLogons.Checked == false) {
					td.Width = 350;
				}
				td.Text = "<b>" + LM.GetString("FindUsers~Column.PendingInstructions") + "</b>";
				tr.Cells.Add(td);
			}

			tblResults.Rows.Add(tr);
		}

		/// <summary>
		/// Hides the whole search form, so any error replaces the page content instead of appearing
		/// next to the form.
		/// </summary>
		private void ShowError(string strError) {
			panelMain.Visible = false;
			panelError.Visible = true;
			labelErrorFullPage.Text = strError;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
			// Handlers are attached on every request, so the buttons' Click events fire during
			// postback event handling, after Page_Load.
			btSubmit.Click += new System.EventHandler(this.btSubmit_Click);
			btNext.Click += new System.EventHandler(this.btNext_Click);
			btPrev.Click += new System.EventHandler(this.btPrev_Click);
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
