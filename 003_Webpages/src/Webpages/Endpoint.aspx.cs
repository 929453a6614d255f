/*
 * Code-behind for an ASP.NET Web Forms page that lists endpoint machines in a paged, sortable grid
 * and offers actions on the selected rows: scan, update, activation, policy assignment, client
 * matching, install and uninstall. Page_Load first reads the function-access flags for the current
 * app session. It then rebuilds the cached grid table in Session["endpointData"] when none is
 * cached or the newest LastRefresh has changed, and binds one page of that table using the columns
 * of the admin's chosen column set. Row selection arrives in the hidden field selectedRows as
 * comma-separated entries of pipe-separated parts, and the third part of an entry is used as the
 * agent GUID. The session keys currentView, sortColumn, sortDirection and pagingStartIndex decide
 * whether paging and sort state carry over, which is why Page_Load writes currentView only as its
 * last step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Data;
using System.Data.Common;
using Kaseya.Commons.DataAccess.ADO;
using ADO = Kaseya.DataAccess.ADO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class Endpoint : System.Web.UI.Page
    {
        /// <summary>
        /// Fetched once when the page object is constructed, before Page_Load runs; the instance
        /// methods take the rights session id, the admin filter, the partition test and the audit
        /// admin id from it, while the static web methods fetch their own session.
        /// </summary>
        Kaseya.Model.Session.AppSession appSession = ADO.ADOGateway.getAppSession();

        /// <summary>
        /// The func flags below are assigned in Page_Load, which runs before postback event
        /// handlers, so every handler reads flags recomputed for the current request rather than
        /// values carried over from an earlier one.
        /// </summary>
        private bool funcScanTask
        {
            get;
            set;
        }
        private bool funcUpdateTask
        {
            get;
            set;
        }
        private bool funcAssignPolicy
        {
            get;
            set;
        }
        private bool funcClientMatching
        {
            get;
            set;
        }
        private bool funcInstallTask
        {
            get;
            set;
        }
        private bool funcUninstallTask
        {
            get;
            set;
        }
        private bool funcRefreshData
        {
            get;
            set;
        }
        private bool funcSendFeedback
        {
            get;
            set;
        }
        private bool funcActivationTask
        {
            get;
            set;
        }

        /// <summary>
        /// Runs on every request, including postbacks, so the grid is rebound and the menus are
        /// rebuilt before any click handler fires; handlers that change data clear
        /// Session["endpointData"] and redirect, so the following GET request rebuilds the table.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Get user rights
            funcScanTask = Common.Plugin.checkFuncAccess(1380102, 138, appSession.AppSessionId);
            funcUpdateTask = Common.Plugin.checkFuncAccess(1380103, 138, appSession.AppSessionId);
            funcAssignPolicy = Common.Plugin.checkFuncAccess(1380104, 138, appSession.AppSessionId);
            funcClientMatching = Common.Plugin.checkFuncAccess(1380105, 138, appSession.AppSessionId);
            funcInstallTask = Common.Plugin.checkFuncAccess(1380106, 138, appSession.AppSessionId);
            funcUninstallTask = Common.Plugin.checkFuncAccess(1380107, 138, appSession.AppSessionId);
            funcActivationTask = Common.Plugin.checkFuncAccess(1380112, 138, appSession.AppSessionId);
            funcRefreshData = Common.Plugin.checkFuncAccess(1380001, 138, appSession.AppSessionId);
            funcSendFeedback = Common.Plugin.checkFuncAccess(1380002, 138, appSession.AppSessionId);

            // Setting Visible to false keeps the button out of the rendered markup entirely; the
            // same pattern is applied to the refresh button below.
            if (funcSendFeedback)
            {
                showFeedbackForm.Enabled = true;
                showFeedbackForm.Visible = true;
            }
            else
            {
                showFeedbackForm.Enabled = false;
                showFeedbackForm.Visible = false;
            }

            if (funcRefreshData)
            {
                actionBarRefresh.Enabled = true;
                actionBarRefresh.Visible = true;
            }
            else
            {
                actionBarRefresh.Enabled = false;
                actionBarRefresh.Visible = false;
            }

            // Becomes true only when the server refresh timestamp differs from the stored one, and
            // then forces the rebuild further down even if a table is cached.
            bool refreshDataTables = false;
            // On arrival from another view the saved sort column is dropped, because it may name a
            // column of that view's table; currentView is replaced only at the end of this method,
            // so here it still names the previous request's view.
            if (Session["currentView"] != null)
            {
                if (Session["currentView"].ToString() != "Endpoints")
                {
                    Session.Remove("sortColumn");
                }
            }

            int pagingStartIndex;
            // The stored paging offset is reused only when the previous request was this view;
            // otherwise paging restarts at row 0. Session.Add replaces an existing key, so it
            // overwrites any offset left by another view, and a stored value that does not parse
            // also falls back to 0.
            if (Session["pagingStartIndex"] != null && Session["currentView"].ToString() == "Endpoints")
            {
                if (!Int32.TryParse(Session["pagingStartIndex"].ToString(), out pagingStartIndex))
                {
                    pagingStartIndex = 0;
                }
            }
            else
            {
                Session.Add("pagingStartIndex", 0);
                pagingStartIndex = 0;
            }

            int pageSize;
            // getPageSize returns text; anything that does not parse as an Int32 gives a page size
            // of 10 rows.
            if (!Int32.TryParse(Common.DataPaging.getPageSize(), out pageSize))
            {
                pageSize = 10;
            }

            // Check sync date
            DataTable serverData = ADO.ADOGateway.InvokeSimpleQuery("SELECT TOP 1 LastRefresh FROM solveren.ERAServer ORDER BY LastRefresh DESC");

            // The newest LastRefresh across all server rows is compared as a string with the value
            // seen last. A first visit or a changed value stores the new one and marks the cache
            // stale, while an empty or null result leaves the cache alone.
            if (serverData != null && serverData.Rows.Count > 0)
            {
                string LastRefresh = serverData.Rows[0]["LastRefresh"].ToString();

                if (Session["endpointLastRefresh"] == null || Session["endpointLastRefresh"].ToString() != LastRefresh)
                {
                    Session.Add("endpointLastRefresh", LastRefresh);
                    refreshDataTables = true;
                }
            }

            // The table is rebuilt only when nothing is cached or the refresh time has moved;
            // paging, sorting and other postbacks reuse the session copy, so new data appears only
            // after a new LastRefresh or after a handler clears the key.
            if (Session["endpointData"] == null || refreshDataTables)
            {
                // Create list of columns to sort by
                string sortColumnList = "";
                // The stored sort column is reused only while this view stays current; otherwise
                // sorting resets to MachineID ascending, and those defaults are written back so
                // getSortDirectionString and the next rebuild start from them.
                if (Session["sortColumn"] != null && Session["currentView"].ToString() == "Endpoints")
                {
                    sortColumnList = Session["sortColumn"].ToString();
                }
                else
                {
                    sortColumnList = "MachineID";
                    Session.Add("sortDirection", "ASC");
                    Session.Add("sortColumn", "MachineID");
                }

                // The stored procedure receives the app session id and writes a table name into
                // the InputOutput parameter, which is declared 100 characters wide; the query
                // below keeps only the agents listed in that table.
                DbParameter[] spParams = new DbParameter[] 
                {   
                    ADOGateway.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input, appSession.AppSessionId),      
                    ADOGateway.CreateParameter("@tableName", DbType.String, 100, ParameterDirection.InputOutput, "")
                };

                // Both a zero return value and a non-empty table name are required; if either is
                // missing, the session cache is left untouched, so any previously cached table
                // keeps showing.
                if (ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", spParams) == 0 && !String.IsNullOrEmpty(spParams[1].Value.ToString()))
                {
                    // Rows come from the client function for this admin, are restricted to the
                    // filtered agent GUIDs and are ordered by the sort column and
                    // Session["sortDirection"]. A missing session key yields null, which
                    // concatenates as an empty string and leaves SQL's default ascending order.
                    DataTable clients = ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.fn_vClients(" + appSession.AdminId + ") a WHERE a.agentGuid IN (SELECT agentGuid FROM " + spParams[1].Value.ToString() + ") ORDER BY " + sortColumnList + " " + Session["sortDirection"]);


                    if (clients != null)
                    {
                        // An empty result removes the cached table so the grid shows no rows; a
                        // null result changes nothing in the session.
                        if (clients.Rows.Count > 0)
                        {
                            // statusIcon is added as a computed column and filled per row by
                            // getIcon; GridViewTemplate writes this column's content as markup
                            // rather than encoded text.
                            clients.Columns.Add("statusIcon");
                            foreach (DataRow row in clients.Rows)
                            {
                                row["statusIcon"] = Common.KaseyaConnect.getIcon(row);
                            }

                            // Session.Add replaces the previous table stored under the same key.
                            Session.Add("endpointData", clients);
                        }
                        else
                        {
                            Session.Remove("endpointData");
                        }
                    }
                }
            }

            if (Session["endpointData"] != null)
            {
                // The session holds a reference to the DataTable itself, so any change made to
                // gridData also affects the cached table.
                DataTable gridData = (DataTable)Session["endpointData"];

                // Columns are cleared and re-added on every load because the template fields need
                // their ITemplate objects in place before DataBind creates the row cells.
                bindColumns(dataGrid);
                // Only a slice is bound, requested with the stored start index and the page size;
                // with a start of 20 and a size of 10, the page that begins at row index 20 is
                // asked for.
                dataGrid.DataSource = Common.DataPaging.getSubsetOfDataTable(gridData, pagingStartIndex, pageSize);
                dataGrid.DataBind();

                // Placing the header row in the TableHeader section renders it inside a thead
                // element, separate from the body rows.
                dataGrid.HeaderRow.TableSection = TableRowSection.TableHeader;
            }
            else
            {
                // Binding a null source clears any rows the grid was showing.
                dataGrid.DataSource = null;
                dataGrid.DataBind();
            }

            // The menus are rebuilt on every request; the deployment package list is bound only on
            // the first request.
            populateColumnSetMenu();
            populateDeploymentMenu();
            populateDeploymentDialogs();

            // Written last so that the checks earlier in the next request see which view that
            // request came from, which decides whether paging and sort state are kept.
            Session.Add("currentView", "Endpoints");
        }

        /// <summary>
        /// Page method called from client script with a policy id and the selection string. It acts
        /// only on the first selected entry and rechecks the same right as funcAssignPolicy,
        /// because a static method cannot read the instance flags.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static void removePolicy_Click(string policyid, string selectedrows)
        {
            if(!String.IsNullOrEmpty(policyid) && !String.IsNullOrEmpty(selectedrows) && selectedrows.Contains('|') && Common.Plugin.checkFuncAccess(1380104, 138, ADO.ADOGateway.getAppSession().AppSessionId))
            {
                // For a selection such as x|y|123,x2|y2|456, the first entry supplies the GUID 123
                // and later entries are ignored.
                string agentGuid = selectedrows.Split(',')[0].Split('|')[2];

                // The policy-to-machine mapping row is deleted, then the agent is flagged with
                // pending_policy = 1. Both values pass through sqlEscape, which doubles their
                // single quotes before they are placed inside the quoted literals.
                ADO.ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE policy_id = '" + sqlEscape(policyid) + "' AND AgentGuid = '" + sqlEscape(agentGuid) + "'");
                ADO.ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid = '" + sqlEscape(agentGuid) + "'");
            }
        }

        /// <summary>
        /// Records which type-1 column set the admin last chose; bindColumns later prefers the set
        /// with LastSelected = 1. The id must parse as an Int64, and zero, one or negative ids only
        /// clear the flags of the admin's sets and the shared AdminID 0 sets.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static void columnManagerMenu_Click(string columnsetid)
        {
            long result;

            if (!String.IsNullOrEmpty(columnsetid) && Int64.TryParse(columnsetid, out result))
            {
                Kaseya.Model.Session.AppSession _appSession = ADO.ADOGateway.getAppSession();

                if (result > 1)
                {
                    ADO.ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 0 WHERE TypeID = 1 AND (AdminID = " + _appSession.AdminId + " OR AdminID = 0)");
                    // Because everything was cleared first, at most one set carries LastSelected =
                    // 1 afterwards. The second statement matches only sets owned by this admin, so
                    // choosing a shared set with an id above 1 leaves no set selected.
                    ADO.ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 1 WHERE ID = " + columnsetid + " AND AdminID = " + _appSession.AdminId);
                }
                else
                {
                    ADO.ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 0 WHERE TypeID = 1 AND (AdminID = " + _appSession.AdminId + " OR AdminID = 0)");
                }
            }
        }

        /// <summary>
        /// Builds the list items as raw markup in a Literal. The value attributes install and
        /// uninstall distinguish the two entries, and a user with neither right gets an empty menu.
        /// </summary>
        private void populateDeploymentMenu()
        {
            deploymentMenuItems.Text = "";

            if (funcInstallTask)
            {
                deploymentMenuItems.Text += "<li value='install'><span class='ui-icon ui-icon-arrowstop-1-s'></span>Install SOLVEREN...</li>";
            }

            if (funcUninstallTask)
            {
                deploymentMenuItems.Text += "<li value='uninstall'><span class='ui-icon ui-icon-arrowstop-1-n'></span>Uninstall SOLVEREN...</li>";
            }
        }

        /// <summary>
        /// Bound only on the first request; on postbacks the drop-down restores its items from view
        /// state, so the chosen package is still available in actionBarInstallSubmit_Click. Calling
        /// DataBind raises the list's DataBound event.
        /// </summary>
        private void populateDeploymentDialogs()
        {
            if (!IsPostBack)
            {
                Common.Classes.DeploymentPackagesPermissions DeploymentPackages = new Common.Classes.DeploymentPackagesPermissions(appSession);
                DataTable ds = DeploymentPackages.getPackages();

                modalDeploymentPackage.DataSource = ds;
                modalDeploymentPackage.DataTextField = "Name";
                modalDeploymentPackage.DataValueField = "ID";
                modalDeploymentPackage.DataBind();
            }
        }

        /// <summary>
        /// Rebuilt on every load. It starts with the fixed manager entry (value 0) and a separator
        /// with an empty value, then lists the shared sets (AdminID 0) before the admin's own sets,
        /// each group by name. The set flagged LastSelected gets a marker icon.
        /// </summary>
        private void populateColumnSetMenu()
        {
            columnManagerMenuItems.Text = "";

            columnManagerMenuItems.Text += "<li value='0'><span class='ui-icon ui-icon-newwin'></span>Column Set Manager...</li>";
            columnManagerMenuItems.Text += "<li value=''>-</li>";

            DataTable columnsets = ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ColumnSet WHERE TypeID = 1 AND (AdminID = 0 OR AdminID = " + appSession.AdminId + ") ORDER BY AdminID ASC,SetName ASC");

            foreach (DataRow row in columnsets.Rows)
            {
                columnManagerMenuItems.Text += ("<li value='" + row["ID"].ToString() + "'>");

                // The bit column converts to the .NET boolean text, so a selected set reads as
                // True.
                if (row["LastSelected"].ToString() == "True")
                {
                    columnManagerMenuItems.Text += "<span class='ui-icon ui-icon-stop'></span>";
                }

                columnManagerMenuItems.Text += (row["SetName"].ToString() + "</li>");
            }
        }

        /// <summary>
        /// Lists, by name, the enabled policies of the server or servers that vClients links to
        /// this agent. With no result, a single item with value 0 and a notice is shown. Policy
        /// names are HTML-encoded, while the ids are written as they come.
        /// </summary>
        private void populateAssignPolicyMenu(string AgentGuid)
        {
            assignPolicyMenuItems.Text = "";

            DataTable policies = ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ERAServerID IN (SELECT ERAServerID FROM solveren.vClients WHERE agentGuid = '" + sqlEscape(AgentGuid) + "') AND enabled = 1 ORDER BY name ASC");

            if (policies != null && policies.Rows.Count > 0)
            {
                foreach (DataRow row in policies.Rows)
                {
                    assignPolicyMenuItems.Text += ("<li value='" + row["ID"].ToString() + "'>");
                    assignPolicyMenuItems.Text += (HttpUtility.HtmlEncode(row["Name"].ToString()) + "</li>");
                }
            }
            else
            {
                assignPolicyMenuItems.Text += "<li value='0'>No policies found.</li>";
            }
        }

        /// <summary>
        /// Builds the grid's columns from scratch in a fixed order: three key columns (ID,
        /// ERAServerID, agentGuid) hidden through the ui-helper-hidden class, the status icon, the
        /// sortable machine name, and then the items of the admin's current column set.
        /// </summary>
        private void bindColumns(GridView gridView)
        {
            gridView.Columns.Clear();

            // Columns hidden by CSS class still render their cells, so the key values stay in the
            // rendered table for each row.
            BoundField autoID = new BoundField();
            autoID.DataField = "ID";
            autoID.HeaderStyle.CssClass = "ui-helper-hidden";
            autoID.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(autoID);

            BoundField erasID = new BoundField();
            erasID.DataField = "ERAServerID";
            erasID.HeaderStyle.CssClass = "ui-helper-hidden";
            erasID.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(erasID);

            BoundField agentID = new BoundField();
            agentID.DataField = "agentGuid";
            agentID.HeaderStyle.CssClass = "ui-helper-hidden";
            agentID.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(agentID);

            TemplateField icon = new TemplateField();
            icon.ItemTemplate = new GridViewTemplate(ListItemType.Item, "statusIcon");
            icon.HeaderText = "";
            gridView.Columns.Add(icon);

            BoundField machine = new BoundField();
            machine.DataField = "MachineId";
            machine.HeaderText = "Name";
            machine.SortExpression = "MachineId";
            gridView.Columns.Add(machine);

            // The subquery picks a single set: a set with LastSelected = 1 comes first, and among
            // equals the shared AdminID 0 set wins over the admin's own. With nothing selected,
            // the shared set is used. Its items are then listed in b.[Index] order.
            DataTable columns = ADO.ADOGateway.InvokeSimpleQuery("SELECT [ItemName] FROM solveren.ColumnSetItems a JOIN solveren.ColumnSetMap b ON a.ID = b.ItemID WHERE b.SetID IN (SELECT TOP 1 ID FROM solveren.ColumnSet WHERE TypeID = 1 AND (AdminID = 0 OR AdminID = " + appSession.AdminId + ") ORDER BY [LastSelected] DESC, AdminID ASC) ORDER BY b.[Index]");

            foreach (DataRow row in columns.Rows)
            {
                TemplateField column = new TemplateField();
                column.ItemTemplate = new GridViewTemplate(ListItemType.Item, row["ItemName"].ToString());
                // Underscores become spaces in the header, so last_connected shows as last
                // connected, while the sort expression keeps the raw name for dataGrid_Sorting.
                column.HeaderText = row["ItemName"].ToString().Replace("_", " ");
                column.SortExpression = row["ItemName"].ToString();
                gridView.Columns.Add(column);
            }
        }

        /// <summary>
        /// Item template for one data column. For each row it adds a PlaceHolder holding an empty
        /// Control whose ID is the column name, and on data binding fills that Control with a
        /// Literal chosen by column. Only ListItemType.Item produces content; any other type gives
        /// an empty PlaceHolder.
        /// </summary>
        public class GridViewTemplate : ITemplate
        {
            ListItemType templateType;
            string columnName;

            public GridViewTemplate(ListItemType type, string column)
            {
                templateType = type;
                columnName = column;
            }

            public void InstantiateIn(System.Web.UI.Control container)
            {
                PlaceHolder placeholder = new PlaceHolder();

                switch (templateType)
                {
                    case ListItemType.Item:

                        Control control = new Control();
                        // OnDataBinding finds this inner Control again through FindControl with
                        // the column name.
                        control.ID = columnName;

                        if (templateType == ListItemType.Item)
                        {
                            placeholder.Controls.Add(control);
                            placeholder.DataBinding += new EventHandler(this.OnDataBinding);
                        }

                        break;
                }

                container.Controls.Add(placeholder);
            }

            /// <summary>
            /// The PlaceHolder's naming container is the GridViewRow, whose DataItem is the bound
            /// row; DataBinder.Eval reads the column by name. A DBNull value adds nothing, leaving
            /// the cell empty.
            /// </summary>
            private void OnDataBinding(Object sender, EventArgs e)
            {
                PlaceHolder placeholder = (PlaceHolder)sender;
                GridViewRow row = (GridViewRow)placeholder.NamingContainer;

                object data = DataBinder.Eval(row.DataItem, columnName);

                if (data != DBNull.Value)
                {
                    switch (columnName)
                    {
                        // The stored text is passed to convertUTCtoTimespan, and its result is
                        // used as the cell text.
                        case "last_connected":
                            Literal lastConnected = new Literal();
                            lastConnected.Text = Common.Time.convertUTCtoTimespan(data.ToString());
                            placeholder.FindControl(columnName).Controls.Add(lastConnected);
                            break;
                        // A non-empty status also styles the whole row. Text containing a pipe,
                        // such as a|b, sets gridRowError and shows Multiple issues..., with a
                        // tooltip of a and b on separate lines; text without a pipe sets
                        // gridRowWarning and shows the encoded text. An empty status leaves both
                        // the row style and the cell empty.
                        case "protection_status_text":
                            Literal protection = new Literal();
                            if(!String.IsNullOrEmpty(data.ToString()))
                            {
                                if(data.ToString().Contains('|'))
                                {
                                    row.CssClass = "gridRowError";
                                    protection.Text = "<span title=\"" + HttpUtility.HtmlEncode(data.ToString()).Replace("|", "\r\n") + "\">Multiple issues...</span>";
                                }
                                else
                                {
                                    row.CssClass = "gridRowWarning";
                                    protection.Text = HttpUtility.HtmlEncode(data.ToString());
                                }
                            }
                            placeholder.FindControl(columnName).Controls.Add(protection);
                            break;
                        case "ip":
                            Literal IPv4 = new Literal();
                            if (data.ToString().Contains("|"))
                                IPv4.Text = HttpUtility.HtmlEncode(data.ToString().Remove(data.ToString().IndexOf("|")));
                            else
                                IPv4.Text = HttpUtility.HtmlEncode(data.ToString());
                            placeholder.FindControl(columnName).Controls.Add(IPv4);
                            break;
                        // Same rule as for ip: only the text before the first pipe is shown.
                        case "mac_address":
                            Literal macAddr = new Literal();
                            if (data.ToString().Contains("|"))
                                macAddr.Text = HttpUtility.HtmlEncode(data.ToString().Remove(data.ToString().IndexOf("|")));
                            else
                                macAddr.Text = HttpUtility.HtmlEncode(data.ToString());
                            placeholder.FindControl(columnName).Controls.Add(macAddr);
                            break;
                        // Every other column, including those added by column sets, is shown as
                        // HTML-encoded text.
                        default:
                            Literal defaultText = new Literal();
                            // the status icon is markup of the plug-in's own (KaseyaConnect.getIcon)
                            defaultText.Text = columnName == "statusIcon" ? data.ToString() : HttpUtility.HtmlEncode(data.ToString());
                            placeholder.FindControl(columnName).Controls.Add(defaultText);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the cached table in memory in the toggled direction, stores it back together with
        /// the new sort column, then reloads the same URL. Because currentView is still Endpoints
        /// on that request, Page_Load keeps the sort column and paging offset. The direction flips
        /// on every click, even when a different column is chosen.
        /// </summary>
        protected void dataGrid_Sorting(object sender, GridViewSortEventArgs e)
        {
            if (Session["endpointData"] != null)
            {
                DataTable gridData = (DataTable)Session["endpointData"];
                gridData = Common.DataSorting.sortDataTable(gridData, e, getSortDirectionString());

                Session.Add("sortColumn", e.SortExpression);
                Session["endpointData"] = gridData;
                // Redirect ends the current response, so the grid is not rendered by this
                // postback.
                Response.Redirect(Request.RawUrl);
            }
        }

        /// <summary>
        /// Toggles Session["sortDirection"] and returns the new value: a missing key becomes ASC,
        /// ASC becomes DESC, DESC becomes ASC, and any other stored text is returned unchanged.
        /// </summary>
        private string getSortDirectionString()
        {
            if (Session["sortDirection"] == null)
            {
                Session["sortDirection"] = "ASC";
            }
            else
            {
                if (Session["sortDirection"].ToString() == "ASC")
                {
                    Session["sortDirection"] = "DESC";
                    return Session["sortDirection"].ToString();
                }
                else if (Session["sortDirection"].ToString() == "DESC")
                {
                    Session["sortDirection"] = "ASC";
                    return Session["sortDirection"].ToString();
                }
            }

            return Session["sortDirection"].ToString();
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL string literal; ab'c
        /// becomes ab''c, and null passes through as null.
        /// </summary>
        private static string sqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Hides every action button first, then shows them again according to the rights and the
        /// first selected agent. An empty selection splits into one empty entry without a pipe, so
        /// every action button stays hidden.
        /// </summary>
        protected void loadProperties_Click(object sender, EventArgs e)
        {
            actionBarUpdate.Enabled = false;
            actionBarUpdate.Visible = false;

            actionBarScan.Enabled = false;
            actionBarScan.Visible = false;

            actionBarActivate.Enabled = false;
            actionBarActivate.Visible = false;

            actionBarAssignPolicy.Enabled = false;
            actionBarAssignPolicy.Visible = false;

            actionbarClientMatching.Enabled = false;
            actionbarClientMatching.Visible = false;

            actionBarDeployment.Enabled = false;
            actionBarDeployment.Visible = false;

            string clientMatchingQuery;
            string[] checkedBoxes = selectedRows.Value.Split(',');

            if (checkedBoxes.Length > 0 && checkedBoxes[0].Contains('|'))
            {
                string AgentGuid = checkedBoxes[0].Split('|')[2];

                // start of function permission checks based on user setting in Kaseya VSA role access
                if (funcInstallTask || funcUninstallTask)
                {
                    actionBarDeployment.Enabled = true;
                    actionBarDeployment.Visible = true;
                }

                // The label shows the agent's display data. The drop-down lists every client with
                // a non-empty ID on servers in this partition, each valued as server id|client
                // id|client name for clientMatchingSaveButton_Click, behind a blank first item
                // that stands for unmatched. If the query returns no rows, the existing items are
                // kept.
                if (funcClientMatching)
                {
                    clientMatchingQuery = "SELECT displayName + ' (' + computerName + ', ' + domainWorkgroup + ', ' + connectionGatewayIp + ')' FROM dbo.vAgents_AgentStatus WHERE agentGuidStr = '" + sqlEscape(AgentGuid) + "'";
                    clientMatchingCurrentAgent.Text = HttpUtility.HtmlEncode(ADO.ADOGateway.ExecuteScalarString(clientMatchingQuery));

                    clientMatchingQuery = "SELECT b.Name, a.ERAServerId,a.id,a.client_name,a.computer_name,a.domain,a.ip FROM solveren.ClientData a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID WHERE a.[ID] != '' AND b.PartitionId = '" + appSession.PartitionStr + "' ORDER BY client_name";

                    DataTable manualClientMatchingVSAData = ADO.ADOGateway.InvokeSimpleQuery(clientMatchingQuery);
                    if (manualClientMatchingVSAData.Rows.Count > 0)
                    {
                        clientMatchingDdl.Items.Clear();
                        clientMatchingDdl.Items.Add(new ListItem("", ""));

                        foreach (DataRow clientRow in manualClientMatchingVSAData.Rows)
                        {
                            clientMatchingDdl.Items.Add(new ListItem(clientRow["client_name"].ToString() + " (" + clientRow["Name"].ToString() + ": " + clientRow["computer_name"].ToString() + ", " + clientRow["domain"].ToString() + ", " + clientRow["ip"].ToString() + ")", clientRow["ERAServerId"].ToString() + "|" + clientRow["id"].ToString() + "|" + clientRow["client_name"].ToString()));

                            // The first part of the selected entry is compared with each client's
                            // id to preselect the current match; Count - 1 points at the item that
                            // was just appended.
                            if (clientRow["id"].ToString() == checkedBoxes[0].Split('|')[0])
                            {
                                clientMatchingDdl.SelectedIndex = clientMatchingDdl.Items.Count - 1;
                            }
                        }
                    }
                    actionbarClientMatching.Enabled = true;
                    actionbarClientMatching.Visible = true;
                }
                else
                {
                    actionbarClientMatching.Enabled = false;
                    actionbarClientMatching.Visible = false;
                }

                // A new properties control is created on each click and placed in the update
                // panel. Adding it to the placeholder runs its lifecycle up to the page's current
                // stage, and its noClient flag is read after that.
                Webpages.SOLVEREN.EndpointProperties epControl = this.LoadControl("EndpointProperties.ascx") as Webpages.SOLVEREN.EndpointProperties;
                epControl.AgentGuid = AgentGuid;
                plDataProperties.Controls.Clear();
                plDataProperties.Controls.Add(epControl);
                upDataProperties.Update();

                // Without a matching client, update, scan and activation stay hidden, and the
                // policy button stays hidden because this return comes before it; only deployment
                // and client matching can remain visible.
                if (epControl.noClient)
                {
                    // If no client found, disable all but matching
                    actionBarUpdate.Enabled = false;
                    actionBarUpdate.Visible = false;
                    actionBarScan.Enabled = false;
                    actionBarScan.Visible = false;
                    actionBarActivate.Enabled = false;
                    actionBarActivate.Visible = false;
                    return;
                }

                if (funcUpdateTask)
                {
                    actionBarUpdate.Enabled = true;
                    actionBarUpdate.Visible = true;
                }

                if (funcScanTask)
                {
                    actionBarScan.Enabled = true;
                    actionBarScan.Visible = true;
                }

                // Activation is offered only when isV5Client returns false for the agent. The
                // license list then holds the licenses of the agent's server, displayed as product
                // and licensee and valued by license_id.
                if (!Common.Plugin.isV5Client(AgentGuid) && funcActivationTask)
                {
                    actionBarActivate.Enabled = true;
                    actionBarActivate.Visible = true;

                    DataTable licenses = ADO.ADOGateway.InvokeSimpleQuery("SELECT license_id, product_name + ' ' + '( ' + licensed_to + ' )' as 'displayField' FROM solveren.LicenseData WHERE ERAServerID IN (SELECT ERAServerID FROM solveren.ClientMetaData WHERE agentGuid = '" + sqlEscape(AgentGuid) + "') ORDER BY licensed_to, product_name");
                    modalActivationLicense.DataSource = licenses;
                    modalActivationLicense.DataValueField = "license_id";
                    modalActivationLicense.DataTextField = "displayField";
                    modalActivationLicense.DataBind();
                }

                // The menu is emptied when the right is missing so that items built for an earlier
                // selection do not remain in the Literal.
                if (funcAssignPolicy)
                {
                    populateAssignPolicyMenu(AgentGuid);
                    actionBarAssignPolicy.Enabled = true;
                    actionBarAssignPolicy.Visible = true;
                }
                else
                {
                    assignPolicyMenuItems.Text = "";
                    actionBarAssignPolicy.Enabled = false;
                    actionBarAssignPolicy.Visible = false;
                }
            }
        }

        /// <summary>
        /// Only a session in partition 1 triggers a data refresh and writes an audit entry; every
        /// caller clears the cached grid and reloads the page, so the others just rebuild from the
        /// current database.
        /// </summary>
        protected void actionBarRefresh_Click(object sender, EventArgs e)
        {
            if (appSession.PartitionStr == "1")
            {
                Common.Plugin.refreshData(true);
                Common.Plugin.writeAuditLog(appSession.AdminId.ToString(), "Refresh Data triggered.");
            }

            Session["endpointData"] = null;
            // The redirect turns the postback into a GET request, which rebuilds the grid because
            // the cache key was cleared.
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>
        /// Collects every selected entry, not just the first. The trailing comma is trimmed, each
        /// entry needs at least two parts and a non-empty first part, and its first two parts
        /// become an eraClient; 5|2|123,7|2|456, yields clients (5,2) and (7,2). An empty selection
        /// creates no task.
        /// </summary>
        protected void actionBarScan_Click(object sender, EventArgs e)
        {
            string[] checkboxes = selectedRows.Value.TrimEnd(',').Split(',');

            List<Common.Classes.eraClient> Clients = new List<Common.Classes.eraClient>();

            foreach (string checkbox in checkboxes)
            {
                string[] parts = checkbox.Split('|');

                if (parts.Length >= 2)
                {
                    if (parts[0] != "")
                        Clients.Add(new Common.Classes.eraClient(parts[0], parts[1]));
                }
            }

            if (Clients.Count > 0)
            {
                Common.Scan.createScanTask(Clients, "Scan Task", "Created by the Kaseya Plug-in");
            }
        }

        /// <summary>
        /// Uses the same selection parsing as the scan handler and passes all collected clients to
        /// createUpdateTask.
        /// </summary>
        protected void actionBarUpdate_Click(object sender, EventArgs e)
        {
            string[] checkboxes = selectedRows.Value.TrimEnd(',').Split(',');

            List<Common.Classes.eraClient> Clients = new List<Common.Classes.eraClient>();

            foreach (string checkbox in checkboxes)
            {
                string[] parts = checkbox.Split('|');

                if (parts.Length >= 2)
                {
                    if (parts[0] != "")
                        Clients.Add(new Common.Classes.eraClient(parts[0], parts[1]));
                }
            }

            if (Clients.Count > 0)
            {
                Common.Update.createUpdateTask(Clients);
            }
        }

        /// <summary>
        /// Uses only the first selected entry's agent GUID and the policy id held in the hidden
        /// field selectedPolicy, and only when the freshly computed right allows it.
        /// </summary>
        protected void actionBarPolicySubmit_Click(object sender, EventArgs e)
        {
            string[] checkboxes = selectedRows.Value.Split(',');

            if (funcAssignPolicy && checkboxes.Length > 0 && checkboxes[0].Contains('|'))
            {
                string AgentGuid = checkboxes[0].Split('|')[2];

                Common.Policy.assignPolicy(AgentGuid, selectedPolicy.Value);
            }
        }

        /// <summary>
        /// A value containing a pipe is split into server id, client id and client name (parts 0, 1
        /// and 2) and stored on the agent's metadata with pending_policy = 1. The blank item
        /// instead sets ClientID to -1 and clears the server and name without touching
        /// pending_policy. In both cases an audit entry is written and the cache is cleared.
        /// </summary>
        protected void clientMatchingSaveButton_Click(object sender, EventArgs e)
        {
            string[] checkboxes = selectedRows.Value.Split(',');

            if (checkboxes.Length > 0 && checkboxes[0].Contains('|'))
            {
                string AgentGuid = checkboxes[0].Split('|')[2];

                if (clientMatchingDdl.SelectedValue != "" && clientMatchingDdl.SelectedValue.Contains('|'))
                {
                    // The server id goes into the statement as an unquoted number, while the
                    // client id and name go in as quoted strings.
                    ADO.ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = '" + sqlEscape(clientMatchingDdl.SelectedItem.Value.Split('|')[1]) + "', ERAServerID = " + clientMatchingDdl.SelectedItem.Value.Split('|')[0] + ", client_name = '" + sqlEscape(clientMatchingDdl.SelectedItem.Value.Split('|')[2]) + "', pending_policy = 1 WHERE agentGuid = '" + sqlEscape(AgentGuid) + "'");
                    Common.Plugin.writeAuditLog(appSession.AdminId.ToString(), "Kaseya Agent (" + AgentGuid + ") manually matched to SOLVEREN client (" + clientMatchingDdl.SelectedItem.Text + ").");
                }
                else
                {
                    ADO.ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = '-1', ERAServerID = NULL, client_name = '' WHERE agentGuid = '" + sqlEscape(AgentGuid) + "'");
                    Common.Plugin.writeAuditLog(appSession.AdminId.ToString(), "Kaseya Agent (" + AgentGuid + ") manually unmatched from SOLVEREN client.");
                }
            }

            Session["endpointData"] = null;
            Response.Redirect(Request.RawUrl);
        }

        /// <summary>
        /// Requires a package choice, otherwise an error text is set and nothing is scheduled. Each
        /// selected entry with a pipe runs sp_ScriptRunNow for its agent with a fixed script id. A
        /// returned assignment id then gets the packageId prompt variable, marks the metadata
        /// Install Scheduled and writes an audit entry.
        /// </summary>
        protected void actionBarInstallSubmit_Click(object sender, EventArgs e)
        {
            bool failed = false;
            string message = "";
            string[] checkboxes = selectedRows.Value.Split(',');

            if (checkboxes.Length > 0 && checkboxes[0].Contains('|'))
            {
                if(String.IsNullOrWhiteSpace(modalDeploymentPackage.SelectedValue))
                {
                    modalDeploymentError.Text = "You must select a deployment package!";
                    return;
                }

                foreach (string checkbox in checkboxes)
                {
                    if (checkbox.Contains('|'))
                    {
                        string AgentGuid = checkbox.Split('|')[2];

                        if (!String.IsNullOrEmpty(AgentGuid))
                        {
                            // The agent GUID part must be numeric text, because Convert.ToDecimal
                            // throws on anything else and that aborts the whole loop.
                            DbParameter[] spParams = new DbParameter[] 
                            {   
                                ADOGateway.CreateParameter("@scriptID", DbType.Int32, ParameterDirection.Input, 1380000002),      
                                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, ParameterDirection.Input, Convert.ToDecimal(AgentGuid)),
                                ADOGateway.CreateParameter("@adminName", DbType.String, ParameterDirection.Input, "SOLVEREN"),
                                ADOGateway.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.InputOutput, 0)
                            };
                            ADOGateway.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNow", spParams);

                            // The InputOutput parameter returns the assignment id. A value of 0,
                            // the same as the value passed in, is treated as no assignment: the
                            // entry is skipped without being marked as failed.
                            if (spParams[3].Value.ToString() != "0")
                            {
                                DbParameter[] spPromptVarParam = new DbParameter[] 
                                {   
                                    ADOGateway.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.Input, Convert.ToInt32(spParams[3].Value.ToString())),      
                                    ADOGateway.CreateParameter("@varName", DbType.String, ParameterDirection.Input, "packageId"),      
                                    ADOGateway.CreateParameter("@varValue", DbType.String, ParameterDirection.Input, modalDeploymentPackage.SelectedValue)
                                };
                                ADOGateway.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNowAddPromptVar", spPromptVarParam);

                                // Install clears pending_delete and pending_activation but leaves
                                // pending_policy as it was, whereas the uninstall handler also
                                // clears pending_policy.
                                ADO.ADOGateway.Execute("UPDATE solveren.ClientMetaData SET deployment_status = 'Install Scheduled', deployment_date = GETUTCDATE(), deployment_admin = '" + appSession.AdminId + "', deployment_id = " + modalDeploymentPackage.SelectedValue + ", pending_delete = 0, pending_activation = 0 WHERE agentGuid = '" + AgentGuid + "'");
                                Common.Plugin.writeAuditLog(appSession.AdminId.ToString(), "SOLVEREN Install Triggered (" + AgentGuid + ")");
                            }
                        }
                        else
                        {
                            failed=true;
                            message = "Deployment Task failed. Invalid agentGuid.";
                        }
                    }
                }
            }

            // Only one startup script is registered, under the key UpdateMsg. A single entry with
            // an empty GUID shows the failure dialog even when the other entries were scheduled.
            if (failed)
            {
                System.Web.UI.ScriptManager.RegisterStartupScript(this, typeof(System.Web.UI.Page), "UpdateMsg", "installDialogFailed(\"" + message + "\");", true);
            }
            else
            {
                System.Web.UI.ScriptManager.RegisterStartupScript(this, typeof(System.Web.UI.Page), "UpdateMsg", "installDialog();", true);
            }
        }

        /// <summary>
        /// Follows the install handler with a different fixed script id and without a package
        /// check. It passes the two password boxes as the prompt variables Password and
        /// AgentPassword, then marks the metadata Uninstall Scheduled with deployment_id 0 and all
        /// three pending flags cleared.
        /// </summary>
        protected void actionBarUnInstallSubmit_Click(object sender, EventArgs e)
        {
            bool failed = false;
            string message = "";
            string[] checkboxes = selectedRows.Value.Split(',');

            if (checkboxes.Length > 0 && checkboxes[0].Contains('|'))
            {
                foreach (string checkbox in checkboxes)
                {
                    if (checkbox.Contains('|'))
                    {
                        string AgentGuid = checkbox.Split('|')[2];

                        if (!String.IsNullOrEmpty(AgentGuid))
                        {
                            DbParameter[] spParams = new DbParameter[] 
                            {   
                                ADOGateway.CreateParameter("@scriptID", DbType.Int32, ParameterDirection.Input, 1380000003),      
                                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, ParameterDirection.Input, Convert.ToDecimal(AgentGuid)),
                                ADOGateway.CreateParameter("@adminName", DbType.String, ParameterDirection.Input, "SOLVEREN"),
                                ADOGateway.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.InputOutput, 0)
                            };
                            ADOGateway.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNow", spParams);

                            // As in the install handler, an assignment id of 0 skips the prompt
                            // variables, the metadata update and the audit entry for that agent.
                            if (spParams[3].Value.ToString() != "0")
                            {
                                DbParameter[] spPromptVarParam = new DbParameter[] 
                                {   
                                    ADOGateway.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.Input, Convert.ToInt32(spParams[3].Value.ToString())),      
                                    ADOGateway.CreateParameter("@varName", DbType.String, ParameterDirection.Input, "Password"),      
                                    ADOGateway.CreateParameter("@varValue", DbType.String, ParameterDirection.Input, modalDeploymentUninstallPassword.Text)
                                };
                                ADOGateway.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNowAddPromptVar", spPromptVarParam);

                                DbParameter[] spAgentPromptVarParam = new DbParameter[] 
                                {   
                                    ADOGateway.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.Input, Convert.ToInt32(spParams[3].Value.ToString())),      
                                    ADOGateway.CreateParameter("@varName", DbType.String, ParameterDirection.Input, "AgentPassword"),      
                                    ADOGateway.CreateParameter("@varValue", DbType.String, ParameterDirection.Input, modalDeploymentAgentUninstallPassword.Text)
                                };
                                ADOGateway.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNowAddPromptVar", spAgentPromptVarParam);

                                ADO.ADOGateway.Execute("UPDATE solveren.ClientMetaData SET deployment_status = 'Uninstall Scheduled', deployment_date = GETUTCDATE(), deployment_admin = '" + appSession.AdminId + "', deployment_id = 0, pending_delete = 0, pending_activation = 0, pending_policy = 0 WHERE agentGuid = '" + AgentGuid + "'");
                                Common.Plugin.writeAuditLog(appSession.AdminId.ToString(), "SOLVEREN Uninstall Triggered (" + AgentGuid + ")");
                            }
                        }
                        else
                        {
                            failed = true;
                            message = "Deployment Task failed. Invalid agentGuid.";
                        }
                    }
                }
            }

            if (failed)
            {
                System.Web.UI.ScriptManager.RegisterStartupScript(this, typeof(System.Web.UI.Page), "UpdateMsg", "installDialogFailed(\"" + message + "\");", true);
            }
            else
            {
                System.Web.UI.ScriptManager.RegisterStartupScript(this, typeof(System.Web.UI.Page), "UpdateMsg", "installDialog();", true);
            }
        }

        /// <summary>
        /// Shows the primary server and a product description for the chosen package. Product codes
        /// 0, 1 and 2 select the text, and any other code leaves the previous product text in
        /// place. No matching row, more than one row, or an empty selection clears both labels.
        /// </summary>
        protected void modalDeploymentPackage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(modalDeploymentPackage.SelectedValue))
            {
                DataTable packageData = ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.vDeploymentPackages WHERE ID = " + modalDeploymentPackage.SelectedValue);

                if (packageData != null && packageData.Rows.Count == 1)
                {
                    modalDeploymentServer.Text = packageData.Rows[0]["primary_server"].ToString();

                    switch (packageData.Rows[0]["Product"].ToString())
                    {
                        case "0":
                            modalDeploymentProduct.Text = "Auto select and download latest at time of deployment. (EEA for Workstations, EFSW for Servers)";
                            break;
                        case "1":
                            modalDeploymentProduct.Text = "Auto select and download latest at time of deployment. (EES for Workstations, EFSW for Servers)";
                            break;
                        case "2":
                            modalDeploymentProduct.Text = "Custom Deployment Package";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    modalDeploymentServer.Text = "";
                    modalDeploymentProduct.Text = "";
                }
            }
            else
            {
                modalDeploymentServer.Text = "";
                modalDeploymentProduct.Text = "";
            }
        }

        /// <summary>
        /// Same lookup as the selection handler, run after binding. With no explicit choice, a
        /// DropDownList reports its first item as selected, so the labels then describe that
        /// package.
        /// </summary>
        protected void modalDeploymentPackage_DataBound(object sender, EventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(modalDeploymentPackage.SelectedValue))
            {
                DataTable packageData = ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.vDeploymentPackages WHERE ID = " + modalDeploymentPackage.SelectedValue);

                if (packageData != null && packageData.Rows.Count == 1)
                {
                    modalDeploymentServer.Text = packageData.Rows[0]["primary_server"].ToString();

                    switch (packageData.Rows[0]["Product"].ToString())
                    {
                        case "0":
                            modalDeploymentProduct.Text = "Auto select and download latest at time of deployment. (EEA for Workstations, EFSW for Servers)";
                            break;
                        case "1":
                            modalDeploymentProduct.Text = "Auto select and download latest at time of deployment. (EES for Workstations, EFSW for Servers)";
                            break;
                        case "2":
                            modalDeploymentProduct.Text = "Custom Deployment Package";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    modalDeploymentServer.Text = "";
                    modalDeploymentProduct.Text = "";
                }
            }
            else
            {
                modalDeploymentServer.Text = "";
                modalDeploymentProduct.Text = "";
            }
        }

        /// <summary>
        /// Requires both a license and a non-empty selection. Only the first selected entry becomes
        /// a client, using the same two-part parsing as the scan handler, and the result dialog is
        /// requested only when a task was created.
        /// </summary>
        protected void actionBarActivateSubmit_Click(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(modalActivationLicense.SelectedValue) && !String.IsNullOrEmpty(selectedRows.Value))
            {
                string licKey = modalActivationLicense.SelectedValue;

                string[] checkboxes = selectedRows.Value.TrimEnd(',').Split(',');

                List<Common.Classes.eraClient> Clients = new List<Common.Classes.eraClient>();

                string[] parts = checkboxes[0].Split('|');

                if (parts.Length >= 2)
                {
                    if (parts[0] != "")
                        Clients.Add(new Common.Classes.eraClient(parts[0], parts[1]));
                }

                if (Clients.Count > 0)
                {
                    Common.Activate.createActivationTask(Clients, licKey);
                    ScriptManager.RegisterStartupScript(this, typeof(System.Web.UI.Page), "UpdateMsg", "activationResultDialog();", true);
                }
            }
        }
    }
}
