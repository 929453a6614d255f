/*
 * Page listing task details for the machines in the admin's current machine filter. Page_Load
 * shows or hides the refresh and feedback buttons by permission, re-queries tasks when there is no
 * cached table or the newest ERA server LastRefresh has changed, and stores the result in session.
 * Each load then binds one page of the cached table to a grid. The grid's columns come from the
 * admin's selected column set, with GridViewTemplate rendering each cell. Sorting, refresh and
 * column-set selection change session or database state and redirect, so that Page_Load rebuilds
 * the grid from that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Globalization;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class Task : System.Web.UI.Page
    {
        /// <summary>
        /// Read when the page instance is created; its session id and admin id feed the permission
        /// checks and the queries below.
        /// </summary>
        private Kaseya.Model.Session.AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();
        private bool funcRefreshData { get; set; }
        private bool funcSendFeedback { get; set; }



        protected void Page_Load(object sender, EventArgs e)
        {
            // Both flags are recomputed on every load, before any button visibility is set from
            // them.
            funcRefreshData = Plugin.checkFuncAccess(1380001, 138, appSession.AppSessionId);
            funcSendFeedback = Plugin.checkFuncAccess(1380002, 138, appSession.AppSessionId);

            if (funcSendFeedback == true)
            {
                showFeedbackForm.Enabled = true;
                showFeedbackForm.Visible = true;
            }
            else
            {
                showFeedbackForm.Enabled = false;
                showFeedbackForm.Visible = false;
            }

            if (funcRefreshData == true)
            {
                actionBarRefresh.Enabled = true;
                actionBarRefresh.Visible = true;
            }
            else
            {
                actionBarRefresh.Enabled = false;
                actionBarRefresh.Visible = false;
            }

            bool refreshRequired = false;
            // Arriving from another view means the stored sort column belongs to that view, so it
            // is dropped and later reset to the default.
            if (Session["currentView"] != null && Session["currentView"].ToString() != "Tasks")
            {
                Session.Remove("sortColumn");
            }
            Int32 startIndex;
            // The saved paging position is reused only when the previous view was Tasks; otherwise
            // paging restarts at row 0.
            if (Session["pagingStartIndex"] != null && Session["currentView"].ToString() == "Tasks")
            {
                if (!int.TryParse(Session["pagingStartIndex"].ToString(), out startIndex))
                    startIndex = 0;
            }
            else
            {
                // Session.Add overwrites an existing key, so this resets any older start index.
                Session.Add("pagingStartIndex", 0);
                startIndex = 0;
            }
            Int32 pageSize;
            //Need to use paging pageSize setting
            if (!int.TryParse(DataPaging.getPageSize(), out pageSize))
                pageSize = 10;
            // Takes the newest LastRefresh across all ERA servers. When it differs from the value
            // saved in session, or none is saved yet, the cached task table is treated as stale.
            DataTable refreshDate = ADOGateway.InvokeSimpleQuery("SELECT TOP 1 LastRefresh FROM solveren.ERAServer ORDER BY LastRefresh DESC");
            if (refreshDate != null && refreshDate.Rows.Count > 0)
            {
                string lastRefresh = refreshDate.Rows[0]["LastRefresh"].ToString();
                if (Session["taskLastRefresh"] == null || Session["taskLastRefresh"].ToString() != lastRefresh)
                {
                    Session.Add("taskLastRefresh", lastRefresh);
                    refreshRequired = true;
                }
            }
            // Otherwise the cached table is reused as is, including any in-memory sort applied by
            // dataGrid_Sorting.
            if (Session["taskData"] == null || refreshRequired == true)
            {

                string tempSortColumn = "";
                // Check if a column has been sorted
                if ((Session["sortColumn"] != null) && (Session["currentView"].ToString() == "Tasks"))
                {
                    tempSortColumn = Session["sortColumn"].ToString();
                }
                else
                {
                    // The default is newest first by client_state_date, and sortDirection is
                    // written as well so the ORDER BY below has a direction.
                    tempSortColumn = "client_state_date";
                    Session.Add("sortColumn", "client_state_date");
                    Session.Add("sortDirection", "DESC");
                }
                // The column name is concatenated into the ORDER BY clause, so only letters,
                // digits and underscores pass. For example, "MachineId" is kept, while "MachineId
                // desc" falls back to client_state_date.
                if (!Regex.IsMatch(tempSortColumn, "^[A-Za-z0-9_]+$"))
                {
                    tempSortColumn = "client_state_date";
                }

                //Call the filter machine list and retrieve task details for those machines only.
                var paramSessionID = Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input, appSession.AppSessionId);
                // InputOutput string of up to 100 characters. The procedure returns in it the name
                // of a table whose agentGuid column lists the filtered machines.
                var paramTableName = Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@tableName", DbType.String, 100, ParameterDirection.InputOutput, "");

                // A result of 0 is taken as success; any other result leaves the cached table as
                // it was.
                if (Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", paramSessionID, paramTableName) == 0)
                {
                    // An empty table name skips the query, so the previous cache, if any, stays.
                    if (!String.IsNullOrEmpty(paramTableName.Value.ToString()))
                    {
                        
                        // Task rows come from fn_vTaskDetails for this admin, limited to the
                        // filtered agents and ordered by the session sort column and direction.
                        DataTable data = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.fn_vTaskDetails(" + appSession.AdminId + ") a " +
                                                        "WHERE a.agentGuid IN (SELECT agentGuid FROM " + paramTableName.Value + ") " +
                                                        "ORDER BY " + tempSortColumn + " " + Session["sortDirection"]);
                        if (data != null)
                        {
                            if (data.Rows.Count > 0)
                            {
                                // The icon column is added after the query and filled per row by
                                // getIcon. OnDataBinding later writes it without HTML encoding.
                                data.Columns.Add("statusIcon");
                                foreach (DataRow dr in data.Rows)
                                {
                                    dr["statusIcon"] = KaseyaConnect.getIcon(dr);
                                }
                                // Only a non-empty result is cached. An empty result removes the
                                // cache, so the grid shows no rows and the next load queries
                                // again.
                                Session.Add("taskData", data);
                            }
                            else
                            {
                                Session.Remove("taskData");
                            }
                        }
                    }
                }
            }

            if (Session["TaskData"] != null)
            {
                DataTable dt = (DataTable)Session["TaskData"];
                if (startIndex >= dt.Rows.Count) { startIndex = 0; Session["pagingStartIndex"] = 0; }   // a refresh left fewer rows than the page's start

                // Columns are cleared and rebuilt before each bind, so a newly selected column set
                // shows up after the redirect.
                bindColumns(dataGrid);
                // Only the slice starting at startIndex with pageSize rows is bound, not the whole
                // cached table.
                dataGrid.DataSource = DataPaging.getSubsetOfDataTable(dt, startIndex, pageSize);
                dataGrid.DataBind();
                // Puts the header row inside a thead element instead of the table body.
                dataGrid.HeaderRow.TableSection = TableRowSection.TableHeader;
            }
            else
            {
                // Binding a null source clears any rows from a previous render.
                dataGrid.DataSource = null;
                dataGrid.DataBind();
            }
            populateColumnSetMenu();
            // Written last, so the view checks earlier in this method compare against the previous
            // view.
            Session.Add("currentView", "Tasks");
        }

        /// <summary>
        /// Sorts the cached table in memory with the toggled direction and stores it back. The
        /// redirect then makes Page_Load bind the sorted table. The stored sortColumn is used for
        /// the ORDER BY on the next re-query. Nothing happens when no table is cached.
        /// </summary>
        protected void dataGrid_Sorting(object sender, GridViewSortEventArgs e)
        {
            if (Session["taskData"] != null)
            {
                DataTable dt = (DataTable)Session["taskData"];
                dt = DataSorting.sortDataTable(dt, e, getSortDirectionString());
                Session.Add("sortColumn", e.SortExpression);
                Session["taskData"] = dt;
                Response.Redirect(Request.RawUrl);
            }
        }


        /// <summary>
        /// Toggles the session direction and returns the new value: ASC becomes DESC and DESC
        /// becomes ASC. A missing value starts at ASC, and any other value is returned unchanged.
        /// Because Page_Load defaults to DESC, the first click after a fresh load sorts ascending.
        /// </summary>
        private string getSortDirectionString()
        {
            if (Session["sortDirection"] == null)
            {
                Session["sortDirection"] = "ASC";
            }
            else if (Session["sortDirection"].ToString() == "ASC")
            {
                Session["sortDirection"] = "DESC";
                return Session["sortDirection"].ToString();
            }
            else if (Session["sortDirection"].ToString() == "DESC")
            {
                Session["sortDirection"] = "ASC";
                return Session["sortDirection"].ToString();
            }
            return Session["sortDirection"].ToString();
        }


        /// <summary>
        /// Static page method called from client script; with no page instance it fetches the app
        /// session itself. Only input that parses as a long reaches the SQL, so the concatenated ID
        /// is numeric.
        /// </summary>
        [WebMethod]
        public static void columnManagerMenu_Click(string columnsetid)
        {
            long columnSetIDLong;
            if (!String.IsNullOrEmpty(columnsetid) && long.TryParse(columnsetid, out columnSetIDLong))
            {
                Kaseya.Model.Session.AppSession appSession = ADOGateway.getAppSession();
                // IDs above 1 clear LastSelected on every task column set of this admin and the
                // shared sets (AdminID 0), then mark the chosen set only if this admin owns it.
                // Values 0 and 1 only clear, so bindColumns falls back to AdminID order.
                if (columnSetIDLong > 1)
                {
                    ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 0 WHERE TypeID = 4 AND (AdminID = " + appSession.AdminId + " OR AdminID = 0)");
                    ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 1 WHERE ID = " + columnsetid + " AND AdminID = " + appSession.AdminId);
                }
                else
                {
                    ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 0 WHERE TypeID = 4 AND (AdminID = " + appSession.AdminId + " OR AdminID = 0)");
                }
            }
        }

        /// <summary>
        /// Rebuilt as raw list markup on every load: a manager entry with value 0, a separator,
        /// then each shared and admin-owned set, with an icon on the last selected one. Set names
        /// are HTML-encoded; IDs come from the database.
        /// </summary>
        private void populateColumnSetMenu()
        {
            columnManagerMenuItems.Text = "";
            columnManagerMenuItems.Text += "<li value='0'><span class='ui-icon ui-icon-newwin'></span>Column Set Manager...</li>";
            columnManagerMenuItems.Text += "<li value=''>-</li>";

            foreach (DataRow dr in ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ColumnSet WHERE TypeID = 4 AND (AdminID = 0 OR AdminID = " + appSession.AdminId + ") ORDER BY AdminID ASC,SetName ASC").Rows)
            {
                columnManagerMenuItems.Text += "<li value='" + dr["ID"].ToString() + "'>";
                if (dr["LastSelected"].ToString() == "True")
                {
                    columnManagerMenuItems.Text += "<span class='ui-icon ui-icon-stop'></span>";
                }
                columnManagerMenuItems.Text += HttpUtility.HtmlEncode(dr["SetName"].ToString()) + "</li>";
            }
        }

        private void bindColumns(GridView gridView)
        {
            gridView.Columns.Clear();

            // The first three columns hold row identifiers in the markup but are hidden by the
            // ui-helper-hidden CSS class on both header and cells.
            BoundField taskID = new BoundField();
            taskID.DataField = "task_id";
            taskID.HeaderStyle.CssClass = "ui-helper-hidden";
            taskID.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(taskID);

            BoundField serverID = new BoundField();
            serverID.DataField = "ERAServerID";
            serverID.HeaderStyle.CssClass = "ui-helper-hidden";
            serverID.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(serverID);

            BoundField guidID = new BoundField();
            guidID.DataField = "agentGuid";
            guidID.HeaderStyle.CssClass = "ui-helper-hidden";
            guidID.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(guidID);

            TemplateField statusIcon = new TemplateField();
            statusIcon.ItemTemplate = new GridViewTemplate(ListItemType.Item, "statusIcon");
            statusIcon.HeaderText = "";
            gridView.Columns.Add(statusIcon);

            BoundField machineName = new BoundField();
            machineName.DataField = "MachineId";
            machineName.HeaderText = "Name";
            machineName.SortExpression = "MachineId";
            gridView.Columns.Add(machineName);

            // TOP 1 picks the set with LastSelected set first. With none selected, ordering by
            // AdminID ascending picks a shared set (AdminID 0) ahead of the admin's own sets. Its
            // items follow the map's Index order.
            DataTable columnsTable = ADOGateway.InvokeSimpleQuery(@"SELECT [ItemName] FROM solveren.ColumnSetItems a
                                                                        JOIN solveren.ColumnSetMap b ON a.ID = b.ItemID
                                                                        WHERE b.SetID IN (SELECT TOP 1 ID FROM solveren.ColumnSet
                                                                        WHERE TypeID = 4 AND (AdminID = 0 OR AdminID = " + appSession.AdminId +
                                                                        ") ORDER BY [LastSelected] DESC, AdminID ASC) ORDER BY b.[Index]");

            foreach (DataRow dr in columnsTable.Rows)
            {
                TemplateField tf = new TemplateField();
                tf.ItemTemplate = new GridViewTemplate(ListItemType.Item, dr["ItemName"].ToString());
                // Underscores become spaces only in the header, for example "Client_State" becomes
                // "Client State". The sort expression keeps the raw name so it still passes the
                // column-name check in Page_Load.
                tf.HeaderText = dr["ItemName"].ToString().Replace("_", " ");
                tf.SortExpression = dr["ItemName"].ToString();
                gridView.Columns.Add(tf);
            }      
        }      
        /// <summary>
        /// Cell template for one column: InstantiateIn builds the cell's controls, and
        /// OnDataBinding fills them with the row's value for that column.
        /// </summary>
        public class GridViewTemplate : ITemplate
        {
            private ListItemType templateType;
            private string columnName;

            public GridViewTemplate(ListItemType type, string column)
            {
                templateType = type;
                columnName = column;
            }

            /// <summary>
            /// Each cell gets a PlaceHolder holding an empty control whose ID is the column name.
            /// Only Item templates hook DataBinding; any other template type leaves the placeholder
            /// empty.
            /// </summary>
            public void InstantiateIn(System.Web.UI.Control container)
            {
                PlaceHolder ph = new PlaceHolder();

                Control control = new Control();
                control.ID = columnName;

                switch (templateType)
                {
                    case ListItemType.Item:
                        ph.Controls.Add(control);
                        ph.DataBinding += new System.EventHandler(OnDataBinding);
                        break;
                }

                container.Controls.Add(ph);
            }
            private void OnDataBinding(object sender, System.EventArgs e)
            {
                // A fixed en-US culture keeps title-casing independent of the server culture.
                TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                PlaceHolder ph = (PlaceHolder)sender;

                GridViewRow row = (GridViewRow)ph.NamingContainer;
                // DBNull leaves the cell empty. Any other value is looked up from the row's data
                // item by column name.
                object boundValue = DataBinder.Eval(row.DataItem, columnName);
                if (boundValue != DBNull.Value)
                {
                    switch (columnName)
                    {
                        case "type":
                            Literal otherLiteral = new Literal();
                            // For example, "scheduled_task" renders as "Scheduled Task".
                            otherLiteral.Text = HttpUtility.HtmlEncode(textInfo.ToTitleCase(boundValue.ToString().Replace("_", " ")));
                            ph.FindControl(columnName).Controls.Add(otherLiteral);
                            break;
                        default:
                            Literal literal = new Literal();
                            literal.Text = columnName == "statusIcon" ? boundValue.ToString() : HttpUtility.HtmlEncode(boundValue.ToString());   // the status icon is the page's own markup
                            ph.FindControl(columnName).Controls.Add(literal);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Only a session whose PartitionStr is "1" triggers the data refresh and the audit entry.
        /// The cache is cleared in every case, so the redirected load re-queries.
        /// </summary>
        protected void actionBarRefresh_Click(object sender, EventArgs e)
        {
            if (appSession.PartitionStr == "1")
            {
                Plugin.refreshData(true);
                Plugin.writeAuditLog(appSession.AdminId.ToString(), "Refresh Data triggered.");
            }
            Session["taskData"] = null;
            Response.Redirect(Request.RawUrl);
        }
        protected void loadProperties_Click(object sender, EventArgs e)
        {
            // selectedRows is expected to hold comma-separated "taskId|eraServerId" pairs. Only
            // the first pair is used, and a first entry without '|' loads nothing.
            string[] ids = selectedRows.Value.Split(',');
            if (ids.Length > 0)
            {
                if (ids[0].Contains('|'))
                {
                    string id = ids[0].Split('|')[0];
                    string eraServerId = ids[0].Split('|')[1];
                    // The properties control is loaded and given both ids before it replaces the
                    // placeholder's contents. Updating the panel then sends only that region back.
                    TaskProperties p = this.LoadControl("TaskProperties.ascx") as TaskProperties;
                    p.taskId = id;
                    p.eraServerId = eraServerId;
                    plDataProperties.Controls.Clear();
                    plDataProperties.Controls.Add(p);
                    upDataProperties.Update();
                }
            }
        }
    }
}
