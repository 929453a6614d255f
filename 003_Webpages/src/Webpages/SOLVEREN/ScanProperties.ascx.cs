/*
 * User control that shows one scan's details: it looks the scan up by scanId and eraServerId in
 * solveren.fn_vScans for the current admin and copies the first matching row into labels.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class ScanProperties : System.Web.UI.UserControl
    {
        AppSession appSession = ADOGateway.getAppSession();

        public string scanId { get; set; }
        public string eraServerId { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            long serverId;
            // A missing or non-numeric server ID leaves the labels empty.
            if (!long.TryParse(eraServerId, out serverId))
                return;
            // A null scanId becomes an empty string, and single quotes are doubled so the value
            // stays inside the SQL string literal.
            string query = "SELECT * FROM solveren.fn_vScans(" + appSession.AdminId + ") WHERE scan_id = '" + (scanId ?? "").Replace("'", "''") + "' AND eraServerId = " + serverId;
            DataTable dt = ADOGateway.InvokeSimpleQuery(query);
            // No rows leaves every label at its markup default; with several rows only the first
            // is used.
            if (dt != null && dt.Rows.Count > 0)
            {
                propHeader.Text = dt.Rows[0]["MachineId"].ToString();
                propComputerName.Text = dt.Rows[0]["computer_name"].ToString();
                // The MAC list arrives pipe-separated, so "A|B" is shown as "A, B".
                propMacAddress.Text = ((dt.Rows[0]["mac_address"]).ToString()).Replace("|", ", ");
                propPrimaryServer.Text = dt.Rows[0]["primary_server"].ToString();
                propTarget.Text = dt.Rows[0]["scanned_targets"].ToString();
                propScanned.Text = dt.Rows[0]["scanned"].ToString();
                propInfected.Text = dt.Rows[0]["infected"].ToString();
                propCleaned.Text = dt.Rows[0]["cleaned"].ToString();
                propStatus.Text = dt.Rows[0]["status"].ToString();
                propUser.Text = dt.Rows[0]["user"].ToString();
                propScanner.Text = dt.Rows[0]["scanner"].ToString();
                propDateOccurred.Text = dt.Rows[0]["date_occurred_local"].ToString();
                propDateReceived.Text = dt.Rows[0]["date_received_local"].ToString();
            }
        }
    }
}
