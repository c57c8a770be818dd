/*
 * Page that marks the Logon top and sub navigation entries in the shared admin frame and loads the
 * logon.ascx user control into that frame's placeholder on every request.
 */
using System;
using System.Web.UI;

namespace Dorvinor.Provisioning
{
	/// <summary>
	/// Summary description for logon.
	/// </summary>
    public class Migrated_logon : logon, System.Web.SessionState.IRequiresSessionState
    {
		protected Migrated_AdminFrame AdminFrame1;

        protected void Page_Load(object sender, System.EventArgs e)
        {

            AdminFrame adminFrame = AdminFrame.GetFrame(this);
            adminFrame.SelectedTopNav = AdminFrame.TopNav.Logon;
            adminFrame.SelectedSubNav = AdminFrame.SubNav.Logon_Logon;
            UserControl c = (UserControl) LoadControl("logon.ascx");
            adminFrame.PlaceHolder.Controls.Add(c);
        }
	}
}
