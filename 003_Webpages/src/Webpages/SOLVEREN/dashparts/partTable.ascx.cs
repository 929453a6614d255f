/*
 * Fills a dashboard table part from a pipe-separated Data string made of one or more item IDs
 * followed by a top count, a sort column and a sort order. The item IDs choose column expressions
 * from solveren.DashboardPartItems within the first item's view. Those columns are selected from
 * that view for agents in the session's filtered machine table and bound to the dashPartTable
 * grid. The grid stays unbound when the input, the lookup, the query or its result fails.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Kaseya.DataAccess.ADO;
using Kaseya.Commons.DataAccess.ADO;

using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts
{
    public partial class partTable : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(Data))
            {
                string[] inputData = Data.Split('|');

                Kaseya.Model.Session.AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();
                DbParameter[] spParameters = {
                    Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input, appSession.AppSessionId),
                    Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@tableName", DbType.String, 100, ParameterDirection.InputOutput, "")
                };

                // At least one item ID and the three trailing fields are needed, and every field
                // except the last two must be an integer; "4|9|25|OS|DESC" has items 4 and 9 and
                // top 25. Because && short-circuits, the stored procedure runs only after those
                // checks pass.
                if (inputData.Length >= 4 && inputData.Take(inputData.Length - 2).All(i => int.TryParse(i, out _)) && Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", spParameters) == 0)
                {
                    DataTable dashParts = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPartItems WHERE ViewValue IN (SELECT ViewValue FROM solveren.DashboardPartItems WHERE ID = " + inputData[0] + ")");

                    // Every item ID must be found among the first item's view rows, so all the
                    // columns come from one view.
                    if (dashParts != null && dashParts.Rows.Count > 0 && inputData.Take(inputData.Length - 3).All(i => dashParts.Select("ID = " + i).Any()))
                    {
                        string viewValue = dashParts.Rows[0]["ViewValue"].ToString();

                        string query = "SELECT ";

                        // A top count of "0" means no limit; any other value, such as "25", gives
                        // TOP 25.
                        if (inputData[inputData.Length - 3] != "0")
                        {
                            query += "TOP " + inputData[inputData.Length - 3] + " ";
                        }

                        // Columns appear in the order the IDs were given, and the trailing comma
                        // is trimmed next.
                        for (int i = 0; i < inputData.Length - 3; i++)
                        {
                            query += dashParts.Select("ID = " + inputData[i]).First()["ItemValue"] + ",";
                        }
                        query = query.TrimEnd(',');

                        query += " FROM " + viewValue + "(" + appSession.AdminId + ")";
                        query += " WHERE agentGuid IN (SELECT agentGUID FROM " + spParameters[1].Value.ToString() + ")";
                        //Sort only by one of the part's columns
                        if (inputData.Take(inputData.Length - 3).Any(i => dashParts.Select("ID = " + i).First()["ItemValue"].ToString() == inputData[inputData.Length - 2]))
                        {
                            // Reached only if the sort field exactly matches one of the selected
                            // ItemValue strings. The order is DESC for "desc" in any case,
                            // ignoring spaces, and ASC otherwise.
                            query += " ORDER BY " + inputData[inputData.Length - 2];
                            query += " " + (inputData[inputData.Length - 1].Trim().Equals("DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");
                        }

                        try
                        {
                            DataTable TableDataSource = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(query);

                            // An empty or null result leaves the grid unbound, so the part renders
                            // no rows.
                            if (TableDataSource != null && TableDataSource.Rows.Count > 0)
                            {
                                dashPartTable.DataSource = TableDataSource;
                                dashPartTable.DataBind();
                            }
                        }
                        catch
                        {
                            // A failing query is logged with its full text, and the grid is left
                            // unbound.
                            Plugin.writeLog("Failed to generate dashboard table. (" + query + ")", false);
                        }
                    }
                }
            }
        }

        //Public control exposed Data, Position, and Filter Properties
        public string Data { get; set; }
        public string Position { get; set; }
        public string Filter { get; set; }

        //Create Dynamic Part ID based on Position
        public string getPosition()
        {
            // For example, Position "2" gives "dashboardPartPosition2".
            return "dashboardPartPosition" + Position;
        }
    }
}
