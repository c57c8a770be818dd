/*
 * Holds shared constants for the console pages. These are HTML fragments for small image buttons
 * and a user link, the placeholder tokens those fragments contain, page addresses, groups of short
 * strings, command names with a ':' separator, and index values. Each constant holder is abstract
 * with a protected constructor, so it cannot be created directly. The region at the end defines
 * Application, a plain record of per-application flags, and ApplicationCollection, an
 * ArrayList-backed list that finds entries by name and sorts itself by name.
 */
using System;
using System.Collections;

namespace Dorvinor.Provisioning
{
	public abstract class HTML
	{
		public const string BOLD						= "<b>";
		public const string ENDBOLD						= "</b>";
		public const string NEWLINE						= "<br>";

		/// <summary>
		/// The $ALT and $NAME placeholders here are spelled exactly as TOKEN.ALT and TOKEN.NAME, so
		/// the two must change together.
		/// </summary>
		public const string ADD_BUTTON					=	"<img class='miniButton' src='i/add_off.gif'" +
															" onmouseover='this.src=imgAdd.src'" +
															" onmouseout='this.src=imgAddOff.src'" +
															" alt='$ALT'>";

		public const string DELETE_BUTTON				=	"<img class='miniButton' src='i/delete_off.gif'" +
															" onmouseover='this.src=imgDelete.src'" +
															" onmouseout='this.src=imgDeleteOff.src'" +
															" onclick='return ConfirmDelete(\"$NAME\")'" +
															" alt='$ALT'>";

		public const string MODIFY_BUTTON				=	"<img class='miniButton' src='i/modify_off.gif'" +
															" onmouseover='this.src=imgModify.src'" +
															" onmouseout='this.src=imgModifyOff.src'" +
															" alt='$ALT'>";

		public const string CANCEL_REQUEST_BUTTON		=	"<img class='miniButton' src='i/delete_off.gif'" +
															" onmouseover='this.src=imgDelete.src'" +
															" onmouseout='this.src=imgDeleteOff.src'" +
															" onclick='return ConfirmCancellation(\"$NAME\")'" +
															" alt='$ALT'>";

		/// <summary>
		/// $NAME appears twice, once as the u= value and once as the link text, and the page named
		/// here is the same as URL.EDIT_USER.
		/// </summary>
		public const string EDIT_USER					=	"<a href='userProfile.aspx?u=$NAME' class='pmLink'>$NAME</a>";

		public const string STATUS_BUTTON				=	"<img class='miniButton' src='i/status_request_off.gif'" +
															" onmouseover='this.src=imgStatusReq.src'" +
															" onmouseout='this.src=imgStatusReqOff.src'" +
															" alt='$ALT'>";

		protected HTML()
		{

		}
	}

	public	abstract	class	TOKEN
	{
		public const string ALT							= "$ALT";
		public const string DATE						= "$DATE";
		public const string DESC						= "$DESC";
		public const string NAME						= "$NAME";

		protected	TOKEN()	{}
	}

	public abstract	class	URL
	{
		/// <summary>
		/// Values ending in "?u=" are prefixes waiting for a value, and that parameter name equals
		/// QS.SSO_USER.
		/// </summary>
		public const string ADD_LOGON					= "addLogon.aspx?u=";
		public const string ADD_USER					= "addNewUser.aspx?u=";
		public const string ADVANCED_DELETE				= "advancedDelete.aspx?u=";
		public const string EDIT_USER					= "userProfile.aspx?u=";
		public const string MANAGE_USERS				= "users.aspx";
		public const string MODIFY_LOGON				= "modifyLogon.aspx?u=";
		public const string STATUS_REQUEST				= "statusRequest.aspx?u=";
		public const string EVENT_LOG					= "eventLog.aspx";

		protected URL() {}
	}

	public abstract		class	QS
	{
		public const string APPLICATION					= "a";
		public const string SSO_USER					= "u";
		public const string SEPARATOR					= "&";
		public const string EQUAL						= "=";

		public const string RETURN_LOCATION				= "r";
		public const string RET_EDIT_USER				= "edit";
		public const string RET_ADD_USER				= "add";

		public const string GUID						= "guid";

		protected QS(){}
	}

	public abstract class CMD
	{
		public const string ADD_LOGON					= "AddLogon";
		public const string DELETE_LOGON				= "DeleteLogon";
		public const string DELETE_USER					= "DeleteUser";
		public const string MODIFY_LOGON				= "ModifyLogon";
		public const string CANCEL_REQUEST				= "CancelRequest";
		public const string STATUS_REQUEST				= "StatusRequest";
		public const char	SEPARATOR					= ':';

		protected CMD(){}
	}

	public abstract class IDX
	{
		public const int CMD							= 2;
		public const int USER							= 3;
		public const int PARAM1							= 4;

		protected IDX() {}
	}

	#region PreferenceAPI
	/// <summary>
	/// These are public fields with no initializers, so Name starts null, the flags start false and
	/// PassKeyType starts at 0.
	/// </summary>
	public	class	Application
	{
		public	string	Name;
		public	bool	HasUserId;
		public	bool	HasPassword;
		public	bool	HasThirdField;
		public	bool	HasFourthField;
		public	bool	IsSecurID;
		public	int		PassKeyType;
	}

	/// <summary>
	/// The collection acts as its own IComparer, so Sort orders the entries by Name.
	/// </summary>
	public	class	ApplicationCollection : IEnumerable, IComparer
	{
		private	ArrayList	m_oList;

		public	ApplicationCollection()
		{
			m_oList = new ArrayList();
		}
		
		public	int	Count
		{
			get{return m_oList.Count;}
		}

		public	Application this[int index]
		{
			get{return (Application)m_oList[index];}
		}

		public	Application this[string applicationName]
		{
			get
			{
				// A linear search returns the first entry whose Name matches exactly,
				// case-sensitively, or null if none does. Add accepts duplicates, so later entries
				// with the same name are never reached here.
				foreach ( Application oApp in m_oList )
				{
					if ( oApp.Name == applicationName )
					{
						return oApp;
					}
				}
				return null;
			}
		}

		public	void	Add(Application app)
		{
			m_oList.Add(app);
		}

		public	void	Sort()
		{
			m_oList.Sort(this);
		}

		public	IEnumerator GetEnumerator()
		{
			return m_oList.GetEnumerator();
		}

		#region IComparer Members
		public int Compare(object x, object y)
		{
			Application appX = (Application)x;
			Application appY = (Application)y;
			// The comparison is culture-sensitive and case-sensitive, and a null Name sorts before
			// any non-null one.
			return string.Compare(appX.Name, appY.Name);
		}
		#endregion
	}
	#endregion PreferenceAPI
}
