/*
 * Edits the EventLog branch of the registry settings. On every request it fetches the schema,
 * reads the posted values when the schema has an EventLog node, and adds one control per entry to
 * tableSettings, setting the DB type list from the DBType value. On submit it adds the list's
 * selection to those values, validates the page, converts the EventLog entries to registry types
 * and sends everything with SetSettings. A successful save logs the console session off.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Dorvinor.Provisioning.Resources;

namespace Dorvinor.Provisioning
{
	/// <summary>
	///		Summary description for eventLogSettings.
	/// </summary>
	public class eventLogSettings : System.Web.UI.UserControl
	{
		protected System.Web.Profile.DefaultProfile Profile { get { return (System.Web.Profile.DefaultProfile)Context.Profile; } }
protected v_GO_PM_Console.Global ApplicationInstance { get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; } }
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.Label labelDbType;
		protected System.Web.UI.WebControls.DropDownList comboDbType;
		protected System.Web.UI.WebControls.Button btSubmit;
		protected System.Web.UI.WebControls.Table tableSettings;
		protected System.Web.UI.WebControls.Panel panel1;
    
		/// <summary>
		/// Starts empty so that FindByEntry works when nothing is loaded. Page_Load replaces it
		/// with the posted values, which btSubmit_Click then saves.
		/// </summary>
		private RegistryValueCollection m_oValues = new RegistryValueCollection();
		private RegistryNodeCollection m_oNodes;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			string strError = String.Empty;
			this.btSubmit.Text = LM.GetString("Storage~Button.Submit");
			this.comboDbType.Attributes.Add( "onchange", "changeServerLabel();" );
            
			// The schema is fetched on every request, postbacks included, and the settings
			// controls are rebuilt from it each time.
			this.m_oNodes = RegistryUI.GetRegistrySchema( ConsoleLogon.GetLogon(this.Session), out strError );
			if( this.m_oNodes == null )
			{
				AdminFrame.ShowError( LM.GetString("Storage~Error.LoadSchema"), this.labelMessage );
				this.panel1.Visible = false;
				return;
			}
			// Values are read from the posted form only when the schema has an EventLog node, so
			// m_oValues stays empty otherwise.
			RegistryNode el = m_oNodes["EventLog"];
			if( el != null )
			{
				this.m_oValues = RegistryUI.GetRegistryValues( this.Request.Form, ConsoleLogon.GetLogon(this.Session), out strError );
			}

			// strError can come from either call. An error containing the localised
			// invalid-storage text gets a Warning prefix but is shown the same way.
			if( strError.Length > 0 )
			{
				string strInvalidStorage = LM.GetString("WebService~Error.InvalidStorage");
				if( strError.IndexOf(strInvalidStorage) != -1 )
				{
					strError = LM.GetString("WebService~Warning") + "! " + strError;
				}
				AdminFrame.ShowError( strError, this.labelMessage );
			}

			this.PopulateSettingsTable();
		}

		private void PopulateSettingsTable()
		{
			RegistryNode eventLogNode = this.m_oNodes["EventLog"];
			if( eventLogNode == null )
			{
				return;
			}

			// populate the table
			foreach( RegistryEntry oEntry in eventLogNode.Entries )
			{
				// Each entry gets its control together with its matching value, or with none when
				// FindByEntry finds nothing.
				RegistryUI.AddSettingToTable( oEntry, m_oValues.FindByEntry(oEntry), this.tableSettings );
			}
			{
				// comboDbType is a separate control, so its selection is restored here from the
				// DBType value.
				RegistryValue dbtype = m_oValues.FindByEntry(eventLogNode.Entries["DBType"]);
				if (dbtype != null)
				{
					this.comboDbType.SelectedValue = dbtype.Value;
				}
			}
		}

		private void btSubmit_Click(object sender, System.EventArgs e)
		{
			// Page_Load has already run, so m_oValues holds the posted values. The list's
			// selection is added under EventLog\DBType before validation.
			RegistryValue dbTypeValue = new RegistryValue("EventLog\\DBType", this.comboDbType.SelectedValue);
			m_oValues.Add(dbTypeValue);
			string strError = RegistryUI.ValidatePage( m_oNodes, m_oValues );
			if( strError.Length > 0 )
			{
				AdminFrame.ShowError( strError, this.labelMessage );
				return;
			}
            
			RegistryNode oNode = this.m_oNodes["EventLog"];
			if( oNode == null )
			{
				return;
			}
			// Only the entries under EventLog are converted from their HTML form to registry data
			// types.
			RegistryUI.ConvertHtmlToRegistryDataTypes( oNode.Entries, m_oValues );
            
			strError = String.Empty;
			try
			{
				WebServiceProxy oService = new WebServiceProxy( ConsoleLogon.GetLogon(this.Session) );
				WebResult oResult = oService.SetSettings( this.m_oValues );
				if( oResult.Success == false )
				{
					strError = Utils.GetFirstLine( oResult.ErrorMessage );
				}
			}
			catch( Exception ex )
			{
				strError = Utils.GetMessage( ex );
			}
            
			if( strError.Length == 0 )
			{
				this.labelMessage.ForeColor = Color.Maroon;
				this.labelMessage.Text = LM.GetString("Storage~SuccessfulSave");
				ConsoleLogon.Logoff( this.Session );
			}
			else
			{
				AdminFrame.ShowError( strError, this.labelMessage );
			}

			if( strError.Length == 0 )
			{
				this.labelMessage.ForeColor = Color.Maroon;
				this.labelMessage.Text = LM.GetString("Storage~SuccessfulSave");
			}
			else
			{
				AdminFrame.ShowError( strError, this.labelMessage );
			}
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
