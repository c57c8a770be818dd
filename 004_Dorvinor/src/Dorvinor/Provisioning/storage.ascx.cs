/*
 * Edits the storage settings, whose fields depend on the chosen storage type. Page_Load builds the
 * storage type list before loading values, because loading and selection both read that list; it
 * then selects the type and adds the selected type's entries to tableSettings. A first load takes
 * the values from the service and caches them in the session. A postback from the auto-posting
 * type list keeps the cached values plus the new type, and any other postback takes the posted
 * form. Submit validates, converts the selected type's entries, checks one AD conflict, saves with
 * SetSettings and logs off on success.
 */
using System;
using System.Collections;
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
	///		Summary description for storage.
	/// </summary>
	public class storage : System.Web.UI.UserControl
	{
		/// <summary>
		/// Session key for the cached values, shared by the first load and by storage type changes.
		/// </summary>
		private const string KEY_STORAGE_SETTINGS = "STORAGE_SETTINGS";
		private RegistryValueCollection m_oValues = new RegistryValueCollection();
		private RegistryNodeCollection m_oNodes;
		/// <summary>
		/// Rebuilt by InitializeStorageTypeControl on each load. It stays null when the Storage
		/// node has no StorageType entry.
		/// </summary>
		private System.Web.UI.WebControls.ListBox m_oStorageTypeLB;
		protected System.Web.Profile.DefaultProfile Profile { get { return (System.Web.Profile.DefaultProfile)Context.Profile; } }
protected v_GO_PM_Console.Global ApplicationInstance { get { return (v_GO_PM_Console.Global) Context.ApplicationInstance; } }
		protected System.Web.UI.WebControls.Label labelMessage;
		protected System.Web.UI.WebControls.Button btSubmit;
		protected System.Web.UI.WebControls.Table tableSettings;
		protected System.Web.UI.WebControls.Panel panel1;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			Response.CacheControl = "no-cache";
            
			string strError = String.Empty;
			this.btSubmit.Text = LM.GetString("Storage~Button.Submit");
            
			m_oNodes = RegistryUI.GetRegistrySchema( ConsoleLogon.GetLogon(Session), out strError );
			if( m_oNodes == null )
			{
				AdminFrame.ShowError( strError, this.labelMessage );
				this.panel1.Visible = false;
				return;
			}
			InitializeStorageTypeControl();
			LoadRegistryValues();
			SetStorageType();

			// Only the selected type's entries are added beneath the type list. Nothing is added
			// when no type value is found.
			PopulateStorageSettings( m_oValues.FindByEntry(this.GetStorageTypeEntry()) );
		}

		private void btSubmit_Click(object sender, System.EventArgs e)
		{
			string strError = RegistryUI.ValidatePage( m_oNodes, m_oValues );
			if( strError.Length > 0 )
			{
				AdminFrame.ShowError( strError, this.labelMessage );
				return;
			}

			// Conversion covers only the selected type's entries. With no such node the save stops
			// with an error.
			RegistryNode oNode = this.GetSelectedStorageTypeNode();
			if( oNode != null )
			{
				RegistryUI.ConvertHtmlToRegistryDataTypes( oNode.Entries, m_oValues );
			}
			else
			{
				AdminFrame.ShowError( LM.GetString("Storage~Error.SettingStorage"), this.labelMessage );
				return;
			}

			//-- PrependDomain/LocateInUser
			try
			{
				// StorageType is compared with AD case-insensitively. For any other type the two
				// AD values are not read.
				String szStorage = m_oValues.FindByPath("Storage\\StorageType").Value;
				if ( szStorage.ToUpper() == "AD".ToUpper() )
				{
					String szPrependDomain = m_oValues.FindByPath("Storage\\AD\\PrependDomain").Value;
					String szLocateInUser = m_oValues.FindByPath("Storage\\AD\\LocateInUser").Value;
					// PrependDomain and LocateInUser both set to 1 is refused before anything is
					// sent.
					if ( szPrependDomain == "1" && szLocateInUser == "1" )
					{
						AdminFrame.ShowError( LM.GetString("Storage~Error.SettingsConflict"), this.labelMessage );
						return;
					}//if-invalid settings
				}//if-AD storage type
			}
			catch(Exception exp)
			{
				// Any exception raised while reading these values is reported as a missing value.
				AdminFrame.ShowError( LM.GetString("Storage~Error.MissingValue"), this.labelMessage );
				return;
			}
			//--

			strError = String.Empty;
			try
			{
				WebServiceProxy oService = new WebServiceProxy( ConsoleLogon.GetLogon(Session) );
				WebResult oResult = oService.SetSettings( m_oValues );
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
		}

		private void PopulateStorageSettings( RegistryValue oStorageTypeValue )
		{
			if( oStorageTypeValue == null )
			{
				return;
			}

			// The node path is Storage\ plus the type value, so a value of AD selects the node
			// Storage\AD.
			RegistryNode oStorageNode = m_oNodes["Storage\\" + oStorageTypeValue.Value];
			if( oStorageNode == null )
			{
				return;
			}

			foreach( RegistryEntry oEntry in oStorageNode.Entries )
			{
				// Entries whose RegName is Storage\KyeStore are left out of the table.
				if( oEntry.RegName == "Storage\\KyeStore" )
				{
					continue;
				}
				RegistryUI.AddSettingToTable( oEntry, m_oValues.FindByEntry(oEntry), this.tableSettings );
			}
		}

		/// <summary>
		/// Adds the storage type to the table of settings.
		/// Also, sets the private variable m_oStorageTypeLB.
		/// </summary>
		private void InitializeStorageTypeControl()
		{
			RegistryEntry oEntry = GetStorageTypeEntry();
			if( oEntry == null )
			{
				return;
			}

			m_oStorageTypeLB = new ListBox();
			m_oStorageTypeLB.ID = RegistryUI.GetIDFromRegEntry( oEntry );
			m_oStorageTypeLB.AutoPostBack = true;
			// With view state off, the selection is not restored automatically. SetStorageType
			// sets it from the stored or posted value on each load.
			m_oStorageTypeLB.EnableViewState = false;
			m_oStorageTypeLB.Rows = 1;
			m_oStorageTypeLB.Width = Unit.Pixel( RegistryUI.TEXTBOX_WIDTH );

			foreach( DictionaryEntry de in oEntry.Enums )
			{
				string strText = (string) de.Value;
				string strValue = (string) de.Key;
				ListItem item = new ListItem( strText, strValue );
				// The None option goes to the top; the others keep the order of oEntry.Enums.
				if( strValue == "None" )
				{
					m_oStorageTypeLB.Items.Insert( 0, item );
				}
				else
				{
					m_oStorageTypeLB.Items.Add( item );
				}
			}
			
			RegistryUI.AddSettingToTable( oEntry, m_oStorageTypeLB, this.tableSettings );
		}

		private RegistryEntry GetStorageTypeEntry()
		{
			if( m_oNodes == null )
			{
				return null;
			}

			RegistryNode oNode = m_oNodes["Storage"];
			if( oNode == null )
			{
				return null;
			}

			return oNode.Entries["StorageType"];
		}

		private RegistryNode GetSelectedStorageTypeNode()
		{
			RegistryEntry oEntry = GetStorageTypeEntry();
			if( oEntry == null )
			{
				return null;
			}

			RegistryValue oValue = m_oValues.FindByEntry( oEntry );
			if( oValue == null )
			{
				return null;
			}

			return m_oNodes["Storage\\" + oValue.Value];
		}

		private bool IsStorageTypeChanged()
		{
			// The Request indexer finds the posted __EVENTTARGET field. The method is true only
			// when the type list itself raised the postback.
			string strEventTarget = Request["__EVENTTARGET"];
			if( string.IsNullOrEmpty(strEventTarget) == true )
			{
				return false;
			}
			// Reads m_oStorageTypeLB, so InitializeStorageTypeControl must have run first.
			return strEventTarget.Equals(m_oStorageTypeLB.UniqueID);
		}

		private void LoadRegistryValues()
		{
			string		strError = String.Empty;
			string		strInvalidStorage = LM.GetString("WebService~Error.InvalidStorage");

			if( IsPostBack == true )
			{
				// A type change takes every other setting from the session cache, not from the
				// form, and adds only the newly posted storage type.
				if( IsStorageTypeChanged() == true )
				{
					RegistryValueCollection oExtraValues = RegistryUI.GetRegistryValues( Request.Form, ConsoleLogon.GetLogon(Session), out strError );
					if( strError.Length > 0 )
					{
						AdminFrame.ShowError( strError, this.labelMessage );
						return;
					}

					RegistryValue oStorageTypeValue = oExtraValues.FindByEntry( this.GetStorageTypeEntry() );
					// false reuses the cached collection and fetches only when the session has
					// none. Only an error containing the invalid-storage text stops here.
					m_oValues = this.GetRegistryValues( Session, false, out strError );
					if( strError.IndexOf(strInvalidStorage) > -1 )
					{
						AdminFrame.ShowError( strError, this.labelMessage );
						return;
					}
					try
					{
						// An exception from Add is ignored, and the collection stays as loaded.
						m_oValues.Add( oStorageTypeValue );
					}
					catch
					{
					}
				}//if-storage type changed
				else
				{
					// Any other postback, including submit, takes all values from the posted form.
					m_oValues = RegistryUI.GetRegistryValues( Request.Form, ConsoleLogon.GetLogon(Session), out strError );
					if( strError.Length > 0 )
					{
						AdminFrame.ShowError( strError, this.labelMessage );
						return;
					}
				}
			}//if-post back
			else
			{
				// A first load always refetches from the service and replaces the cache. Only an
				// invalid-storage error is shown, and loading continues.
				m_oValues = GetRegistryValues( Session, true, out strError );
				if( strError.IndexOf(strInvalidStorage) > -1 )
				{
					AdminFrame.ShowError( strError, this.labelMessage );
				}
			}
		}

		private void SetStorageType()
		{
			RegistryValue value = m_oValues.FindByEntry( this.GetStorageTypeEntry() );
			if( value == null )
			{
				return;
			}

			if( this.IsStorageTypeChanged() == true )
			{
				foreach( string strName in this.Request.Form.AllKeys )
				{
					if( strName.Equals(m_oStorageTypeLB.UniqueID) == true )
					{
						// On a type change, the posted list value replaces this value object's
						// Value.
						value.Value = Request.Form[strName];
						break;
					}//if
				}//for
			}

			try
			{
				// Setting SelectedValue to a value that is not among the items throws. The empty
				// catch then leaves the list on its default selection.
				m_oStorageTypeLB.SelectedValue = value.Value;
			}
			catch
			{
			}
		}

		private RegistryValueCollection GetRegistryValues( System.Web.SessionState.HttpSessionState Session, bool fRefresh, out string strError )
		{
			strError = string.Empty;
			RegistryValueCollection oValues = Session[KEY_STORAGE_SETTINGS] as RegistryValueCollection;

			// fRefresh forces a fetch; otherwise the service is called only when the session holds
			// no collection. The fetched collection is stored even when strError is set.
			if( fRefresh == true || oValues == null )
			{
				oValues = RegistryUI.GetRegistryValues( ConsoleLogon.GetLogon(Session), out strError );
				Session.Add( KEY_STORAGE_SETTINGS, oValues );
			}

			return oValues;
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
