/*
 * Paging helpers: one cuts a DataTable down to a single page of rows, and the others read and
 * write each admin's page size in the plugin display-options table.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;

using System.Web.UI.WebControls;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class DataPaging
    {
        /// <summary>
        /// Skips startIndex rows, then takes up to numberOfRows. With 25 rows, startIndex 20 and
        /// numberOfRows 10, it returns rows 21–25 (5 rows). An empty slice returns null rather than
        /// an empty table, because CopyToDataTable throws on no rows.
        /// </summary>
        public static DataTable getSubsetOfDataTable (DataTable Table, int startIndex, int numberOfRows)
        {
            // take & skip
            // take - number of rows to return
            // skip - number of rows to skip
            var query = from x in Table.Select().Skip(startIndex).Take(numberOfRows) select x;

            if (query.Count() > 0)
            {
                return query.CopyToDataTable();
            }

            return null;
        }

        /// <summary>
        /// Returns the stored value as a string for callers to parse; any exception from the query
        /// gives "10".
        /// </summary>
        public static string getPageSize()
        {
            Kaseya.Model.Session.AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();
            string query = "SELECT Value FROM solveren.PluginOptionsDisplay WHERE [Option] = 'PageSize' AND AdminID = " + appSession.AdminId;
           
            try
            {
                return Kaseya.DataAccess.ADO.ADOGateway.ExecuteScalarString(query);
            }
            catch
            {
                return "10";
            }
        }

        /// <summary>
        /// Deletes, then inserts, so each call leaves a single PageSize row for the admin. Null
        /// becomes an empty value, and single quotes are doubled to keep the SQL string literal
        /// intact.
        /// </summary>
        public static void setPageSize(string pagesize)
        {
            Kaseya.Model.Session.AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();

            string query = "DELETE FROM solveren.PluginOptionsDisplay WHERE [Option] = 'PageSize' AND AdminID = " + appSession.AdminId;
            Kaseya.DataAccess.ADO.ADOGateway.Execute(query);

            query = "INSERT INTO solveren.PluginOptionsDisplay ([Option],AdminID,Value) VALUES ('PageSize'," + appSession.AdminId + ",'" + (pagesize ?? "").Replace("'", "''") + "')";
            Kaseya.DataAccess.ADO.ADOGateway.Execute(query);
        }
    }
}
