/*
 * Supplies slice data for a pie chart dashboard part, parsed from a pipe-separated Data string of
 * six fields: x item ID, y item ID, top count, sort column, sort order and allow-null flag. The
 * IDs are resolved through solveren.DashboardPartItems into a view and two column expressions. The
 * code then counts y per x value in that view, keeping only agents from the session's filtered
 * machine table. The rows are emitted as comma-separated {x:'…',y:n} literals in ChartData for the
 * page's script, and ChartData stays empty if any check or the query fails.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.UI;
using Kaseya.DataAccess.ADO;
using Kaseya.Commons.DataAccess.ADO;

using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts
{
    public partial class partPieChart : System.Web.UI.UserControl
    {
        /// <summary>
        /// Regenerated on every load, postbacks included.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            getChartData();
        }

        //Public control exposed Data, Position, and Filter Properties
        public string Data { get; set; }
        public string Position { get; set; }
        public string Filter { get; set; }

        //Create Dynamic Part ID based on Position
        public string getPosition()
        {
            // For example, Position "4" gives the element ID "dashboardPartPosition4".
            return "dashboardPartPosition" + Position;
        }

        protected void getChartData()
        {
            string chartData = "";

            if (!string.IsNullOrEmpty(Data))
            {
                string[] inputData = Data.Split('|');
                int xItemID;
                int yItemID;

                // Requires exactly six fields with integer x and y IDs, such as "5|8|||ASC|false";
                // other input leaves ChartData empty.
                if (inputData.Length == 6 && !string.IsNullOrEmpty(inputData[0]) && !string.IsNullOrEmpty(inputData[1]) && int.TryParse(inputData[0], out xItemID) && int.TryParse(inputData[1], out yItemID))
                {
                    Kaseya.Model.Session.AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();

                    DbParameter[] spParameters = {
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input, appSession.AppSessionId),
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@tableName", DbType.String, 100, ParameterDirection.InputOutput, "")
                    };
                    // A return of 0 means @tableName now names the table of agents this session
                    // may see.
                    int filterStatus = Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", spParameters);

                    if (filterStatus == 0)
                    {
                        // Gets every item in the x item's view; the check that follows requires
                        // the y item to be among them, so both come from one view.
                        DataTable dashParts = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPartItems WHERE ViewValue IN (SELECT ViewValue FROM solveren.DashboardPartItems WHERE ID = " + xItemID + ")");

                        if (dashParts != null && dashParts.Rows.Count > 0 && dashParts.Select("ID = " + inputData[1]).Any())
                        {
                            // The rows share one ViewValue, so row 0 gives the view name.
                            string viewValue = dashParts.Rows[0]["ViewValue"].ToString();
                            // ItemValue is inserted into the SQL as a column expression, while
                            // ItemName serves as the tooltip text.
                            string xAxis = dashParts.Select("ID = " + inputData[0]).First()["ItemValue"].ToString();
                            string yAxis = dashParts.Select("ID = " + inputData[1]).First()["ItemValue"].ToString();

                            xTooltip.Text = dashParts.Select("ID = " + inputData[0]).First()["ItemName"].ToString();
                            yTooltip.Text = dashParts.Select("ID = " + inputData[1]).First()["ItemName"].ToString();

                            string maxResult = "";
                            string sortColumn = "";
                            string sortOrder = "";
                            bool allowNull = false;
                            int topCount;

                            if (inputData.Length >= 6)
                                Boolean.TryParse(inputData[5], out allowNull);

                            // An empty or non-numeric top field means no TOP clause; "5" limits
                            // the chart to five slices, and "0" yields TOP 0, which returns none.
                            if (!string.IsNullOrEmpty(inputData[2]) && int.TryParse(inputData[2], out topCount))
                            {
                                maxResult = topCount.ToString();
                            }

                            //Sort only by a column the part dialog offers: x, y or the count of y
                            if (new[] { xAxis, yAxis, "COUNT(" + yAxis + ")" }.Contains(inputData[3]))
                            {
                                // The sort field must equal the x expression, the y expression or
                                // COUNT of y exactly, or no ORDER BY is added. The order is DESC
                                // for "desc" in any case, ignoring spaces, and ASC otherwise.
                                sortColumn = inputData[3];

                                if (!string.IsNullOrEmpty(inputData[4]) && inputData[4].Trim().Equals("DESC", StringComparison.OrdinalIgnoreCase))
                                {
                                    sortOrder = "DESC";
                                }
                                else
                                {
                                    sortOrder = "ASC";
                                }
                            }

                            // Example with x "OS", y "agentGuid", top 5 and sort COUNT(agentGuid)
                            // DESC with nulls disallowed: SELECT TOP 5 REPLACE(OS,'|', ', ') as
                            // 'x',COUNT(agentGuid) as 'y' FROM view(admin) WHERE agentGuid IN
                            // (...) AND OS IS NOT NULL GROUP BY OS ORDER BY COUNT(agentGuid) DESC.
                            string query = "SELECT ";

                            if (maxResult != "")
                            {
                                query += "TOP " + maxResult + " ";
                            }

                            // Pipes within an x value are shown as ", ", so a multi-valued field
                            // becomes one slice label such as "a, b".
                            query += "REPLACE(" + xAxis + ",'|', ', ') as 'x',";
                            query += "COUNT(" + yAxis + ") as 'y' ";
                            // The view is invoked as a table-valued function with the admin ID as
                            // its argument.
                            query += "FROM " + viewValue + "(" + appSession.AdminId + ") ";
                            query += "WHERE agentGuid IN (SELECT agentGUID FROM " + spParameters[1].Value.ToString() + ") ";

                            // Unless nulls are allowed, rows with a null x are excluded, so no
                            // null slice appears.
                            if (!allowNull)
                                query += "AND " + xAxis + " IS NOT NULL ";

                            query += "GROUP BY " + xAxis;

                            if (sortColumn != "")
                            {
                                query += " ORDER BY " + sortColumn + " " + sortOrder;
                            }

                            try
                            {
                                DataTable chartDataSource = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(query);

                                if (chartDataSource != null && chartDataSource.Rows.Count > 0)
                                {
                                    foreach (DataRow row in chartDataSource.Rows)
                                    {
                                        // The label is escaped for a single-quoted JavaScript
                                        // string, and the count is written unquoted; ("a",3) and
                                        // ("b",1) give {x:'a',y:3},{x:'b',y:1} once the trailing
                                        // comma is trimmed.
                                        chartData += "{x:'" + HttpUtility.JavaScriptStringEncode(row["x"].ToString()) + "',y:" + row["y"].ToString() + "},";
                                    }
                                    chartData = chartData.TrimEnd(',');
                                }
                            }
                            catch
                            {
                                // Logs the failing query text and leaves the chart empty rather
                                // than raising an error on the page.
                                Plugin.writeLog("Failed to generate dashboard table. (" + query + ")", false);
                                chartData = "";
                            }
                        }
                    }
                    else
                    {
                        chartData = "";
                    }
                }
            }

            // Always assigned, so an empty string is rendered whenever a check above fails.
            ChartData.Text = chartData;
        }
    }
}
