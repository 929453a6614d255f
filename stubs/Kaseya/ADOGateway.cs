// Stand-in for Kaseya VSA's host API: Kaseya.DataAccess.ADO.ADOGateway, the gateway the plug-in hands its inline T-SQL
// to (rewritten for PostgreSQL by TSqlRewriter), and the signed-in session (sign-in stand-in: the dbo.appSession row
// named by the request's "sessionId" cookie, else by the KaseyaSessionId app setting of the site's web.config, else
// (outside a web site: tests) by the environment variable KASEYA_SESSION_ID, else 11111).
using System;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using Kaseya.Model.Session;

namespace Kaseya.DataAccess.ADO
{
    public static class ADOGateway
    {
        public static DataTable InvokeSimpleQuery(string sql)
        {
            return Database.Query(sql);
        }

        public static void Execute(string sql)
        {
            Database.NonQuery(sql);
        }

        public static int ExecuteScalarInt(string sql)
        {
            object value = Database.Scalar(sql);
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static string ExecuteScalarString(string sql)
        {
            object value = Database.Scalar(sql);
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static AppSession getAppSession()
        {
            string id = null;
            if (HttpContext.Current != null && HttpContext.Current.Request.Cookies["sessionId"] != null)
                id = HttpContext.Current.Request.Cookies["sessionId"].Value;
            if (string.IsNullOrEmpty(id) && HostingEnvironment.IsHosted)
                id = WebConfigurationManager.AppSettings["KaseyaSessionId"];
            if (string.IsNullOrEmpty(id))
                id = Environment.GetEnvironmentVariable("KASEYA_SESSION_ID");
            int sessionId;
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out sessionId))
                sessionId = 11111;

            DataTable row = Database.Query("SELECT s.appsessionid, s.adminid, s.admingroupid, s.partitionid, s.adminscopeid, s.machineidfil, s.groupidfil, s.activeviewid, g.admingrouptype " +
                "FROM dbo.appsession s LEFT JOIN dbo.admingroup g ON g.admingroupid = s.admingroupid WHERE s.appsessionid = " + sessionId);
            if (row.Rows.Count == 0)
                return null;
            DataRow r = row.Rows[0];
            return new AppSession
            {
                AppSessionId = (int)r["appsessionid"],
                AdminId = (decimal)r["adminid"],
                AdminGroupId = (decimal)r["admingroupid"],
                PartitionStr = Convert.ToString(r["partitionid"], CultureInfo.InvariantCulture),
                AdminScopeStr = Convert.ToString(r["adminscopeid"], CultureInfo.InvariantCulture),
                IsMasterAdmin = !(r["admingrouptype"] is DBNull) && (int)r["admingrouptype"] == 2,
                ViewId = (int)r["activeviewid"],
                GroupFilter = (string)r["groupidfil"],
                MachineFilter = (string)r["machineidfil"]
            };
        }
    }
}
