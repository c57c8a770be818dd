using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;


namespace Dorvinor.Provisioning
{
    /// <summary>
    /// The admin logon page for Pass Admin
    /// </summary>
    public abstract class logon : System.Web.UI.Page
    {
        /// <summary>
        /// File name of the logon page, kept as a constant for use in links and redirects.
        /// </summary>
        public const string PAGE_NAME = "logon.aspx";
    }
}
