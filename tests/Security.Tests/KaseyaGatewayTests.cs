using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Kaseya.DataAccess.ADO;
using Xunit;
using Commons = Kaseya.Commons.DataAccess.ADO.ADOGateway;

namespace Security.Tests
{
    // the Kaseya stand-in's gateways against the real database (stubs/Kaseya/db.sh): the T-SQL rules and the procedure
    // convention the plug-in's SQL rests on, and the signed-in session. Sessions 33333/33334 are this class's own.
    public class KaseyaGatewayTests : IDisposable
    {
        static KaseyaGatewayTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KASEYA_DB")))
                Environment.SetEnvironmentVariable("KASEYA_DB", "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=ksubscribers;Password=ksubscribers");
        }

        public KaseyaGatewayTests()
        {
            ADOGateway.Execute("DELETE FROM appSession WHERE appSessionId IN (33333, 33334)");
            ADOGateway.Execute("INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionId, adminScopeId) VALUES (33333, 101, 2, 1, 2), (33334, 101, 2, 1, 2)");
        }

        public void Dispose()
        {
            ADOGateway.Execute("DELETE FROM appSession WHERE appSessionId IN (33333, 33334); DROP TABLE IF EXISTS dbo.filteredmachines_33333, dbo.filteredmachines_33334");
        }

        [Fact]
        public void TSqlRulesReachPostgres()
        {
            // TOP in the statement and in a sub-query, brackets, quoted alias
            DataTable t = ADOGateway.InvokeSimpleQuery("SELECT TOP 1 [machName] as 'Name' FROM dbo.machNameTab WHERE agentGuid IN (SELECT TOP 2 agentGuid FROM dbo.machNameTab ORDER BY agentGuid) ORDER BY [agentGuid] DESC");
            Assert.Equal("Name", t.Columns[0].ColumnName);
            Assert.Equal("ws-beta", ((DataRow)Assert.Single(t.Rows))["Name"]);
            // [alias] = expr; agentGuid arrives as decimal
            t = ADOGateway.InvokeSimpleQuery("SELECT TOP 1 [policy_id] = 1, agentGuid FROM dbo.machNameTab ORDER BY agentGuid");
            Assert.Equal(1, Convert.ToInt32(t.Rows[0]["policy_id"]));
            Assert.Equal(100000000000000001m, t.Rows[0]["agentGuid"]);
            // DATEADD/DATEDIFF units, GETUTCDATE, CONVERT(datetime, ...) with CHARINDEX, string +
            Assert.Equal(1440, ADOGateway.ExecuteScalarInt("SELECT DATEDIFF(minute, DATEADD(day,-1,GETUTCDATE()), GETUTCDATE())"));
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) WHERE DATEADD(SECOND,-30,GETUTCDATE()) < GETUTCDATE() AND CONVERT(datetime,SUBSTRING('7 (20200131)',CHARINDEX('(', '7 (20200131)') + 1,8)) = '2020-01-31'"));
            Assert.Equal("srv-gamma.servers.root (SRV-GAMMA)", ADOGateway.ExecuteScalarString("SELECT displayName + ' (' + computerName + ')' FROM dbo.vAgents_AgentStatus WHERE agentGuidStr = '100000000000000003'"));
            // INSERT without INTO; first cell as string, none -> null
            ADOGateway.Execute("INSERT viewAcl ([viewId], adminId) VALUES (999, 33333)");
            Assert.Equal("999", ADOGateway.ExecuteScalarString("SELECT viewId FROM viewAcl WHERE adminId = 33333"));
            ADOGateway.Execute("DELETE FROM viewAcl WHERE adminId = 33333");
            Assert.Null(ADOGateway.ExecuteScalarString("SELECT viewId FROM viewAcl WHERE adminId = 33333"));
            // EXEC proc @a = v
            t = ADOGateway.InvokeSimpleQuery("EXEC dbo.sp_GetFilteredMachineList @sessionID = 33333, @tableName = ''");
            Assert.Equal("dbo.filteredmachines_33333", t.Rows[0]["tableName"]);
            Assert.Equal(3, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM dbo.filteredmachines_33333"));
        }

        [Fact]
        public void ProcedureCopiesInputOutputParameterBack()
        {
            // Int32 given as text, input-output read back
            DbParameter[] run = {
                Commons.CreateParameter("@scriptID", DbType.Int32, ParameterDirection.Input, "1380000002"),
                Commons.CreateParameter("@agentGuid", DbType.Decimal, ParameterDirection.Input, 100000000000000002m),
                Commons.CreateParameter("@adminName", DbType.String, ParameterDirection.Input, "SOLVEREN"),
                Commons.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.InputOutput, 0) };
            Assert.Equal(0, Commons.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNow", run));
            int id = Assert.IsType<int>(run[3].Value);
            try
            {
                Commons.ExecuteNonQuerySProc("AgentProcedures.sp_ScriptRunNowAddPromptVar", new[] {
                    Commons.CreateParameter("@scriptAssignmentId", DbType.Int32, ParameterDirection.Input, id),
                    Commons.CreateParameter("@varName", DbType.String, 100, ParameterDirection.Input, "packageId"),
                    Commons.CreateParameter("@varValue", DbType.String, 500, ParameterDirection.Input, "7") });
                DataTable t = ADOGateway.InvokeSimpleQuery("SELECT a.scriptId, a.agentGuid, a.adminName, v.varName, v.varValue FROM dbo.scriptAssignment a JOIN AgentProcedures.scriptPromptVar v ON v.scriptAssignmentId = a.scriptAssignmentId WHERE a.scriptAssignmentId = " + id);
                Assert.Equal(new object[] { 1380000002, 100000000000000002m, "SOLVEREN", "packageId", "7" }, t.Rows[0].ItemArray);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM AgentProcedures.scriptPromptVar WHERE scriptAssignmentId = " + id);
                ADOGateway.Execute("DELETE FROM dbo.scriptAssignment WHERE scriptAssignmentId = " + id);
            }
        }

