/*
 * User control that shows one task's state on a client: it reads the row for taskId and
 * eraServerId from solveren.fn_vTaskDetails for the current admin and copies the first row into
 * labels.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using System.Globalization;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class TaskProperties : System.Web.UI.UserControl
    {
        AppSession appSession = ADOGateway.getAppSession();

        public string taskId { get; set; }
        public string eraServerId { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            long serverId;
            // Nothing is loaded unless taskId is non-empty and eraServerId parses as a number.
            if (!String.IsNullOrEmpty(taskId) && long.TryParse(eraServerId, out serverId))
            {
                TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                string query = "SELECT * FROM solveren.fn_vTaskDetails(" + appSession.AdminId + ") WHERE task_id = '" + taskId.Replace("'", "''") + "' AND eraServerId = " + serverId;
                DataTable dt = ADOGateway.InvokeSimpleQuery(query);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The header combines task name and machine, e.g. "Scan ( PC01 )".
                    genHeader.Text = dt.Rows[0]["name"].ToString() + " ( " + dt.Rows[0]["MachineId"].ToString() + " )";
                    genTaskName.Text = dt.Rows[0]["name"].ToString();
                    genTaskDescription.Text = dt.Rows[0]["description"].ToString();
                    // Underscores become spaces and words are title-cased with en-US rules, so
                    // "on_demand_scan" shows as "On Demand Scan"; words already in all capitals
                    // stay unchanged.
                    genType.Text = textInfo.ToTitleCase((dt.Rows[0]["type"].ToString()).Replace("_", " "));
                    genStateDate.Text = dt.Rows[0]["client_state_date_local"].ToString();
                    genClientName.Text = dt.Rows[0]["MachineId"].ToString();
                    genClientState.Text = dt.Rows[0]["client_state"].ToString();
                    genClientStateDetails.Text = dt.Rows[0]["details"].ToString();
                }
            }
        }
    }
}
