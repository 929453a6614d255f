/*
 * Fills an endpoint detail view on postback. It looks up one client row for AgentGuid within the
 * admin's view, writes its fields into the General labels, and binds the policy, threat, scan and
 * task grids from further queries keyed by the same agent GUID. Each list's nav label gets its row
 * count written into its empty parentheses, or (0) next to a "No Data Available" message. When no
 * matching client row exists, every tab and panel is hidden and only the NoClient nav item and
 * panel are shown. Page_Load sets funcAssignPolicy before it binds policyGrid, and
 * policyGrid_RowDataBound reads that flag to decide which rows get a remove button.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.Model.Session;
using Kaseya.DataAccess.ADO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class EndpointProperties : UserControl
    {
        /// <summary>
        /// Taken once for each control instance when it is constructed. AdminId scopes the view
        /// functions queried below, and AppSessionId feeds the access check.
        /// </summary>
        private AppSession appSession = ADOGateway.getAppSession();

        protected Label genMachineId;
        protected Literal dataPropertiesNavGeneral;
        protected Literal dataPropertiesNavNoClient;
        protected Literal dataPropertiesNavThreats;
        protected Literal dataPropertiesNavScans;
        protected Literal dataPropertiesNavTasks;
        protected Literal dataPropertiesNavPolicies;
        protected Panel NoClient;
        protected Panel General;
        protected Label genClientName;
        protected Label genComputerName;
        protected Label genDomain;
        protected Label genMacAddress;
        protected Label genIP;
        protected Label genOS;
        protected Label genProductName;
        protected Label genProductVersion;
        protected Label genVirusSignatureDB;
        protected Label genProtectionStatusText;
        protected Label genLastScanDate;
        protected Label genLastFilesScanned;
        protected Label genLastFilesInfected;
        protected Label genLastFilesCleaned;
        protected Label genPrimaryServer;
        protected Label genLastConnected;
        protected Panel Threats;
        protected Label threatMessage;
        protected GridView threatGrid;
        protected Panel Scans;
        protected Label scanMessage;
        protected GridView scanGrid;
        protected Panel Tasks;
        protected Label taskMessage;
        protected GridView taskGrid;
        protected Panel Policies;
        protected Label policyMessage;
        protected GridView policyGrid;
        protected GridView actualPolicyGrid;
        protected GridView requestedPolicyGrid;

        /// <summary>
        /// Agent GUID of the endpoint to show. Page_Load loads nothing when it is null or empty, or
        /// when the request is not a postback.
        /// </summary>
        public string AgentGuid { get; set; }

        /// <summary>
        /// Written only in the postback branch of Page_Load: false after a client row is found,
        /// true when none is. Otherwise it keeps its default of false.
        /// </summary>
        public bool noClient { get; set; }

        /// <summary>
        /// Whether the session may assign policies. It is set at the top of every Page_Load and
        /// read per row by policyGrid_RowDataBound, which runs inside policyGrid.DataBind further
        /// down, so the flag is already set by then.
        /// </summary>
        private bool funcAssignPolicy { get; set; }

        protected void Page_Load(Object sender, EventArgs e)
        {
            funcAssignPolicy = Plugin.checkFuncAccess(1380104, 138, appSession.AppSessionId);

            // A first GET renders the control without data; details load only on a postback that
            // carries an agent GUID.
            if (IsPostBack && !String.IsNullOrEmpty(AgentGuid))
            {
                // The en-US TextInfo is used to title-case task types below; passing false ignores
                // user overrides of the culture's settings.
                System.Globalization.TextInfo title = new System.Globalization.CultureInfo("en-US", false).TextInfo;
                // Doubles every single quote so the GUID can sit inside the quoted SQL literals
                // built below; e.g. a'b becomes a''b.
                String safeAgentGuid = AgentGuid.Replace("'", "''");

                // TOP 1 keeps the row count at 0 or 1. Rows for the agent whose id is empty or
                // null count as no client.
                DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT TOP 1 * FROM solveren.fn_vClients(" + appSession.AdminId + ") WHERE agentGuid = '" + safeAgentGuid + "' AND [id] != '' AND [id] IS NOT NULL");

                if (dt.Rows.Count == 1)
                {
                    noClient = false;

                    // Text fields are HTML-encoded before display because a Label writes its Text
                    // into the page as markup.
                    genMachineId.Text = HttpUtility.HtmlEncode(dt.Rows[0]["MachineId"].ToString());
                    genClientName.Text = HttpUtility.HtmlEncode(dt.Rows[0]["client_name"].ToString());
                    genComputerName.Text = HttpUtility.HtmlEncode(dt.Rows[0]["computer_name"].ToString());
                    genDomain.Text = HttpUtility.HtmlEncode(dt.Rows[0]["domain"].ToString());
                    // Pipe-separated lists become comma lists after encoding; e.g. a|b shows as
                    // "a, b".
                    genIP.Text = HttpUtility.HtmlEncode(dt.Rows[0]["ip"].ToString()).Replace("|", ", ");
                    genMacAddress.Text = HttpUtility.HtmlEncode(dt.Rows[0]["mac_address"].ToString()).Replace("|", ", ");
                    genOS.Text = HttpUtility.HtmlEncode(dt.Rows[0]["os_name"].ToString());
                    genProductName.Text = HttpUtility.HtmlEncode(dt.Rows[0]["product_name"].ToString());
                    genProductVersion.Text = HttpUtility.HtmlEncode(dt.Rows[0]["product_version"].ToString());
                    genVirusSignatureDB.Text = HttpUtility.HtmlEncode(dt.Rows[0]["virus_signature_db"].ToString());

                    // Encoding runs before the pipes become <br /> tags, so the inserted breaks
                    // stay markup while any angle brackets from the data are escaped.
                    genProtectionStatusText.Text = HttpUtility.HtmlEncode(dt.Rows[0]["protection_status_text"].ToString()).Replace("|", "<br />");
                    if (genProtectionStatusText.Text != "")
                    {
                        // Encoded data cannot hold a literal <br />, so this test is true only
                        // when the status held a pipe. A single entry A gets gridRowWarning, A|B
                        // becomes A<br />B and gets gridRowError, and an empty status keeps the
                        // default class.
                        if (genProtectionStatusText.Text.Contains("<br />"))
                            genProtectionStatusText.CssClass = "gridRowError";
                        else
                            genProtectionStatusText.CssClass = "gridRowWarning";
                    }

                    // Dates and counts are shown as they come, without HTML encoding.
                    genLastScanDate.Text = dt.Rows[0]["last_scan_date_local"].ToString();
                    genLastFilesScanned.Text = dt.Rows[0]["last_files_scanned"].ToString();
                    genLastFilesInfected.Text = dt.Rows[0]["last_files_infected"].ToString();
                    genLastFilesCleaned.Text = dt.Rows[0]["last_Files_cleaned"].ToString();
                    genPrimaryServer.Text = HttpUtility.HtmlEncode(dt.Rows[0]["primary_server"].ToString());
                    genLastConnected.Text = dt.Rows[0]["last_connected_local"].ToString();

                    // Policies Data
                    DataTable policyGridDT = ADOGateway.InvokeSimpleQuery("EXEC solveren.spGetPolicyAssignmentforAgent @agentGuid = '" + safeAgentGuid + "', @serverID = " + dt.Rows[0]["ERAServerID"].ToString());
                    // Assignments come from a stored procedure keyed by the agent GUID and the
                    // client row's ERAServerID. Binding fires policyGrid_RowDataBound once for
                    // each row.
                    policyGrid.DataSource = policyGridDT;
                    policyGrid.DataBind();

                    String actualPolicyName = dt.Rows[0]["actual_policy_name"].ToString();
                    // An empty name splits into one empty string, so the grid then shows a single
                    // blank row; a|b gives two rows.
                    String[] actualPolicyArray = actualPolicyName.Split('|');
                    actualPolicyGrid.DataSource = actualPolicyArray;
                    actualPolicyGrid.DataBind();

                    String requestedPolicyName = dt.Rows[0]["requested_policy_name"].ToString();
                    String[] requestedPolicyArray = requestedPolicyName.Split('|');
                    requestedPolicyGrid.DataSource = requestedPolicyArray;
                    requestedPolicyGrid.DataBind();

                    // Threats Data
                    DataTable threatTable = ADOGateway.InvokeSimpleQuery("SELECT TOP 100 * FROM solveren.fn_vThreats(" + appSession.AdminId + ") WHERE agentGuid = '" + safeAgentGuid + "' ORDER BY [date_occurred_local] DESC");

                    if (threatTable != null && threatTable.Rows.Count > 0)
                    {
                        threatMessage.Visible = false;
                        threatGrid.DataSource = threatTable;
                        threatGrid.DataBind();
                        // The count comes from the rows the grid bound, which the TOP 100 above
                        // caps at 100, newest first. It replaces every "()" in the nav literal's
                        // text.
                        dataPropertiesNavThreats.Text = dataPropertiesNavThreats.Text.Replace("()", "(" + threatGrid.Rows.Count + ")");
                    }
                    else
                    {
                        // A null or empty result shows the message and writes (0) into the nav
                        // label instead of a count.
                        threatMessage.Visible = true;
                        threatMessage.Text = "No Data Available";
                        dataPropertiesNavThreats.Text = dataPropertiesNavThreats.Text.Replace("()", "(0)");
                    }

                    // Scans Data
                    DataTable scanTable = ADOGateway.InvokeSimpleQuery("SELECT TOP 100 * FROM solveren.fn_vScans(" + appSession.AdminId + ") WHERE agentGuid = '" + safeAgentGuid + "' ORDER BY [date_occurred_local] DESC");

                    // Follows the same pattern as threats: up to 100 scans, newest first, with the
                    // count or (0) written into the nav label.
                    if (scanTable != null && scanTable.Rows.Count > 0)
                    {
                        scanMessage.Visible = false;
                        scanGrid.DataSource = scanTable;
                        scanGrid.DataBind();
                        dataPropertiesNavScans.Text = dataPropertiesNavScans.Text.Replace("()", "(" + scanGrid.Rows.Count + ")");
                    }
                    else
                    {
                        scanMessage.Visible = true;
                        scanMessage.Text = "No Data Available";
                        dataPropertiesNavScans.Text = dataPropertiesNavScans.Text.Replace("()", "(0)");
                    }

                    // Tasks Data
                    DataTable taskTable = ADOGateway.InvokeSimpleQuery("SELECT TOP 100 * FROM solveren.fn_vTaskDetails(" + appSession.AdminId + ") WHERE agentGuid = '" + safeAgentGuid + "' ORDER BY [client_state_date_local] DESC, [client_state] ASC");

                    // Task rows are rewritten in place before binding. Type names lose their
                    // underscores and are title-cased, e.g. on_demand_scan becomes On Demand Scan,
                    // though ToTitleCase leaves words already in all capitals unchanged.
                    if (taskTable != null) foreach (DataRow tr in taskTable.Rows)
                    {
                        tr["type"] = title.ToTitleCase(tr["type"].ToString().Replace("_", " "));
                        // Numeric client_state codes 10, 20, 30 and 40 become waiting, started,
                        // finished and failed; any other value is left as it is.
                        switch (tr["client_state"].ToString())
                        {
                            case "10":
                                tr["client_state"] = "waiting";
                                break;
                            case "20":
                                tr["client_state"] = "started";
                                break;
                            case "30":
                                tr["client_state"] = "finished";
                                break;
                            case "40":
                                tr["client_state"] = "failed";
                                break;
                        }
                    }

                    // This runs after the rewrite, so the grid shows the readable type and state
                    // values.
                    if (taskTable != null && taskTable.Rows.Count > 0)
                    {
                        taskMessage.Visible = false;
                        taskGrid.DataSource = taskTable;
                        taskGrid.DataBind();
                        dataPropertiesNavTasks.Text = dataPropertiesNavTasks.Text.Replace("()", "(" + taskGrid.Rows.Count + ")");
                    }
                    else
                    {
                        taskMessage.Visible = true;
                        taskMessage.Text = "No Data Available";
                        dataPropertiesNavTasks.Text = dataPropertiesNavTasks.Text.Replace("()", "(0)");
                    }
                }
                else
                {
                    // With no client row, every data tab and panel is hidden and only the NoClient
                    // tab and panel remain. Clearing genMachineId removes any machine id the label
                    // still holds.
                    noClient = true;
                    dataPropertiesNavGeneral.Visible = false;
                    dataPropertiesNavPolicies.Visible = false;
                    dataPropertiesNavScans.Visible = false;
                    dataPropertiesNavTasks.Visible = false;
                    dataPropertiesNavThreats.Visible = false;
                    General.Visible = false;
                    Threats.Visible = false;
                    Scans.Visible = false;
                    Tasks.Visible = false;
                    Policies.Visible = false;

                    genMachineId.Text = "";
                    dataPropertiesNavNoClient.Visible = true;
                    NoClient.Visible = true;
                }
            }
        }

        /// <summary>
        /// Lays the policy grid out as two columns by having each data row's first cell close its
        /// own td and open a second one.
        /// </summary>
        protected void policyGrid_RowDataBound(Object sender, GridViewRowEventArgs e)
        {
            // The header's first cell spans two columns so it sits above both the button cell and
            // the name cell that each data row produces.
            if (e.Row.RowType == DataControlRowType.Header)
                e.Row.Cells[0].ColumnSpan = 2;

            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // A remove button appears only for assignments ending in (Machine), and only when
                // the session has the assign right; e.g. "Default (Machine)" qualifies. Other rows
                // get an empty first cell.
                if (DataBinder.Eval(e.Row.DataItem, "policyAssignment").ToString().EndsWith("(Machine)") && funcAssignPolicy)
                {
                    // The start of Text fills the first cell with a button whose click calls
                    // policyRemove with the row's policyID. The injected </td><td> then opens a
                    // second cell for the encoded assignment name.
                    e.Row.Cells[0].Text = 
                        "<button style=\"border: none\" class=\"removePolicy\" type=\"button\" onclick=\"policyRemove(" 
                        + DataBinder.Eval(e.Row.DataItem, "policyID") + ")\"></button></td><td>" 
                        + HttpUtility.HtmlEncode(DataBinder.Eval(e.Row.DataItem, "policyAssignment").ToString());
                }
                else
                {
                    e.Row.Cells[0].Text = 
                        "</td><td>"
                        + HttpUtility.HtmlEncode(DataBinder.Eval(e.Row.DataItem, "policyAssignment").ToString());
                }
            }
        }
    }
}
