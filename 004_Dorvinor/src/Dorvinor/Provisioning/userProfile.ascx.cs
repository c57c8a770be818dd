/*
 * Shows one SSO user, named by the u query parameter, with that user's logons and pending
 * instructions. Each row gets modify, delete or cancel links. These links are LinkButtons built at
 * run time, and their IDs pack an action, the encoded user and an encoded application name or
 * instruction Guid. On a postback, Page_Load passes __EVENTTARGET to ProcessPostback, which splits
 * the ID back into those parts and acts on them. Outcomes reload the page, redirect, or swap
 * panelMain for the message panel.
 */
using System;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Dorvinor.Provisioning {
	public class userProfile : System.Web.UI.UserControl {
		
		const string HTML_TABLE = "<table cellspacing=0>";
		const string HTML_END_TABLE = "</table>";
		/// <summary>
		/// $DESC and $DATE are replaced per logon in DisplayUserInfo. Each logon adds one last-used
		/// row and one modified row.
		/// </summary>
		const string HTML_LAST_USED = "<tr><td>$DESC</td><td>$DATE</td></tr>";
		const string HTML_MODIFIED = "<tr><td>$DESC</td><td>$DATE</td></tr>";
		/// <summary>
		/// This spacer row separates the date pairs of several logons grouped under one application
		/// row.
		/// </summary>
		const string HTML_BLANK_ROW = "<tr><td colspan=2>&nbsp;</td></tr>";
		/// <summary>
		/// This marker in a stored application name flags a local application. The text after it,
		/// minus one leading ~, is the shown name, and such logons get no modify link, so
		/// "x-local-~Mail" is shown as "Mail".
		/// </summary>
		protected const string STR_LOCAL_APPS = "-local-";

		protected System.Web.UI.WebControls.Label	labelMessage;
		protected System.Web.UI.WebControls.LinkButton btAddLogon;
		protected System.Web.UI.WebControls.LinkButton btDeleteUser;
		protected System.Web.UI.WebControls.Label labelSSOUser;
		protected System.Web.UI.WebControls.LinkButton btDeleteAllLogons;
		protected System.Web.UI.WebControls.LinkButton btAdvancedDelete;
		protected System.Web.UI.HtmlControls.HtmlTable tableLogons;
		protected System.Web.UI.HtmlControls.HtmlTable tableInstructions;

		// The message switching panel
		protected System.Web.UI.WebControls.Panel panelMain;
		protected System.Web.UI.WebControls.Label labelPageMessage;
		protected System.Web.UI.WebControls.Button btOK;
		protected System.Web.UI.WebControls.Panel panelMessage;

		#region My code to overload properties that I will use in my code in the .aspx
		protected new System.Web.Profile.DefaultProfile Profile
		{
			get { return (System.Web.Profile.DefaultProfile) Context.Profile; }
		}

		protected new v_GO_PM_Console.Global ApplicationInstance
		{
			get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; }
		}
		#endregion

		// Initilize the labels with the proper localization
		private void InitializePage() {
			// This runs first on every request, so a missing or empty u sends the browser to
			// users.aspx before anything else runs.
			string ssoUser = Request.QueryString.Get("u");
			if ((ssoUser == null) || (ssoUser == ""))
			{
				Response.Redirect("users.aspx", true);
				return;
			}
			labelSSOUser.Text = Server.HtmlEncode(ssoUser);

			btAddLogon.Text = "<img class='miniButton' src='i/add_off.gif' onmouseover='this.src=imgAdd.src' onmouseout='this.src=imgAddOff.src' alt='$ALT'>".Replace("$ALT", LM.GetString("FindUsers~Button.AddLogon"));
			btAdvancedDelete.Text = LM.GetString("EditUser~AdvancedDelete");
			btDeleteAllLogons.Text = LM.GetString("EditUser~DeleteAllLogons");
			// The user's encoded name goes into the ConfirmDelete script argument of the image's
			// onclick.
			btDeleteUser.Text = ("<img class='miniButton' src='i/delete_off.gif' onmouseover='this.src=imgDelete.src' onmouseout='this.src=imgDeleteOff.src' onclick='" + "return ConfirmDelete(\"$NAME\")'" + " alt='$ALT'>").Replace("$NAME", AdminFrame.EncodeName(ssoUser)).Replace("$ALT", LM.GetString("FindUsers~Button.DeleteUser"));
			btOK.Text = LM.GetString("EditUser~OK");
		}
		
		protected void Page_Load(object sender, System.EventArgs e) {
			InitializePage();

			// Check for application events
			if (Request.Form["__EVENTTARGET"] != null)
			{
				// DisplayUserInfo is skipped here because ProcessPostback calls it itself unless
				// it redirects.
				ProcessPostback(Request.Form["__EVENTTARGET"]);
				return;
			}

			// Load the user information
			DisplayUserInfo();
		}

		private void btAddLogon_Click(object sender, System.EventArgs e)
		{
			// r=edit makes Cancel on the add page return to this profile.
			string url = "addLogon.aspx?u=" + Server.UrlEncode(Request.QueryString.Get("u")) + "&r=edit";   
			Response.Redirect(url, true);
		}

		private void btAdvancedDelete_Click(object sender, System.EventArgs e)
		{
			string url = "advancedDelete.aspx?u=" + Server.UrlEncode(Request.QueryString["u"]);
			Response.Redirect(url, true);
		}

		private void btDeleteAllLogons_Click(object sender, System.EventArgs e)
		{
			// An empty application name targets all of the user's logons.
			WebResult oResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).DeleteLogon(Request.QueryString["u"], "", "", DateTime.UtcNow);
			if (!oResult.Success)
			{
				string sError = Utils.GetFirstLine(oResult.ErrorMessage);
				ShowMessagePage(sError, true);
				return;
			}
			// Reloading the same URL rebuilds the tables from fresh service data.
			ReloadPage();
		}

		private void btDeleteUser_Click(object sender, System.EventArgs e)
		{
			// Delete the user
			string userId = Request.QueryString.Get("u");
			// Success replaces the page with a confirmation that holds the HTML-encoded user id,
			// and the OK button then goes to users.aspx.
			WebResult oResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).DeleteUser(userId, System.DateTime.UtcNow);
			if (oResult.Success)
				ShowMessagePage(LM.GetString("EditUser~Msg.DeletedUser").Replace("$NAME", Server.HtmlEncode(userId)), false);
			else
				ShowMessagePage(Utils.GetFirstLine(oResult.ErrorMessage), true);
		}

		private void btOK_Click(object sender, System.EventArgs e)
		{
			Response.Redirect("users.aspx", true);
		}
		
		/// <summary> 
		/// Display the user information
		/// </summary>
		private void DisplayUserInfo() {
			// Empty the logons table
			while (tableLogons.Rows.Count > 1)
				tableLogons.Rows.RemoveAt(1);

			// Empty the instruction table
			while (tableInstructions.Rows.Count > 1)
				tableInstructions.Rows.RemoveAt(1);

			// Row 0 of each table is kept as its header. A failed call, or a result that is not
			// exactly one user, returns with only the headers left.
			WebResult res = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).GetUsers(Request.QueryString.Get("u"), false, null, true, true);
			if (!res.Success)
				return;
			UserCollection users = (UserCollection) res.Object;
			if (users.Count != 1)
				return;

			// Display logons
			User user = users[0];
			string encodedUser = AdminFrame.EncodeName(user.Name);
			string encodedLogon = string.Empty;
			// i is also moved forward inside the body when consecutive logons share an application
			// name.
			for (int i = 0; i < user.Logons.Count; i++)
			{
				Logon logon = user.Logons[i];
				// Cell for Modify/Delete links
				string strLocalApp = logon.AppName;
				bool fEditable = true;
				// Local applications are recognised by the marker anywhere in the name, and the
				// shown name is cut down to the text after it.
				int idx = strLocalApp.IndexOf(STR_LOCAL_APPS);
				if (idx != -1) {
					strLocalApp = strLocalApp.Substring(idx + STR_LOCAL_APPS.Length);
					if (strLocalApp.StartsWith("~"))
						strLocalApp = strLocalApp.Remove(0, 1);
					fEditable = false;
				}
				encodedLogon = AdminFrame.EncodeName(strLocalApp);
				System.Web.UI.WebControls.LinkButton linkModify = new LinkButton();
				// ProcessPostback expects the action at the third colon-separated part of the
				// posted target, after two naming-container parts, then the user, then the name.
				// This format holds only if EncodeName output contains neither ':' nor the ID
				// separator.
				linkModify.ID = "ModifyLogon" + ':' + encodedUser + ':' + encodedLogon;
				linkModify.Text = "<img class='miniButton' src='i/modify_off.gif' onmouseover='this.src=imgModify.src' onmouseout='this.src=imgModifyOff.src' alt='$ALT'>".Replace("$NAME", strLocalApp).Replace("$ALT", LM.GetString("FindUsers~Button.ModifyLogon"));
				// Local logons cannot be modified, so their modify link is hidden, but delete
				// always stays visible.
				linkModify.Visible = fEditable;
				System.Web.UI.HtmlControls.HtmlTableCell cellApplicationName = new HtmlTableCell();
				cellApplicationName.Controls.Add(linkModify);

				System.Web.UI.WebControls.LinkButton linkDelete = new LinkButton();
				// The delete carries the stored application name, marker included, not the name shown.
				linkDelete.ID = "DeleteLogon" + ':' + encodedUser + ':' + AdminFrame.EncodeName(logon.AppName);
				// The confirmation prompt shows the encoded display name rather than the stored
				// name.
				linkDelete.Text = ("<img class='miniButton' src='i/delete_off.gif' onmouseover='this.src=imgDelete.src' onmouseout='this.src=imgDeleteOff.src' onclick='" + "return ConfirmDelete(\"$NAME\")'" + " alt='$ALT'>").Replace("$NAME", encodedLogon).Replace("$ALT", LM.GetString("FindUsers~Button.DeleteLogon"));
				linkDelete.Visible = true;
				cellApplicationName.Controls.Add(linkDelete);
				// The application name is written after the two links, HTML-encoded.
				cellApplicationName.Controls.Add(new LiteralControl(Server.HtmlEncode(strLocalApp)));

				System.Web.UI.HtmlControls.HtmlTableRow rowApplication = new HtmlTableRow();
				rowApplication.Cells.Add(cellApplicationName);	

				// Table for LastUsedDate - Modified
				string rowData = HTML_LAST_USED.Replace("$DESC", LM.GetString("EditUser~LastUsed"))
					.Replace("$DATE", GetDateString(logon.LastUsedDate))
					+ HTML_MODIFIED.Replace("$DESC", LM.GetString("EditUser~Modified")).Replace("$DATE", GetDateString(logon.ModifiedDate));
				int j;
				// Logons after i with the same AppName are folded into this row, and the scan
				// stops at the first different name. For [A, A, B], i=0 takes both A entries, i
				// becomes 1, and the loop moves on to B. Equal names that are not next to each
				// other produce separate rows.
				for(j = i + 1 ; j < user.Logons.Count ; j++ )
				{
					Logon loginMulti = user.Logons[j];
					if(logon.AppName != loginMulti.AppName)
						break;

					rowData += HTML_BLANK_ROW
						+ HTML_LAST_USED.Replace("$DESC", LM.GetString("EditUser~LastUsed"))
						.Replace("$DATE", GetDateString(loginMulti.LastUsedDate))
						+ HTML_MODIFIED.Replace("$DESC", LM.GetString("EditUser~Modified")).Replace("$DATE", GetDateString(loginMulti.ModifiedDate));
					i = j;
				}

				System.Web.UI.HtmlControls.HtmlTableCell cellLogonDate = new HtmlTableCell();
				// The date pairs become one nested table set as raw InnerHtml.
				cellLogonDate.InnerHtml = HTML_TABLE + rowData + HTML_END_TABLE;
				rowApplication.Cells.Add(cellLogonDate);
				tableLogons.Rows.Add(rowApplication);
			}

			// Display instructions
			string strCancel = ("<img class='miniButton' src='i/delete_off.gif' onmouseover='this.src=imgDelete.src' onmouseout='this.src=imgDeleteOff.src' onclick='" + "return ConfirmCancellation(\"$NAME\")'" + " alt='$ALT'>").Replace("$ALT", LM.GetString("FindUsers~Button.CancelRequest"));
			// Only pending instructions are listed, and all others are skipped.
			foreach(Instruction inst in user.Instructions)
			{
				if (inst.Status != Resources.VALUE.STATUS_PENDING)
					continue;
				string sItem = "";
				// An empty AppName is shown with the delete-all text. Any other name is shown as
				// the instruction type followed by the quoted application name.
				if (inst.AppName == "")
					sItem = LM.GetString("FindUsers~DELETEALL");
				else
					sItem = inst.InstructionType + " \"" + inst.AppName + "\"";
				System.Web.UI.HtmlControls.HtmlTableCell cellData = new HtmlTableCell();
				encodedLogon = AdminFrame.EncodeName(inst.AppName);
				System.Web.UI.WebControls.LinkButton linkCancel = new LinkButton();
				// The third part of this ID is the instruction Guid, which ProcessPostback hands
				// to CancelRequest as its second argument.
				linkCancel.ID = "CancelRequest" + ':' + encodedUser +':' + inst.Guid.ToString();
				linkCancel.Text = strCancel.Replace("$NAME", AdminFrame.EncodeName(sItem));
				linkCancel.Visible = true;
				cellData.Controls.Add(linkCancel);
				// show instruction info
				cellData.Controls.Add(new LiteralControl(Server.HtmlEncode(sItem) + "<br>" + 
					LM.GetString("EditUser~CreateTime").Replace("$DATE", GetDateString(inst.CreateDate)) + "<br>" +
					LM.GetString("EditUser~ExecuteTime").Replace("$DATE", GetDateString(inst.ExecuteDate)) + "<br>"));

				System.Web.UI.HtmlControls.HtmlTableRow rowData = new HtmlTableRow();
				rowData.Cells.Add(cellData);			
				tableInstructions.Rows.Add(rowData);
			}
		}

		/// <summary>
		/// The UTC value is converted to the server process's local time and formatted as short
		/// date and short time joined by a space.
		/// </summary>
		private string GetDateString(DateTime dtUtc)
		{
			DateTime dt = dtUtc.ToLocalTime();
			return dt.ToShortDateString() + ' ' + dt.ToShortTimeString();
		}

		private void ProcessPostback(string arg) {
			// The ID separator is turned into ':' so one Split breaks apart both the naming
			// containers and the ID's own parts. With '$', "a$b$DeleteLogon:u:x" gives [a, b,
			// DeleteLogon, u, x].
			arg = arg.Replace(this.IdSeparator, ':');
			// Extract parameters
			string[] args = arg.Split(':');
			string user = string.Empty;
			// Parts that are missing leave user and application empty, and every action below also
			// requires five parts.
			if (args.Length > 3)
				user = AdminFrame.DecodeName(args[3]);
			string application = string.Empty;
			if (args.Length > 4)
				application = AdminFrame.DecodeName(args[4]);
			if (args.Length > 2)
			{
				WebResult oResult;
				switch (args[2]) {
					// The delete uses the stored application name from the link ID, so a local
					// logon is deleted under its full name.
					case "DeleteLogon":
						if (args.Length > 4)
						{
							oResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).DeleteLogon(user, application, "", DateTime.UtcNow);
							if (!oResult.Success)
							{
								ShowMessagePage(Utils.GetFirstLine(oResult.ErrorMessage), true);
								// After an error the switch is left and the tables are still
								// rebuilt below, hidden behind the message panel.
								break;
							}
							ReloadPage();
						}
						break;
					case "ModifyLogon":
						if (args.Length > 4)
						{
							string url1 = "modifyLogon.aspx?u=" + Server.UrlEncode(user) + "&";
							string url2 = "a=" + Server.UrlEncode(application) + "&r=edit";
							// r=edit makes ModifyLogon's Cancel return to this profile.
							Response.Redirect(url1 + url2, true);
						}
						break;
					case "CancelRequest":
						if (args.Length > 4)
							CancelRequest(user, application);
						break;
				}
			}
			// This is reached for unknown actions, failed deletes and cancels. Successful deletes
			// and modify links redirect before it.
			DisplayUserInfo();
		}

		private void CancelRequest(string strUserId, string strGuid)
		{
			// A failure shows the message page. On success nothing is shown here, and the caller
			// rebuilds the tables.
			WebResult oResult = new WebServiceProxy(ConsoleLogon.GetLogon(Session)).CancelRequest(strUserId, strGuid, DateTime.UtcNow);
			if (!oResult.Success)
				ShowMessagePage(Utils.GetFirstLine(oResult.ErrorMessage), true);
		}

		private void ReloadPage()
		{
			// PathAndQuery keeps the u parameter, so the same user is shown again through a fresh
			// GET request.
			Response.Redirect(Request.Url.PathAndQuery, true);
		}

		/// <summary>
		/// The text is set as label content. Only errors turn it red, and other messages keep the
		/// label's existing colour.
		/// </summary>
		private void ShowMessagePage(string message, bool isError) {
			panelMain.Visible = false;
			panelMessage.Visible = true;
			labelPageMessage.Text = message;
			if (isError) {
				labelPageMessage.ForeColor = System.Drawing.Color.Red;
			}
		}

		#region Override OnInit
		/// <summary>
		/// Click handlers are attached after base.OnInit, when the declared buttons exist.
		/// </summary>
		protected override void OnInit(EventArgs e) {
			InitializeComponent();
			base.OnInit(e);
			btAddLogon.Click += new System.EventHandler(this.btAddLogon_Click);
			btDeleteAllLogons.Click += new System.EventHandler(this.btDeleteAllLogons_Click);
			btAdvancedDelete.Click += new System.EventHandler(this.btAdvancedDelete_Click);
			btDeleteUser.Click += new System.EventHandler(this.btDeleteUser_Click);
			btOK.Click += new System.EventHandler(this.btOK_Click);
		}
		
		private void InitializeComponent() {
		}
		#endregion

	}
}
