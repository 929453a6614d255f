/*
 * Shows audit entries, newest first, in the page's grid. The list is limited to entries whose
 * admin name belongs to an administrator of the caller's partition.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using Kaseya.Model;


namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class AuditLog : System.Web.UI.Page
    {
        AppSession appSession = ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
            // Single quotes are doubled so the partition fits inside the SQL literal, and a null
            // partition becomes ''.
            DataTable myTable = ADOGateway.InvokeSimpleQuery("SELECT b.adminName, [Action], [Date] FROM solveren.AuditLog a JOIN dbo.adminIdTab b ON a.Admin = b.adminId WHERE b.adminName IN (SELECT adminName FROM dbo.administrators WHERE partitionStr = '" + (appSession.PartitionStr ?? "").Replace("'", "''") + "') ORDER BY [Date] DESC");

            // An empty result leaves the grid unbound.
            if (myTable != null && myTable.Rows.Count > 0)
            {
                dataGrid.DataSource = myTable;
                dataGrid.DataBind();
            }
        }
    }
}
