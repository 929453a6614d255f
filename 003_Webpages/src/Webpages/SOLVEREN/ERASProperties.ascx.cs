/*
 * Fills a user control's labels and grids with data about one server record, picked by the
 * ERAServerID string property. Page_Load only runs its queries when that property parses as an
 * integer. It then sends five separate queries through ADOGateway.InvokeSimpleQuery, each built by
 * appending the ID text to SQL. The first row of the server query fills the six labels. Each other
 * result set is bound to its own grid only when it has at least one row, so a null or empty result
 * leaves that grid unbound.
 */
using System;
using System.Web.UI;
using Kaseya.Model.Session;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.DataAccess.ADO;
using System.Data;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class ERASProperties : System.Web.UI.UserControl
    {
        /// <summary>
        /// Obtained from ADOGateway when the control instance is constructed; its AdminId is passed
        /// into the clients query further down.
        /// </summary>
        private AppSession appSession = ADOGateway.getAppSession();

        protected System.Web.UI.WebControls.Label genMachineId;
        protected System.Web.UI.WebControls.Label genHostname;
        protected System.Web.UI.WebControls.Label genPort;
        protected System.Web.UI.WebControls.Label genVersion;
        protected System.Web.UI.WebControls.Label genRefreshInterval;
        protected System.Web.UI.WebControls.Label genLastRefresh;
        protected System.Web.UI.WebControls.GridView licenseGrid;
        protected System.Web.UI.WebControls.GridView licenseClientsGrid;
        protected System.Web.UI.WebControls.GridView clientGrid;
        protected System.Web.UI.WebControls.GridView rogueGrid;

        public string ERAServerID { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            int serverId;
            // The parse is only a gate: the queries below append the original ERAServerID text,
            // not serverId. For example, "12" passes, while "" or "abc" skips all loading and
            // leaves every label and grid as the markup declares them.
            if (!String.IsNullOrEmpty(this.ERAServerID) && int.TryParse(this.ERAServerID, out serverId))
            {
                //general info
                string eraSQL = "SELECT TOP 1 * FROM solveren.ERAServer WHERE ID = " + this.ERAServerID;
                DataTable eraInfo = ADOGateway.InvokeSimpleQuery(eraSQL);
                if (eraInfo != null && eraInfo.Rows.Count > 0)
                {
                    // Only the first row is read, matching the TOP 1 in the query; column names
                    // must exist in the result or the indexer throws.
                    this.genMachineId.Text = eraInfo.Rows[0]["Name"].ToString();
                    this.genHostname.Text = eraInfo.Rows[0]["Address"].ToString();
                    this.genPort.Text = eraInfo.Rows[0]["Port"].ToString();
                    this.genVersion.Text = eraInfo.Rows[0]["Version"].ToString();
                    // The stored value gets a fixed unit suffix, so 15 is shown as "15 Minutes".
                    this.genRefreshInterval.Text = eraInfo.Rows[0]["RefreshInterval"].ToString() + " Minutes";
                    // The LastRefresh value is converted to text before Time.convertUTCtoLocal is
                    // applied, so that helper receives a string, not a DateTime.
                    this.genLastRefresh.Text = Time.convertUTCtoLocal(eraInfo.Rows[0]["LastRefresh"].ToString());
                }
                
                /// Licenses
                string licenseSQL = "SELECT * FROM solveren.LicenseData WHERE ERAServerID = " + this.ERAServerID;
                DataTable licData = ADOGateway.InvokeSimpleQuery(licenseSQL);
                if (licData != null && licData.Rows.Count >= 1)
                {
                    this.licenseGrid.DataSource = licData;
                    this.licenseGrid.DataBind();
                }

                /// License Summary
                string licenseSummarySQL = "SELECT [product_name], [usageCount] FROM solveren.vLicense WHERE ERAServerID = " + ERAServerID;
                DataTable licenseSummaryData = ADOGateway.InvokeSimpleQuery(licenseSummarySQL);
                if (licenseSummaryData != null && licenseSummaryData.Rows.Count >= 1)
                {
                    this.licenseClientsGrid.DataSource = licenseSummaryData;
                    this.licenseClientsGrid.DataBind();
                }

                /// Clients
                string clientsSQL = "SELECT agentGuid, online, currentLogin, MachineID, client_name, last_connected_local FROM solveren.fn_vClients(" + appSession.AdminId + ") WHERE ERAServerID = " + ERAServerID + " ORDER BY MachineID ASC";
                // AdminId and the server ID both go into the query text, so the rows returned
                // depend on who is logged in.
                DataTable clientData = ADOGateway.InvokeSimpleQuery(clientsSQL);

                if (clientData != null && clientData.Rows.Count >= 1)
                {
                    // Adds an untyped column so each row can hold the value KaseyaConnect.getIcon
                    // computes from it before the grid binds.
                    clientData.Columns.Add("statusIcon");
                    foreach (DataRow r in clientData.Rows)
                    {
                        r["statusIcon"] = KaseyaConnect.getIcon(r);
                    }
                    this.clientGrid.DataSource = clientData;
                    this.clientGrid.DataBind();
                }

                /// Deactivated Clients
                string rogueClientsSQL = "SELECT client_name, last_connected FROM solveren.ClientData WHERE id NOT IN (SELECT clientid from solveren.ClientMetaData WHERE ERAServerID = " + ERAServerID + ") AND ERAServerID = " + ERAServerID + " ORDER BY client_name ASC";
                // Returns ClientData rows for this server whose id has no ClientMetaData entry
                // under the same server, ordered by client_name.
                DataTable rogueClientData = ADOGateway.InvokeSimpleQuery(rogueClientsSQL);
                if (rogueClientData != null && rogueClientData.Rows.Count >= 1)
                {
                    this.rogueGrid.DataSource = rogueClientData;
                    this.rogueGrid.DataBind();
                }
            }
        }
    }
}
