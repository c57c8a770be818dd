/*
 * Date-picker popup page. The "selected" query value sets the highlighted today's date. Picking a
 * date writes a script that passes the escaped "tag" query value and the date to the opener's
 * controlCallback, then closes the window.
 */
namespace ManagementClient
{
	using System;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// Summary description for calendar.
	/// </summary>
	public class calendar : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Calendar oCalendar;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		protected System.Web.Profile.DefaultProfile Profile
		{
			get
			{
				return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
			}
		}

		protected v_GO_PM_Console.Global ApplicationInstance
		{
			get
			{
				return ((v_GO_PM_Console.Global)(this.Context.ApplicationInstance));
			}
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Put user code to initialize the page here
			try
			{
				// A missing or unparseable "selected" value makes Parse throw; the catch leaves
				// the calendar's default date in place.
				oCalendar.TodaysDate = System.DateTime.Parse(Request.QueryString["selected"]);
			}
			catch
			{

			}
		}

		private void Calendar_SelectionChanged(object o, System.EventArgs e)
		{
			// The invariant culture keeps the MM/dd/yyyy output identical whatever the server's
			// culture is.
			Response.Write("<script>window.opener.controlCallback('"+EncodeJsString(Request.QueryString["tag"])+"','"+oCalendar.SelectedDate.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)+"');window.close();</script>");
		} 

		private static string EncodeJsString(string value)
		{
			if(value == null)
			{
				return string.Empty;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
			foreach(char c in value)
			{
				if((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ' ' || c == '.' || c == '-' || c == '_')
				{
					sb.Append(c);
				}
				else
				{
					sb.AppendFormat("\\u{0:x4}", (int)c);
				}
			}
			return sb.ToString();
		}

		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{            
			this.oCalendar.SelectionChanged += new System.EventHandler(this.Calendar_SelectionChanged);
		}
	}
}
