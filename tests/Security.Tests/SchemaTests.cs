/*
 * Exercises the plug-in's database procedures, views and functions on a live database, each test
 * instance adding its own server row and agent rows and Dispose removing them. The constructor
 * adds the server through AddServer and the agent to the base agent tables. Tests then feed rows
 * through Update, link the agent to a client with Match and read the results back. Update, Match
 * and DeleteServer all use the server field, so the constructor's AddServer must run first.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Kaseya.DataAccess.ADO;
using Xunit;
using Commons = Kaseya.Commons.DataAccess.ADO.ADOGateway;

namespace Security.Tests
{
    // the plug-in's schema (003_Webpages/Database/solveren.sql) through the Kaseya gateways, called as the plug-in calls
    // it. Each test has an ERA server (partition 77) and a Kaseya agent in workstations.root of its own, removed afterwards.
    public class SchemaTests : IDisposable
    {
        /// <summary>
        /// Runs before the first instance and supplies a default KASEYA_DB only when the variable
        /// is unset or empty, so a value set outside the tests wins.
        /// </summary>
        static SchemaTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KASEYA_DB")))
                Environment.SetEnvironmentVariable("KASEYA_DB", "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=ksubscribers;Password=ksubscribers");
        }

        /// <summary>
        /// Twelve hex characters of a fresh GUID, e.g. schema-3f2a9c0d1b4e, serve as the server
        /// name, the agent's machine name and the filter of every lookup by name.
        /// </summary>
        readonly string name = "schema-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        /// <summary>
        /// Next(1, int.MaxValue) excludes its upper bound, so the id lies between
        /// 900000000000000001 and 900000000000000000 + int.MaxValue - 1, which still fits in a
        /// long.
        /// </summary>
        readonly long agent = 900000000000000000 + new Random().Next(1, int.MaxValue);
        readonly long server;

        public SchemaTests()
        {
            AddServer("0", "2223", "60");
            // The name is unique to this instance, so TOP 1 finds the row just added.
            server = long.Parse(ADOGateway.ExecuteScalarString("SELECT TOP 1 ID FROM solveren.ERAServer WHERE Name = '" + name + "'"));
            // The last value is the group id that the group policy test assigns a policy to.
            ADOGateway.Execute("INSERT INTO dbo.machNameTab VALUES (" + agent + ", '" + name + "', 1, 200000000000000002)");
            ADOGateway.Execute("INSERT INTO dbo.users VALUES (" + agent + ", 'EXAMPLE', 'bob', 1)");
            ADOGateway.Execute("INSERT INTO dbo.useripinfo VALUES (" + agent + ", 'SCHEMA-PC', '00-11-22-33-44-99', 'Windows', '10.0.0.99')");
        }

        /// <summary>
        /// Deletes the server under partition 77, the partition AddServer gave it, then clears the
        /// agent's rows from the five tables by agentGuid, including rows the tests added.
        /// </summary>
        public void Dispose()
        {
            DeleteServer("77");
            foreach (string table in new[] { "solveren.ClientMetaData", "solveren.PolicyMachine", "dbo.useripinfo", "dbo.users", "dbo.machNameTab" })
                ADOGateway.Execute("DELETE FROM " + table + " WHERE agentGuid = " + agent);
        }

        /// <summary>
        /// Every value goes over as a string, the Int32 ones included; id 0 adds a server, while an
        /// existing id edits that row, as the first test shows.
        /// </summary>
        void AddServer(string id, string port, string refreshInterval)
        {
            // as ERAS.aspx.cs
            Commons.ExecuteScalarIntSProc("solveren.spERAServerAdd",
                Commons.CreateParameter("@ID", DbType.Int32, ParameterDirection.Input, id),
                Commons.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, name),
                Commons.CreateParameter("@Address", DbType.String, 255, ParameterDirection.Input, "127.0.0.1"),
                Commons.CreateParameter("@Port", DbType.Int32, ParameterDirection.Input, port),
                Commons.CreateParameter("@Username", DbType.String, 255, ParameterDirection.Input, "Administrator"),
                Commons.CreateParameter("@Password", DbType.String, 500, ParameterDirection.Input, "c2VjcmV0"),
                Commons.CreateParameter("@RefreshInterval", DbType.Int32, ParameterDirection.Input, refreshInterval),
                Commons.CreateParameter("@Version", DbType.Int32, ParameterDirection.Input, "7"),
                Commons.CreateParameter("@PartitionId", DbType.String, 26, ParameterDirection.Input, "77"));
        }

        /// <summary>
        /// The partition must be the server's own: the first test shows that a delete naming
        /// partition 1 leaves the row in place.
        /// </summary>
        void DeleteServer(string partition)
        {
            Commons.ExecuteScalarIntSProc("solveren.spERAServerDelete",
                Commons.CreateParameter("@EraID", DbType.Int64, ParameterDirection.Input, server),
                Commons.CreateParameter("@PartitionId", DbType.String, 26, ParameterDirection.Input, partition));
        }

        // a refresh procedure with a DataTable of string cells, as Plugin.refresh*Data hands over G2 data
        void Update(string proc, string columns, params string[] rows)
        {
            // Each column is a string column named from the comma list, so the procedure receives
            // every cell as text, dates from Utc included.
            var dt = new DataTable();
            foreach (string column in columns.Split(','))
                dt.Columns.Add(column);
            // Each row is split on '|' into cells in column order; a row with fewer cells, such as
            // 'pg|Group policy|||||' (seven cells for eight columns), leaves the remaining columns
            // at their defaults, and a row with more cells than columns throws.
            foreach (string row in rows)
                dt.Rows.Add(row.Split('|'));
            Commons.ExecuteNonQuerySProc("solveren." + proc, new DbParameter[] {
                Commons.CreateParameter("@ERAServerID", DbType.Int32, ParameterDirection.Input, server),
                new SqlParameter() { ParameterName = "@dt", Value = dt } });
        }

        /// <summary>
        /// A test that expects a view to join the agent to a client must call Update for that
        /// client id first; the first statement gives any agent in dbo.users without a metadata row
        /// one, so the second has a row to update.
        /// </summary>
        void Match(string clientId)
        {
            // Plugin.refreshData's sync of agents, then refreshClientMetaData's match
            ADOGateway.Execute("INSERT solveren.ClientMetaData ([agentGuid]) SELECT [agentGuid] FROM dbo.users WHERE agentGuid NOT IN (SELECT agentGuid FROM solveren.ClientMetaData)");
            // Only this agent's row gets the client id, the server id and pending_policy, which
            // the third test reads back as True.
            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = '" + clientId + "', ERAServerID = " + server + ", [client_name] = 'SCHEMA-PC', pending_policy = 1 WHERE agentGuid = '" + agent + "'");
        }

        /// <summary>
        /// Current UTC time shifted by whole days, as text without a zone; the cleanup test relies
        /// on Utc(-40) and Utc(-1) falling either side of a 30-day cutoff.
        /// </summary>
        static string Utc(int days)
        {
            return DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");
        }

        [Fact]
        public void ServerIsAddedChangedAndDeletedWithItsData()
        {
            DataRow row = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE ID = " + server).Rows[0];
            Assert.Equal(new[] { "2223", "7", "60", "77" }, new[] { row["Port"], row["Version"], row["RefreshInterval"], row["PartitionID"] }.Select(o => o.ToString()));

            // Passing the existing id edits the row: Assert.Single shows that no second row with
            // this name was added.
            AddServer(server.ToString(), "2230", "30");
            row = (DataRow)Assert.Single(ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE Name = '" + name + "'").Rows);
            Assert.Equal(new[] { server.ToString(), "2230", "30" }, new[] { row["ID"], row["Port"], row["RefreshInterval"] }.Select(o => o.ToString()));

            // Client and threat rows plus a matched agent exist first, so the deletion below can
            // be seen removing them.
            Update("spClientDataUpdate", "id,client_name", "c1|SCHEMA-PC");
            Update("spThreatDataUpdate", "threat_id,client_name,date_occurred", "t1|c1|" + Utc(0));
            Match("c1");

            DeleteServer("1");   // another partition's administrator
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.ERAServer WHERE ID = " + server));
            DeleteServer("77");
            Assert.Equal(0, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.ERAServer WHERE ID = " + server));
            // Deleting the server also removes its client and threat rows, while the agent's
            // metadata row remains with ClientID set to NULL.
            Assert.Equal(0, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.ClientData WHERE ERAServerID = " + server));
            Assert.Equal(0, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.ThreatData WHERE ERAServerID = " + server));
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.ClientMetaData WHERE ClientID IS NULL AND agentGuid = " + agent));
        }

        [Fact]
        public void DataUpdateReplacesTheServersRowsAndPoliciesKeepTheirLocalFields()
        {
            // The second call leaves out c2, renames c1 and adds c3, so only 'c1 ONE-RENAMED' and
            // 'c3 THREE' remain for the server.
            Update("spClientDataUpdate", "id,client_name,last_connected", "c1|ONE|" + Utc(0), "c2|TWO|" + Utc(0));
            Update("spClientDataUpdate", "id,client_name,last_connected", "c1|ONE-RENAMED|" + Utc(0), "c3|THREE|" + Utc(0));
            DataTable clients = ADOGateway.InvokeSimpleQuery("SELECT [id], client_name FROM solveren.ClientData WHERE ERAServerID = " + server + " ORDER BY [id]");
            Assert.Equal(new[] { "c1 ONE-RENAMED", "c3 THREE" }, clients.AsEnumerable().Select(r => r["id"] + " " + r["client_name"]));

            const string columns = "id,name,primary_server,flags,description,parent_policy,product,data";
            Update("spPolicyDataUpdate", columns, "p1|Policy one||||||d1", "p2|Policy two||||||d2");
            string p1 = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.PolicyData WHERE policy_id = 'p1' AND ERAServerID = " + server);
            string p2 = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.PolicyData WHERE policy_id = 'p2' AND ERAServerID = " + server);
            ADOGateway.Execute("UPDATE solveren.PolicyData SET enabled = 0 WHERE ID = " + p1);
            ADOGateway.Execute("UPDATE solveren.PolicyData SET priority = 7 WHERE ID = " + p1 + " and ERAServerID = " + server);
            ADOGateway.Execute("INSERT INTO solveren.PolicyMachine (policy_id,AgentGuid,MachineID) VALUES ('" + p2 + "','" + agent + "','" + name + ".workstations.root')");

            // p2 is left out and p1 updated, so p1 keeps its ID, enabled 0 and priority 7 while
            // its name and data change; p3 arrives with enabled 1 and a NULL priority that prints
            // as empty, and p2 disappears along with its PolicyMachine row.
            Update("spPolicyDataUpdate", columns, "p1|Policy one renamed||||||d1b", "p3|Policy three||||||d3");
            DataTable policies = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ERAServerID = " + server + " ORDER BY policy_id");
            Assert.Equal(new[] { p1 + " p1 Policy one renamed d1b 0 7", "p3 Policy three d3 1 " },
                policies.AsEnumerable().Select(r => (r["policy_id"].ToString() == "p1" ? r["ID"] + " " : "") + r["policy_id"] + " " + r["Name"] + " " + r["data"] + " " + r["enabled"] + " " + r["priority"]));
            Assert.Equal(0, ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.PolicyMachine WHERE policy_id = " + p2));
        }

        [Fact]
        public void ClientViewsJoinTheAgentToItsMatchedClient()
        {
            // Before Match the agent already has one vClients row, with a NULL client id and
            // MachineID set to its machine name plus '.workstations.root'.
            Update("spClientDataUpdate", "id,client_name,product_name,last_connected", "c1|SCHEMA-PC|ESET Endpoint Security|2026-01-02 03:04:05");
            DataRow row = (DataRow)Assert.Single(ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.vClients WHERE agentGuid = '" + agent + "'").Rows);
            Assert.Equal(DBNull.Value, row["id"]);
            Assert.Equal(name + ".workstations.root", row["MachineID"]);

            Match("c1");
            row = (DataRow)Assert.Single(ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.vClients WHERE agentGuid = '" + agent + "'").Rows);
            // After Match the row carries the client's id, the server id and the product;
            // primary_server equals the instance name, which the constructor gave both the server
            // and the agent.
            Assert.Equal(new[] { "c1", server.ToString(), "ESET Endpoint Security", name, "1" },
                new[] { row["id"], row["ERAServerID"], row["product_name"], row["primary_server"], row["online"] }.Select(o => o.ToString()));
            // as EndpointProperties.ascx.cs, for the operator (administrator 102, UTC+60 minutes)
            row = (DataRow)Assert.Single(ADOGateway.InvokeSimpleQuery("SELECT TOP 1 * FROM solveren.fn_vClients(102) WHERE agentGuid = '" + agent + "' AND [id] != '' AND [id] IS NOT NULL").Rows);
            // The stored 03:04:05 comes back one hour later as 04:04:05, and currentLogin is the
            // user seeded in dbo.users.
            Assert.Equal(new DateTime(2026, 1, 2, 4, 4, 5), row["last_connected_local"]);
            Assert.Equal("bob", row["currentLogin"]);
            // Plugin.processPendingOperations
            row = (DataRow)Assert.Single(ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ClientMetaData WHERE ([pending_delete] > 0 OR [pending_activation] > 0 OR [pending_policy] > 0) AND [ERAServerID] = " + server).Rows);
            // Match set only pending_policy, so exactly one row is pending and pending_delete
            // reads False.
            Assert.Equal("True False", row["pending_policy"] + " " + row["pending_delete"]);
        }

        [Fact]
        public void PolicyAssignmentOfAnAgentIncludesItsMachineGroup()
        {
            Update("spPolicyDataUpdate", "id,name,primary_server,flags,description,parent_policy,product,data", "pg|Group policy|||||", "pm|Machine policy|||||");
            string pg = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.PolicyData WHERE policy_id = 'pg' AND ERAServerID = " + server);
            string pm = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.PolicyData WHERE policy_id = 'pm' AND ERAServerID = " + server);
            // The group policy reaches the agent only through its group id and the machine policy
            // directly through its agentGuid.
            ADOGateway.Execute("INSERT INTO solveren.PolicyMachineGroup(policy_id,GroupName) VALUES('" + pg + "','200000000000000002')");
            ADOGateway.Execute("INSERT INTO solveren.PolicyMachine (policy_id,AgentGuid,MachineID) VALUES ('" + pm + "','" + agent + "','" + name + ".workstations.root')");

            // Plugin.cs and EndpointProperties.ascx.cs (name in another case)
            DataTable plugin = ADOGateway.InvokeSimpleQuery("EXEC solveren.spGetPolicyAssignmentForAgent @agentGuid = '" + agent + "', @serverID = " + server);
            DataTable grid = ADOGateway.InvokeSimpleQuery("EXEC solveren.spGetPolicyAssignmentforAgent @agentGuid = '" + agent + "', @serverID = " + server);
            // The plug-in form returns both policy ids; the grid form labels each with how it
            // reached the agent.
            Assert.Equal("pg,pm", string.Join(",", plugin.AsEnumerable().Select(x => x.Field<string>("policy_id")).OrderBy(x => x)));
            Assert.Equal(new[] { "Group policy (Group: workstations.root) " + pg, "Machine policy (Machine) " + pm },
                grid.AsEnumerable().Select(r => r["policyAssignment"] + " " + r["policyID"]).OrderBy(x => x));
            // An agent guid that has no assignments yields no rows.
            Assert.Empty(ADOGateway.InvokeSimpleQuery("EXEC solveren.spGetPolicyAssignmentForAgent @agentGuid = '100000000000000003', @serverID = " + server).Rows);
        }

        [Fact]
        public void HistoryIsKeptByIdAndCleanedUpByAge()
        {
            Update("spClientDataUpdate", "id,client_name", "c1|SCHEMA-PC");
            Match("c1");
            const string threat = "threat_id,client_name,date_occurred,action";
            Update("spThreatDataUpdate", threat, "t-old|c1|" + Utc(-40) + "|deleted", "t-new|c1|" + Utc(-1) + "|none");
            string id = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.ThreatData WHERE threat_id = 't-new' AND ERAServerID = " + server);
            // Updating t-new changes its action to cleaned but keeps the ID read above, and t-old,
            // absent from this update, is still listed.
            Update("spThreatDataUpdate", threat, "t-new|c1|" + Utc(-1) + "|cleaned");
            Update("spScanDataUpdate", "scan_id,client_name,date_occurred,infected", "s-old|c1|" + Utc(-40) + "|0", "s-new|c1|" + Utc(-1) + "|2");
            Assert.Equal(new[] { "t-new cleaned " + id, "t-old deleted" },
                ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.vThreats WHERE agentGuid = '" + agent + "' ORDER BY threat_id").AsEnumerable()
                    .Select(r => r["threat_id"] + " " + r["action"] + (r["threat_id"].ToString() == "t-new" ? " " + r["ID"] : "")));

            // A 30-day cleanup removes t-old and s-old, dated 40 days back, and keeps the rows
            // from one day back with s-new's infected count of 2.
            Commons.ExecuteNonQuerySProc("solveren.spCleanupData", new DbParameter[] { Commons.CreateParameter("@Days", DbType.Int32, ParameterDirection.Input, 30) });
            Assert.Equal("t-new", ADOGateway.ExecuteScalarString("SELECT threat_id FROM solveren.fn_vThreats(101) WHERE agentGuid = '" + agent + "'"));
            Assert.Equal("s-new 2", string.Join(";", ADOGateway.InvokeSimpleQuery("SELECT scan_id, infected FROM solveren.fn_vScans(101) WHERE agentGuid = '" + agent + "'")
                .AsEnumerable().Select(r => r["scan_id"] + " " + r["infected"])));
        }
    }
}