        [Fact]
        public void TableValuedParameterArrivesAsJsonRowsAndOutputsComeBack()
        {
            var dt = new DataTable();
            dt.Columns.Add("ItemName", typeof(string));
            dt.Columns.Add("Index", typeof(int));
            dt.Rows.Add("a \"b\"", 0);
            dt.Rows.Add(null, 1);
            ADOGateway.Execute("CREATE OR REPLACE FUNCTION dbo.test_tvp(setid bigint, dt json, OUT n integer, OUT first text, OUT second integer, OUT return_value integer) AS $$ SELECT json_array_length(dt), dt->0->>'ItemName', CASE WHEN dt->1->>'ItemName' IS NULL THEN (dt->1->>'Index')::int END, setid::int $$ LANGUAGE sql");
            try
            {
                DbParameter[] p = {
                    Commons.CreateParameter("@SetID", DbType.Int64, ParameterDirection.Input, 5),
                    new SqlParameter() { ParameterName = "@dt", Value = dt },
                    Commons.CreateParameter("@n", DbType.Int32, ParameterDirection.Output, null),
                    Commons.CreateParameter("@first", DbType.String, 100, ParameterDirection.Output, null),
                    Commons.CreateParameter("@second", DbType.Int32, ParameterDirection.Output, null) };
                Assert.Equal(5, Commons.ExecuteScalarIntSProc("dbo.test_tvp", p));
                Assert.Equal(new object[] { 2, "a \"b\"", 1 }, new[] { p[2].Value, p[3].Value, p[4].Value });
            }
            finally
            {
                ADOGateway.Execute("DROP FUNCTION dbo.test_tvp");
            }
        }

        [Fact]
        public void FilteredMachineListHonoursScopeAndFilters()
        {
            string[] Filtered(int session)
            {
                DbParameter[] p = {
                    Commons.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input, session),
                    Commons.CreateParameter("@tableName", DbType.String, 100, ParameterDirection.InputOutput, "") };
                Assert.Equal(0, Commons.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", p));
                DataTable t = ADOGateway.InvokeSimpleQuery("SELECT m.machName FROM dbo.machNameTab m WHERE m.agentGuid IN (SELECT agentGuid FROM " + p[1].Value + ") ORDER BY 1");
                var names = new string[t.Rows.Count];
                for (int i = 0; i < names.Length; i++) names[i] = (string)t.Rows[i][0];
                return names;
            }

            Assert.Equal(new[] { "ws-alpha", "ws-beta" }, Filtered(22222)); // operator: workstations only
            ADOGateway.Execute("UPDATE appSession SET machineIdFil='BETA' WHERE appSessionId=33334");
            Assert.Equal(new[] { "ws-beta" }, Filtered(33334));
            ADOGateway.Execute("UPDATE appSession SET machineIdFil='', groupIdFil='servers.root' WHERE appSessionId=33334");
            Assert.Equal(new[] { "srv-gamma" }, Filtered(33334));
            ADOGateway.Execute("UPDATE appSession SET groupIdFil='root' WHERE appSessionId=33334");
            Assert.Equal(new[] { "srv-gamma", "ws-alpha", "ws-beta" }, Filtered(33334));
        }

        // runs inside an ASP.NET application domain (Mono's HttpCookie and WebConfigurationManager need one)
        public class SessionProbe : MarshalByRefObject
        {
            public string Session(string cookie)
            {
                var request = new HttpRequest("", "http://127.0.0.1/", "");
                HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
                if (cookie != null)
                    request.Cookies.Add(new HttpCookie("sessionId", cookie));
                var s = ADOGateway.getAppSession();
                return s == null ? "none" : string.Join(" ", s.AppSessionId, s.AdminId, s.AdminGroupId, s.IsMasterAdmin, s.PartitionStr, s.AdminScopeStr);
            }
        }

        [Fact]
        public void SessionComesFromCookieElseSetting()
        {
            // a site whose web.config holds the connection string and KaseyaSessionId
            string site = Path.Combine(Path.GetTempPath(), "kaseya-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
            File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><connectionStrings><add name=\"ksubscribers\" connectionString=\""
                + Environment.GetEnvironmentVariable("KASEYA_DB") + "\" /></connectionStrings><appSettings><add key=\"KaseyaSessionId\" value=\"33333\" /></appSettings></configuration>");
            try
            {
                var probe = (SessionProbe)ApplicationHost.CreateApplicationHost(typeof(SessionProbe), "/", site);
                Assert.Equal("22222 102 3 False 1 3", probe.Session("22222"));
                Assert.Equal("33333 101 2 True 1 2", probe.Session(null));
                Assert.Equal("none", probe.Session("4711"));
            }
            finally
            {
                Directory.Delete(site, true);
            }
        }
    }
}
