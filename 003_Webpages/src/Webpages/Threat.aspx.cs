/*
 * Lists threat records for the current administrator in a paged grid. The records are restricted
 * to agents in a per-session filter table and cached in Session["threatData"] until the newest ERA
 * server LastRefresh moves. Page_Load sets button access, decides whether to re-query, rebuilds
 * the columns from the selected type-2 column set and binds one page of the cache. The sort and
 * refresh handlers only change the cache or sort keys and redirect, leaving binding to the next
 * load. Sort, paging and currentView keys are shared with the scan page, so switching views resets
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Kaseya.Model;
using Kaseya.Model.Session;
using Kaseya.DataAccess.ADO;
using System.Data;
using System.Data.Common;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using System.Web.Services;
using SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class Threat : System.Web.UI.Page
    {
        /// <summary>
        /// Read again for every request; AdminId and AppSessionId tie the rights, filter and column
        /// sets to this administrator and session.
        /// </summary>
        AppSession appSession = ADOGateway.getAppSession();

        bool funcRefreshData { get; set; }
        bool funcSendFeedback { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {

            // Evaluated on each request; the two flags serve only to show or hide the feedback and
            // refresh buttons.
            funcRefreshData = Common.Plugin.checkFuncAccess(1380001, 138, appSession.AppSessionId);
            funcSendFeedback = Common.Plugin.checkFuncAccess(1380002, 138, appSession.AppSessionId);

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

            bool refreshDataTables = false;

            // A previous load on another view removes sortColumn, so a reload here starts again
            // from the default column.
            if (Session["currentView"] != null && Session["currentView"].ToString() != "Threats")
            {
                Session.Remove("sortColumn");
            }

            int startIndex;
            // pagingStartIndex is used only when the last view was Threats; otherwise paging
            // starts at row 0, as it also does for text that does not parse.
            if (Session["pagingStartIndex"] != null && Session["currentView"].ToString() == "Threats")
            {
                if (!Int32.TryParse(Session["pagingStartIndex"].ToString(), out startIndex)) startIndex = 0;
            }
            else
            {
                Session.Add("pagingStartIndex", 0);
                startIndex = 0;
            }

            int pageSize;
            // A page size that is not an integer falls back to 10.
            if (!Int32.TryParse(DataPaging.getPageSize(), out pageSize)) pageSize = 10;

            // Comparing the newest LastRefresh with threatLastRefresh tells whether the data
            // changed since this page last loaded; the first load of a session always counts as
            // changed.
            DataTable refreshData = ADOGateway.InvokeSimpleQuery("SELECT TOP 1 LastRefresh FROM solveren.ERAServer ORDER BY LastRefresh DESC");
            if (refreshData != null)
            {
                if (refreshData.Rows.Count > 0)
                {
                    string lastRefresh = refreshData.Rows[0]["LastRefresh"].ToString();
                    if (Session["threatLastRefresh"] == null || (Session["threatLastRefresh"] != null && Session["threatLastRefresh"].ToString() != lastRefresh))
                    {
                        Session.Add("threatLastRefresh", lastRefresh);
                        refreshDataTables = true;
                    }
                }
            }

            // A cached table with no newer refresh is bound as is, keeping any earlier in-memory
            // sort.
            if (Session["threatData"] == null | refreshDataTables)
            {
                string sortColumn = "";
                // Without a sort column from this view, date_occurred_local DESC becomes the
                // stored default, so the first header click sorts ascending.
                if (Session["sortColumn"] != null && Session["currentView"].ToString() == "Threats")
                {
                    sortColumn = (Session["sortColumn"].ToString());
                }
                else
                {
                    sortColumn = "date_occurred_local";
                    Session.Add("sortColumn", "date_occurred_local");
                    Session.Add("sortDirection", "DESC");
                }

                // The procedure receives the session ID and fills the empty 100-character in/out
                // @tableName; the threat query runs only when it returns 0 and that name is
                // non-empty.
                DbParameter[] sProcParams = 
                       {   Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input,appSession.AppSessionId),
                           Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@tableName", DbType.String, 100, ParameterDirection.InputOutput, "")
                       };

                // Otherwise threatData is left unchanged, whether it held an older table or
                // nothing.
                if (Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", sProcParams) == 0 && !string.IsNullOrEmpty(sProcParams[1].Value.ToString()))
                {
                    // The table named by the procedure supplies the agentGuid values that restrict
                    // fn_vThreats. The stored column and direction form the ORDER BY, for example
                    // date_occurred_local DESC.
                    DataTable Threats = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.fn_vThreats(" + appSession.AdminId + ") a WHERE a.agentGuid IN (SELECT agentGuid FROM " + sProcParams[1].Value.ToString() + ") ORDER BY " + sortColumn + " " + Session["sortDirection"]);

                    if (Threats != null)
                    {
                        // An empty result removes threatData, so the grid shows nothing and the
                        // next load asks again. Otherwise each row gets a statusIcon from
                        // KaseyaConnect.getIcon before caching.
                        if (Threats.Rows.Count > 0)
                        {
                            Threats.Columns.Add("statusIcon");

                            foreach (DataRow row in Threats.Rows)
                            {
                                row["statusIcon"] = KaseyaConnect.getIcon(row);
                            }

                            Session.Add("threatData", Threats);
                        }
                        else
                        {
                            Session.Remove("threatData");
                        }
                    }
                }
                
            }
            if (Session["threatData"] != null)
            {
                DataTable dataTable = (DataTable)Session["threatData"];
                if (startIndex >= dataTable.Rows.Count) { startIndex = 0; Session["pagingStartIndex"] = 0; }   // a refresh left fewer rows than the page's start
                // Columns are built fresh each time, picking up any column-set change made through
                // the menu.
                bindColumns(dataGrid);
                // The whole cached table goes to DataPaging with the start index and page size,
                // for example start 10 and size 10; only the returned subset reaches the grid.
                dataGrid.DataSource = DataPaging.getSubsetOfDataTable(dataTable, startIndex, pageSize);
                dataGrid.DataBind();
                // Puts the header row into a thead element when the grid renders.
                dataGrid.HeaderRow.TableSection = TableRowSection.TableHeader; 
            }
            else
            {
                dataGrid.DataSource = null;
                dataGrid.DataBind();
            }

            // Repopulated on every load to reflect the current LastSelected flags.
            populateColumnSetMenu();

            // Stored at the end so the next load, here or on the scan page, sees which view came
            // last.
            Session.Add("currentView", "Threats");
        }

        /// <summary>
        /// Handled after Page_Load. Reorders the cached table in memory with the next direction and
        /// remembers the column for later SQL reloads. It then redirects so a fresh GET binds the
        /// new order; it does nothing when no cache exists.
        /// </summary>
        protected void dataGrid_Sorting(object sender, GridViewSortEventArgs e)
        {
            if (Session["threatData"] != null)
            {
                DataTable dataTable = (DataTable)Session["threatData"];
                dataTable = DataSorting.sortDataTable(dataTable, e, getSortDirectionString());
                Session.Add("sortColumn", e.SortExpression);
                Session["threatData"] = dataTable;

                //rebind the grid
                Response.Redirect(Request.RawUrl);
            }
        
        }

        /// <summary>
        /// One toggle shared by all columns: null becomes ASC, ASC becomes DESC, DESC becomes ASC,
        /// and unknown text comes back unchanged. After the DESC default, the first click gives
        /// ASC.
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
        /// Static page method reached from client script. It reads the application session itself
        /// and ignores input that is empty or not an integer.
        /// </summary>
        [System.Web.Services.WebMethod]
        public static void columnManagerMenu_Click(string columnsetid)
        {
            long columnSetIDLong = 0;
            if (!String.IsNullOrEmpty(columnsetid) && Int64.TryParse(columnsetid, out columnSetIDLong))
            {

                AppSession appSession = ADOGateway.getAppSession();

                // For an ID above 1, every type-2 set owned by this administrator or shared
                // (AdminID 0) is unmarked, then the chosen ID is marked only if this administrator
                // owns it. Choosing a shared set therefore leaves all unmarked, and bindColumns
                // takes the lowest AdminID.
                if (columnSetIDLong > 1)
                {
                    ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 0 WHERE TypeID = 2 AND (AdminID = " + appSession.AdminId + " OR AdminID = 0)");
                    ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 1 WHERE ID = " + columnSetIDLong + " AND AdminID = " + appSession.AdminId + "");
                }
                else
                {
                    // An ID of 1 or below, the manager entry's 0 included, just clears the marks.
                    ADOGateway.Execute("UPDATE solveren.ColumnSet SET LastSelected = 0 WHERE TypeID = 2 AND (AdminID = " + appSession.AdminId + " OR AdminID = 0)");
                }
            }
        }

        /// <summary>
        /// Emits raw list items: value 0 for the manager entry, an empty value for the separator,
        /// then each type-2 set available to this administrator, ordered by AdminID and then by
        /// name.
        /// </summary>
        private void populateColumnSetMenu()
        {
            columnManagerMenuItems.Text = "";
            columnManagerMenuItems.Text += "<li value='0'><span class='ui-icon ui-icon-newwin'></span>Column Set Manager...</li>";
            columnManagerMenuItems.Text += "<li value=''>-</li>";

            DataTable ColumnSetMenuTable = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ColumnSet WHERE TypeID = 2 AND (AdminID = 0 OR AdminID = " + appSession.AdminId + ") ORDER BY AdminID ASC,SetName ASC");
            foreach (DataRow row in ColumnSetMenuTable.Rows)
            {
                // The set ID becomes the item value. A LastSelected bit turns into the text "True"
                // and adds the marker span, and set names are HTML-encoded.
                columnManagerMenuItems.Text += "<li value='" + row["ID"].ToString() + "'>";

                if (row["LastSelected"].ToString() == "True")
                {
                    columnManagerMenuItems.Text += "<span class='ui-icon ui-icon-stop'></span>";
                }
                columnManagerMenuItems.Text += HttpUtility.HtmlEncode(row["SetName"].ToString()) + "</li>";
            }
        }

        #region binding table columns
        /// <summary>
        /// Clears and re-adds all columns: hidden threat_id, ERAServerID and agentGuid, the icon,
        /// the machine name, then the chosen set's items.
        /// </summary>
        private void bindColumns(GridView gridView)
        {
            gridView.Columns.Clear();
            BoundField idColl = new BoundField();
            idColl.DataField = "threat_id";
            // ui-helper-hidden keeps these cells out of view while their values remain in the row
            // markup.
            idColl.HeaderStyle.CssClass = "ui-helper-hidden";
            idColl.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(idColl);

            BoundField eraSerIdColl = new BoundField();
            eraSerIdColl.DataField = "ERAServerID";
            eraSerIdColl.HeaderStyle.CssClass = "ui-helper-hidden";
            eraSerIdColl.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(eraSerIdColl);

            BoundField agentGuidColl = new BoundField();
            agentGuidColl.DataField = "agentGuid";
            agentGuidColl.HeaderStyle.CssClass = "ui-helper-hidden";
            agentGuidColl.ItemStyle.CssClass = "ui-helper-hidden";
            gridView.Columns.Add(agentGuidColl);

            // With no header text or sort expression the icon column is not sortable; MachineId
            // next to it is sortable under the title Name.
            TemplateField statusIconColl = new TemplateField();
            statusIconColl.ItemTemplate = new GridViewTemplate(ListItemType.Item, "statusIcon");
            statusIconColl.HeaderText = "";
            gridView.Columns.Add(statusIconColl);

            BoundField statusMachineId = new BoundField();
            statusMachineId.DataField = "MachineId";
            statusMachineId.HeaderText = "Name";
            statusMachineId.SortExpression = "MachineId";
            gridView.Columns.Add(statusMachineId);

            //get the last selected column set
            DataTable ColumnsTable = ADOGateway.InvokeSimpleQuery("SELECT [ItemName] FROM solveren.ColumnSetItems a JOIN solveren.ColumnSetMap b ON a.ID = b.ItemID WHERE b.SetID IN (SELECT TOP 1 ID FROM solveren.ColumnSet WHERE TypeID = 2 AND (AdminID = 0 OR AdminID = " + appSession.AdminId + ") ORDER BY [LastSelected] DESC, AdminID ASC) ORDER BY b.[Index]");

            // The query yields the items of one set in map Index order: a LastSelected set if any,
            // otherwise the one with the lowest AdminID. No set means only the fixed columns.
            foreach (DataRow row in ColumnsTable.Rows)
            {
                TemplateField customColumn = new TemplateField();
                customColumn.ItemTemplate = new GridViewTemplate(ListItemType.Item, row["ItemName"].ToString());
                // Underscores become spaces in headers; the unchanged ItemName is the sort
                // expression the sort handler saves.
                customColumn.HeaderText = row["ItemName"].ToString().Replace("_", " ");
                customColumn.SortExpression = row["ItemName"].ToString();
                gridView.Columns.Add(customColumn);
            }

        }

        #region data binding
        /// <summary>
        /// Per-row cell renderer: InstantiateIn nests an empty control named after the column in a
        /// placeholder, and the placeholder's DataBinding event fills it from the row.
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

            public void InstantiateIn(Control container)
            {
                PlaceHolder plc = new PlaceHolder();
                Control ctrl = new Control();
                ctrl.ID = columnName;

                // Only ListItemType.Item is passed in this page, so the binding handler is always
                // wired.
                switch (templateType)
                {
                    case ListItemType.Item:
                        plc.Controls.Add(ctrl);
                        plc.DataBinding += new EventHandler(OnDataBinding);
                        break;
                }
                container.Controls.Add(plc);
            }

            private void OnDataBinding(Object sender, EventArgs e)
            {
                PlaceHolder container;
                container = (PlaceHolder)sender;
                // The GridViewRow is the placeholder's naming container and carries the bound row;
                // a database null leaves the cell blank.
                GridViewRow row = (GridViewRow)container.NamingContainer;
                object dataValue = DataBinder.Eval(row.DataItem, columnName);

                if (dataValue != DBNull.Value)
                {
                    switch (columnName)
                    {
                        case "mac_address":
                            Literal litMacAddress = new Literal();
                            // The value is cut at the first "|", so "A|B" shows as "A".
                            if (dataValue.ToString().Contains("|"))
                            {
                                litMacAddress.Text = HttpUtility.HtmlEncode(dataValue.ToString().Remove(dataValue.ToString().IndexOf("|")));
                            }
                            else
                            {
                                litMacAddress.Text = HttpUtility.HtmlEncode(dataValue.ToString());
                            }
                            container.FindControl(columnName).Controls.Add(litMacAddress);
                            break;
                        default:
                            Literal defaultBinder = new Literal();
                            defaultBinder.Text = columnName == "statusIcon" ? dataValue.ToString() : HttpUtility.HtmlEncode(dataValue.ToString());   // the status icon is the page's own markup
                            container.FindControl(columnName).Controls.Add(defaultBinder);
                            break;
                    }
                }
            }
        }
        #endregion
        #endregion

        protected void loadProperties_Click(object sender, EventArgs e)
        {

            // Entries in the hidden field are comma-separated; only the first is considered.
            string[] selectedRowData = selectedRows.Value.Split(',');

            if (selectedRowData.Length > 0)
            {
                // The entry must look like id|eraServerId: "42|7" sets threatId 42 and eraServerId
                // 7, and an entry without "|" loads nothing.
                if (selectedRowData[0].Contains('|'))
                {
                    string threatID = selectedRowData[0].Split('|')[0];
                    string eraServerID = selectedRowData[0].Split('|')[1];

                    Control ctrl = LoadControl("ThreatProperties.ascx");
                    ThreatProperties threatProperties = ctrl as ThreatProperties;
                    threatProperties.threatId = threatID;
                    threatProperties.eraServerId = eraServerID;

                    // Replaces any earlier properties control for this request and re-renders only
                    // the update panel.
                    plDataProperties.Controls.Clear();
                    plDataProperties.Controls.Add(threatProperties);

                    upDataProperties.Update();
                }
            }
        }

        protected void actionBarRefresh_Click(object sender, EventArgs e)
        {
            // Only partition "1" triggers the refresh and the audit entry. Every partition clears
            // threatData and redirects, so the next load queries again.
            if (appSession.PartitionStr == "1")
            {
                Common.Plugin.refreshData(true);
                Common.Plugin.writeAuditLog(appSession.AdminId.ToString(), "Refresh Data triggered.");
            }
            Session["threatData"] = null;
            Response.Redirect(Request.RawUrl);
        }

    }
}
