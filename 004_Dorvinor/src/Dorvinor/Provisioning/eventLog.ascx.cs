/*
 * Shows a filtered event log as an HTML table, or exports it as CSV. Page_Load fills the captions
 * and the event-type list. On a first request it registers a hidden __EVENTTARGET holding the view
 * button's ID; on a post it passes the posted target to ProcessPostBack, which may redirect to the
 * status request page and otherwise reruns the view. Both buttons read the From and To boxes as
 * local dates converted to UTC, combine the selected event types and call GetEventLog on the web
 * service. Errors go to labelMessage through ShowError.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning
{
	/// <summary>
	///		Summary description for eventLog.
	/// </summary>
	public class eventLog : System.Web.UI.UserControl
	{
		private const string BG_COLOR = "#E5EBFF";
		private const string INPUT_DATE_FORMAT = "MM/dd/yyyy";
		/// <summary>
		/// 86400 seconds; GetEndDate adds one second less than this to reach the last second of the
		/// To day.
		/// </summary>
		private const int SECONDS_IN_DAY = 60 * 60 * 24;

		protected System.Web.Profile.DefaultProfile Profile { get { return (System.Web.Profile.DefaultProfile)Context.Profile; } }
protected v_GO_PM_Console.Global ApplicationInstance { get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; } }
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.TextBox txtFromDate;
		protected System.Web.UI.WebControls.TextBox txtToDate;
		protected System.Web.UI.WebControls.ListBox lbEventTypes;
		protected System.Web.UI.WebControls.Button btSubmit;
		protected System.Web.UI.WebControls.Button btExportLog;
		protected System.Web.UI.WebControls.Table tableResults;
		protected System.Web.UI.WebControls.Panel panelResults;

		private void InitializePage()
		{
			this.btSubmit.Text = LM.GetString("EventLog~Button.ViewLog");
			this.btExportLog.Text = LM.GetString("EventLog~Button.ExportLog");

			// Items are added only while the list is empty, so a postback that already brings them
			// back does not duplicate them. Only five types are offered here, although
			// GetEventTypeString has captions for more.
			if( this.lbEventTypes.Items.Count == 0 )
			{
				this.lbEventTypes.Items.Add( new ListItem(LM.GetString("EventLog~Event.AddLogon"), ((int)EventLog.EventType.AddLogon).ToString()) );
				this.lbEventTypes.Items.Add( new ListItem(LM.GetString("EventLog~Event.ModifyLogon"), ((int)EventLog.EventType.ModifyLogon).ToString()) );
				this.lbEventTypes.Items.Add( new ListItem(LM.GetString("EventLog~Event.DeleteLogon"), ((int)EventLog.EventType.DeleteLogon).ToString()) );
				this.lbEventTypes.Items.Add( new ListItem(LM.GetString("EventLog~Event.DeleteUser"), ((int)EventLog.EventType.DeleteUser).ToString()) );
				this.lbEventTypes.Items.Add( new ListItem(LM.GetString("EventLog~Event.CancelRequest"), ((int)EventLog.EventType.CancelRequest).ToString()) );
			}
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			this.InitializePage();

			// A GET request has no form fields, so this is null on a first load. A post made
			// through the client postback script, as the status link buttons use, carries the
			// target's UniqueID.
			string strEventTarget = Request.Form.Get( "__EVENTTARGET" );
			if( strEventTarget != null )
			{
				this.ProcessPostBack( strEventTarget );
			}
			else
			{
				// The next post then carries the view button's ID by default, so ProcessPostBack
				// treats it as a view request and reloads the log.
				Page.ClientScript.RegisterHiddenField( "__EVENTTARGET", btSubmit.ID );
			}
		}

		/// <summary>
		/// Clears the old message, checks both dates, fetches the log and rebuilds the table.
		/// ProcessPostBack also calls it with null arguments, which it never reads.
		/// </summary>
		private void btSubmit_Click(object sender, System.EventArgs e)
		{
			this.labelMessage.Visible = false;
			this.labelMessage.Text = String.Empty;

			DateTime dtFrom;
			try
			{
				dtFrom = this.GetStartDate();
			}
			catch
			{
				this.ShowError( LM.GetString("EventLog~Error.InvalidStartDate") );
				return;
			}

			DateTime dtTo;
			try
			{
				dtTo = this.GetEndDate();
			}
			catch
			{
				this.ShowError( LM.GetString("EventLog~Error.InvalidEndDate") );
				return;
			}

			// Both values are already UTC, so a From later than To is rejected before the service
			// is called.
			if( dtFrom.CompareTo(dtTo) > 0 )
			{
				this.ShowError( LM.GetString("EventLog~Error.InvalidDates") );
				return;
			}

			// call the web service method and append each item to table
			WebServiceProxy oService = new WebServiceProxy( ConsoleLogon.GetLogon(Session) );
			// The type argument is the OR of all selected items, or 0 when none are selected.
			WebResult oResult = oService.GetEventLog( dtFrom, dtTo, this.GetEventType() );
			if( oResult.Success == false )
			{
				this.ShowError( Utils.GetFirstLine(oResult.ErrorMessage) );
				return;
			}

			this.PopulateResultTable( (LogItemCollection) oResult.Object );
		}

		/// <summary>
		/// Unlike btSubmit_Click, the start is not checked against the end.
		/// </summary>
		private void btExportLog_Click(object sender, System.EventArgs e)
		{
			this.labelMessage.Visible = false;
			this.labelMessage.Text = String.Empty;

			DateTime dtFrom;
			try
			{
				dtFrom = this.GetStartDate();
			}
			catch
			{
				this.ShowError( LM.GetString("EventLog~Error.InvalidStartDate") );
				return;
			}

			DateTime dtTo;
			try
			{
				dtTo = this.GetEndDate();
			}
			catch
			{
				this.ShowError( LM.GetString("EventLog~Error.InvalidEndDate") );
				return;
			}

			WebServiceProxy oService = new WebServiceProxy( ConsoleLogon.GetLogon(Session) );
			WebResult oResult = oService.GetEventLog( dtFrom, dtTo, this.GetEventType() );
			if( oResult.Success == false )
			{
				this.ShowError( Utils.GetFirstLine(oResult.ErrorMessage) );
				return;
			}

			// Clearing the headers and the buffer drops any page output, so only the CSV is sent.
			// Response.End then stops the page so that no HTML follows the rows.
			Response.ClearHeaders();
			Response.Clear();
			Response.AppendHeader( "content-type", "text/csv" );
			Response.AppendHeader( "content-disposition", "inline; filename=eventLog.csv" );

			Response.Write( "TimeStamp,EventType,User,Application,Execute Date,Provisioning Agent" );
			Response.Write( Environment.NewLine );

			LogItemCollection oLogItems = (LogItemCollection) oResult.Object;
			foreach( LogItem oItem in oLogItems )
			{
				this.ExportEntry( oItem );
			}

			Response.End();
		}

		private void PopulateResultTable( LogItemCollection oLogItems )
		{
			this.panelResults.Visible = true;

			string		strUser = String.Empty;
			string		strGuid = String.Empty;
			// The first three markup rows are kept as headers and the last two as footers, so the
			// markup table needs at least five rows.
			TableRow[] aRows = new TableRow[] { 
				                                 this.tableResults.Rows[0], 
												 this.tableResults.Rows[1],
												 this.tableResults.Rows[2]
											 };
			TableRow[] aRestRows = new TableRow[] {
													this.tableResults.Rows[this.tableResults.Rows.Count-2],
													this.tableResults.Rows[this.tableResults.Rows.Count-1]
												  };

			// Only the rows between header and footer are removed: Mono's TableRowCollection does
			// not take back a row once cleared.
			while( this.tableResults.Rows.Count > aRows.Length + aRestRows.Length )
				this.tableResults.Rows.RemoveAt( aRows.Length );

			// The band flag flips whenever the day changes, so rows of one day share a background
			// and consecutive days alternate. Because it starts at true, the first day's rows stay
			// uncoloured whenever that day's number differs from VALUE.NO_DATE's.
			bool fAlternaing = true;
			DateTime dtLastDay = VALUE.NO_DATE;

			// add the table rows
			foreach( LogItem oEntry in oLogItems )
			{
				bool fIsStatus = this.GetIsStatus( oEntry.EventType );
				TableRow row = new TableRow();

				// Only DayOfYear is compared. Days 100, 100, 101 give two uncoloured rows and then
				// a coloured one, and the same day number in two different years counts as one
				// day.
				if( dtLastDay.DayOfYear != oEntry.TimeStamp.DayOfYear )
				{
					dtLastDay = oEntry.TimeStamp;
					fAlternaing = !fAlternaing;
				}

				if( fAlternaing )
				{
					row.BackColor = Color.FromName( BG_COLOR );
				}

				this.AddCellToRow( GetDateString(oEntry.TimeStamp, true), row );
				
				// The encoded user becomes part of the button ID, and ProcessPostBack reverses it
				// with DecodeName.
				strUser = AdminFrame.EncodeName(oEntry.User);
				strGuid = oEntry.CommandGuid;
				this.AddCellWithButtonToRow( GetEventTypeString(oEntry.EventType), row, strUser, strGuid, fIsStatus );

				// Text is HTML-encoded here because AddCellToRow puts it into the cell as it is.
				// That is also how the date strings can carry a <br /> tag.
				this.AddCellToRow( HttpUtility.HtmlEncode(oEntry.User), row );
				this.AddCellToRow( HttpUtility.HtmlEncode(oEntry.Application), row );
				if( oEntry.ExecuteDate != VALUE.NO_DATE )
				{
					this.AddCellToRow( this.GetDateString(oEntry.ExecuteDate, true), row );
				}
				else
				{
					this.AddCellToRow( "", row );
				}

				this.tableResults.Rows.AddAt( this.tableResults.Rows.Count - aRestRows.Length, row );
			}
		}

		/// <summary>
		/// Any target other than the view button is read as a status button's UniqueID. When the
		/// separator is $, a target such as A$B$StatusRequest:user:guid becomes five ':'-separated
		/// parts. The kind is at index 2, the encoded user at 3 and the GUID at 4, so exactly two
		/// naming-container prefixes are expected.
		/// </summary>
		private void ProcessPostBack( string args )
		{
			if( args != btSubmit.ID )
			{
				args = args.Replace( IdSeparator, ':' );
				string[] aArgs = args.Split( ':' );

				// Fewer than three parts cannot name a kind, so the method returns without
				// reloading the log.
				if( aArgs.Length < 3 )
				{
					return;
				}

				string strUser = "";
				if( aArgs.Length > 3 )
				{
					strUser = AdminFrame.DecodeName( aArgs[3] );
				}

				string strGuid = "";
				if( aArgs.Length > 4 )
				{
					strGuid = AdminFrame.DecodeName( aArgs[4] );
				}
				
				switch( aArgs[2] )
				{
					case "StatusRequest":
					{
						if( aArgs.Length > 4 )
						{
							// The redirect needs both the user and the GUID. Redirect with true
							// ends the response, so the reload below does not run.
							Response.Redirect( "statusRequest.aspx?u=" + Server.UrlEncode(strUser) + "&guid=" + Server.UrlEncode(strGuid), true );
						}
					}
					break;
				}
			}

			// Reached for the view button and for any target that did not redirect, so the table
			// is rebuilt from the current filter boxes.
			this.btSubmit_Click( null, null );
		}

		private void AddCellToRow( string text, TableRow row )
		{
			TableCell cell = new TableCell();
			
			if( text != "" )
			{
				cell.Text = text;
			}
			else
			{
				cell.Text = "-";
			}

			row.Cells.Add( cell );
		}

		private void AddCellWithButtonToRow( string text, TableRow row, string user, string guid, bool visible )
		{
			TableCell cell = new TableCell();

			string strStatusReq = "<img class='miniButton' src='i/status_request_off.gif' onmouseover='this.src=imgStatusReq.src' onmouseout='this.src=imgStatusReqOff.src' alt='$ALT'>".Replace( "$ALT", LM.GetString("EventLog~Button.StatusRequest") );
			if( text != "" )
			{
				LinkButton button = new LinkButton();
				// ProcessPostBack later splits this ID on ':', so a ':' inside the user or the
				// GUID would shift the parts it reads.
				button.ID = "StatusRequest" + ":" + user + ":" + guid;
				button.Text = strStatusReq;
				// A hidden button is not rendered, but the caption literal is still shown.
				button.Visible = visible;
				cell.Controls.Add( button );
				cell.Controls.Add( new LiteralControl(text) );
			}
			else
			{
				cell.Text = "-";
			}

			row.Cells.Add( cell );
		}

		private void ExportEntry( LogItem oItem )
		{
			// The 'Z' is literal pattern text. The stored time is written unconverted, while the
			// table shows local time.
			string strTimeStamp = oItem.TimeStamp.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss'Z'" );
			string strEventType = oItem.EventType.ToString();
			// Unlike the table, an execute date equal to VALUE.NO_DATE is still formatted and
			// written rather than left blank.
			string strExecuteDate = oItem.ExecuteDate.ToString( "yyyy'-'MM'-'dd HH':'mm':'ss'Z'" );

			this.Response.Write( strTimeStamp + "," + strEventType + "," + oItem.User + "," + oItem.Application + "," + strExecuteDate + "," + oItem.ProvisioningAgent );
			this.Response.Write( Environment.NewLine );
		}

		private string GetDateString( DateTime oUtc, bool fBreak )
		{
			string strSpace = (fBreak) ? "<br />" : " ";
			DateTime dtLocal = oUtc.ToLocalTime();

			return string.Format( "{0}{1}{2}", dtLocal.ToShortDateString(), strSpace, dtLocal.ToShortTimeString() );
		}

		private DateTime GetEndDate()
		{
			if( txtToDate.Text.Trim().Length == 0 )
			{
				return VALUE.NO_DATE;
			}

			DateTime dt = DateTime.ParseExact( txtToDate.Text, INPUT_DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture );
			// Adding 86399 seconds moves midnight of the given day to 23:59:59, so the whole To
			// day is included.
			dt = dt.AddSeconds( SECONDS_IN_DAY - 1 );

			// The parsed value has no kind, so ToUniversalTime treats it as server local time.
			return dt.ToUniversalTime();
		}

		private DateTime GetStartDate()
		{
			if( txtFromDate.Text.Trim().Length == 0 )
			{
				return VALUE.NO_DATE;
			}

			return DateTime.ParseExact( txtFromDate.Text, INPUT_DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture ).ToUniversalTime();
		}

		private EventLog.EventType GetEventType()
		{
			// Starts at 0 and ORs in each selected item's integer. A value that fails to parse is
			// skipped.
			EventLog.EventType type = 0;
			foreach( ListItem item in this.lbEventTypes.Items )
			{
				if( item.Selected == true )
				{
					try
					{
						type |= (EventLog.EventType) int.Parse( item.Value );
					}
					catch
					{
					}
				}
			}

			return type;
		}

		private string GetEventTypeString( EventLog.EventType type )
		{
			switch( type )
			{
				case EventLog.EventType.Unknown:
					return string.Empty;
				case EventLog.EventType.AddLogon:
					return LM.GetString("EventLog~Event.AddLogon");
				case EventLog.EventType.ModifyLogon:
					return LM.GetString("EventLog~Event.ModifyLogon");
				case EventLog.EventType.DeleteLogon:
					return LM.GetString("EventLog~Event.DeleteLogon");
				case EventLog.EventType.DeleteUser:
					return LM.GetString("EventLog~Event.DeleteUser");
				case EventLog.EventType.CancelRequest:
					return LM.GetString("EventLog~Event.CancelRequest");
				case EventLog.EventType.StatusRequest:
					return LM.GetString("EventLog~Event.StatusRequest");
				case EventLog.EventType.GetRequestNonStorage:
					return LM.GetString("EventLog~Event.GetRequestNonStorage");
				case EventLog.EventType.SetRequestNonStorage:
					return LM.GetString("EventLog~Event.SetRequestNonStorage");
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// True only for AddLogon, ModifyLogon and DeleteLogon, the rows whose status button is
		/// visible.
		/// </summary>
		private bool GetIsStatus( EventLog.EventType type )
		{
			switch( type )
			{
				case EventLog.EventType.AddLogon:
				case EventLog.EventType.ModifyLogon:
				case EventLog.EventType.DeleteLogon:
					return true;
				case EventLog.EventType.Unknown:
				case EventLog.EventType.DeleteUser:
				case EventLog.EventType.CancelRequest:
				case EventLog.EventType.StatusRequest:
				default:
					return false;
			}
		}

		/// <summary>
		/// Hiding panelResults keeps an earlier table from showing beneath the error.
		/// </summary>
		private void ShowError( string msg )
		{
			this.labelMessage.Text = msg;
			this.labelMessage.Visible = true;
			this.panelResults.Visible = false;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
			btSubmit.Click += new EventHandler(btSubmit_Click);
			btExportLog.Click += new EventHandler(btExportLog_Click);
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
