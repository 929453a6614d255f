/*
 * Runs xUnit integration tests of the static G2_Server wrapper against a server process that
 * Site.StartEra launches for version 7.2.0. The tests cover login states, table and report
 * queries, activation, scan and update tasks, policies, client removal, the JSON-RPC config
 * editor, dynamic groups and certificates. Each test gets a new instance and so a new server.
 * Because G2_Server keeps its connection in static state, each test calls Connect itself, and
 * Dispose calls G2_Server.Disconnect before killing the process. Helpers turn DataTables into row
 * sequences and into sorted comma-joined strings, so most assertions compare a single string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using EraApiWrapper;
using Xunit;

namespace Security.Tests
{
    // the ERA 6/7 jobs of the wrapper (G2_Server over ServerApi = libServerApi.so) against an EraServer --version 7.2.0 of its own
    [Collection("Era")]
    public class EraV7Tests : IDisposable
    {
        /// <summary>
        /// These UUIDs identify the three clients, the licence, the certificate authority and two
        /// policies that the assertions look up in the server's data.
        /// </summary>
        const string Alpha = "0a1f3c52-7b1e-4d2a-9c11-001122334401", Beta = "0a1f3c52-7b1e-4d2a-9c11-001122334402", Rogue = "0a1f3c52-7b1e-4d2a-9c11-0000000000f7";
        const string License = "4f7a9b10-3c2d-4e5f-8a9b-0c1d2e3f4a01", CA = "9a8b7c60-5d4e-4f3a-8b2c-1d0e9f8a7b01";
        const string BuiltInPolicy = "00000000-0000-0000-7002-000000000001", CustomPolicy = "8b1e4c20-2d3f-4a5b-8c6d-7e8f9a0b1c01";

        readonly Process server;
        readonly ushort port;
        /// <summary>
        /// This is computed once per class load, using the current culture's default DateTime
        /// format. It is passed as the filter date, so date-filtered tables return only rows from
        /// the last day.
        /// </summary>
        static readonly string Yesterday = DateTime.UtcNow.AddDays(-1).ToString();

        public EraV7Tests()
        {
            // StartEra returns the process and passes the listening port back through the out
            // parameter. The port is narrowed to ushort for Connect.
            server = Site.StartEra("7.2.0", out int p);
            port = (ushort)p;
        }

        public void Dispose()
        {
            // Disconnect runs first so the static connection is dropped before the server exits,
            // and the next test starts with no session.
            G2_Server.Disconnect();
            if (!server.HasExited)
                server.Kill();
            server.Dispose();
        }

        void Connect()
        {
            // Asserts Success, so a test that calls this fails at once if login does not work.
            // Calling it again while connected gives Exists instead, as a test below shows.
            Assert.Equal(G2_Server.Connection.Success, G2_Server.Connect("127.0.0.1", port, "Administrator", "Secret-1"));
        }

        static DataRow ClientRow(string id)
        {
            // Reads the whole client table with no date filter and picks the row whose id matches.
            // SingleOrDefault gives null when no row matches and throws if the id appears twice.
            return Rows(G2_Server.queryDatabaseTable("client", "")).SingleOrDefault(r => (r["id"] as string) == id);
        }

        static IEnumerable<DataRow> Rows(DataTable table)
        {
            return table.Rows.Cast<DataRow>();
        }

        static string Values(DataTable table, string column)
        {
            // ToString turns DBNull into an empty string, and ordinal ordering puts that first;
            // this gives ",Agent certificate,Agent certificate" for sysloggerClient. Ordinal order
            // also puts Rogue's UUID (ending …0000000000f7) ahead of Alpha's (…001122334401),
            // because '0' precedes '1' at the first difference.
            return string.Join(",", Rows(table).Select(r => r[column].ToString()).OrderBy(v => v, StringComparer.Ordinal));
        }

        [Fact]
        public void ConnectRefusesAWrongPasswordAndAnAbsentServer()
        {
            // A wrong password yields AuthFailure rather than an exception. Disconnect is called
            // after each failed attempt to reset the static state.
            Assert.Equal(G2_Server.Connection.AuthFailure, G2_Server.Connect("127.0.0.1", port, "Administrator", "wrong"));
            G2_Server.Disconnect();

            ushort nobody = (ushort)Site.FreePort();
            // On a port from Site.FreePort, where nothing is expected to listen, Connect yields
            // ConnectionFailure. Afterward no connection is alive.
            Assert.Equal(G2_Server.Connection.ConnectionFailure, G2_Server.Connect("127.0.0.1", nobody, "Administrator", "Secret-1"));
            G2_Server.Disconnect();
            Assert.False(G2_Server.isConnectionAlive());
        }

        [Fact]
        public void ConnectLogsInReportsTheVersionAndDisconnects()
        {
            Connect();
            Assert.True(G2_Server.isConnectionAlive());
            // Connecting while a session exists returns Exists, and the session still answers the
            // version query.
            Assert.Equal(G2_Server.Connection.Exists, G2_Server.Connect("127.0.0.1", port, "Administrator", "Secret-1"));
            Assert.Equal("7.2.0", G2_Server.Misc.getEraVersion());

            G2_Server.Disconnect();
            Assert.False(G2_Server.isConnectionAlive());
            // Once disconnected, a call that needs the server throws G2_Exception.
            Assert.Throws<G2_Exception>(() => G2_Server.Misc.getEraVersion());
        }

        // every table name of ServerDatabase.cs, with the filter date of the plug-in's refresh (one day back)
        [Theory]
        [InlineData("client", "client_name", "ROGUE-7,WS-ALPHA,WS-BETA")]
        [InlineData("client_alt", "computer_name", "ROGUE-7,WS-ALPHA,WS-BETA")]
        [InlineData("allPolicies", "name", "Antivirus - Balanced,Linux - Balanced,SOLVEREN Workstations")]
        [InlineData("allPoliciesExt", "product", "solveren.local.products.endpoint,solveren.local.products.endpoint,solveren.local.products.eslc_linux")]
        [InlineData("allGroups", "group_name", "Lost & found,Workstations")]
        [InlineData("allDynamicGroups", "group_name", "Windows computers")]
        [InlineData("license", "license_clients", "25")]
        [InlineData("certificates", "product", "Agent,Server")]
        [InlineData("agentCertificates", "description", "Agent certificate")]
        [InlineData("threat", "threat_id", "5501,5502")]                 // not the 3-day-old one, not the resolved one
        [InlineData("scan", "scan_id", "7701,7702")]
        [InlineData("task", "state", "30,40")]                           // finished runs of the last day; not the running one
        [InlineData("quarantine", "object_name", "setup.exe")]
        [InlineData("sysloggerClient", "cert_description", ",Agent certificate,Agent certificate")]
        public void QueryDatabaseTableAnswersEachTable(string table, string column, string expected)
        {
            Connect();
            // Values sorts the column, so each expected string lists values in ordinal order, not
            // in server order.
            Assert.Equal(expected, Values(G2_Server.queryDatabaseTable(table, Yesterday), column));
        }

        [Fact]
        public void ClientTableJoinsTheReportsOfAClientAndFiltersByUuid()
        {
            Connect();
            // One client row combines computer, network, domain, policy, protection and scan
            // fields. An empty protection_status_text means no issue, while several issues are
            // joined with '|'.
            DataRow alpha = ClientRow(Alpha);
            Assert.Equal("WS-ALPHA", alpha["computer_name"]);
            Assert.Equal("001122334401", alpha["mac_address"]);
            Assert.Equal("corp.example", alpha["domain"]);
            Assert.Equal("SOLVEREN Workstations", alpha["requested_policy_name"]);
            Assert.Equal(CustomPolicy, alpha["requested_policy_id"]);
            Assert.Equal("SOLVEREN Workstations", alpha["actual_policy_name"]);
            Assert.True(string.IsNullOrEmpty(alpha["protection_status_text"] as string));   // no protection issue
            Assert.Equal("152340", alpha["last_files_scanned"]);
            Assert.Equal("Product not activated|Operating system is not up to date", ClientRow(Rogue)["protection_status_text"]);

            // The third argument restricts the table to a single client UUID.
            DataTable one = G2_Server.queryDatabaseTable("client", "", Beta);
            Assert.Equal(Beta, Values(one, "id"));
            Assert.Equal("Debian GNU/Linux 12", one.Rows[0]["os_name"]);
            // An unknown table name throws a plain Exception here, not a G2_Exception.
            Assert.Throws<Exception>(() => G2_Server.queryDatabaseTable("nosuchtable", ""));
            Assert.Null(new ReportQuery(99999) { new ReportColumn(115, "client_id") }.GetData());   // an error reply is no table
        }

        // the reports that no table name asks for
        [Theory]
        [InlineData(SupportingData.ClientsByConnected, "client_id", Rogue + "," + Alpha + "," + Beta)]
        [InlineData(SupportingData.GroupRelations, "name", "All,Lost & found,Windows computers,Workstations")]
        [InlineData(SupportingData.Tasks, "name", "Daily modules update,Weekly scan")]
        [InlineData(SupportingData.TaskTriggerTargets, "trigger_target", "WS-ALPHA,WS-BETA")]
        [InlineData(SupportingData.TaskTriggerGroups, "3064", "Daily")]
        [InlineData(SupportingData.StoredConfiguration, "client_name", "ROGUE-7,WS-ALPHA,WS-BETA")]
        [InlineData(SupportingData.Tester, "threat_id", "5501,5502,5503,5504")]
        public void GetSupportingDataAnswersTheOtherReports(SupportingData data, string column, string expected)
        {
            Connect();
            // getSupportingData takes an enum value instead of a table name and returns the report
            // as a DataTable. The expected strings are again ordinally sorted.
            Assert.Equal(expected, Values(G2_Server.getSupportingData(data), column));
        }

        [Fact]
        public void ActivationTaskActivatesTheClientAndDeactivationReleasesIt()
        {
            Connect();
            // Beta starts out not activated. Creating the task with its UUID and the licence id
            // returns the task id.
            Assert.Equal("Product not activated", ClientRow(Beta)["protection_status_text"]);

            string task = G2_Server.Activation.createActivationTask(new[] { Beta }, License);
            // The task's type comes from the Tasks report filtered by that id. Its run then
            // appears in the task table with state "40", and Beta's protection issue clears.
            Assert.Equal("Product Activation", G2_Server.getSupportingData(SupportingData.Tasks, task).Rows[0]["type"]);
            DataRow run = Rows(G2_Server.queryDatabaseTable("task", Yesterday)).Single(r => (r["task_id"] as string) == task);
            Assert.Equal("40", run["state"]);
            Assert.Equal("WS-BETA", run["client_computer_name"]);
            Assert.True(string.IsNullOrEmpty(ClientRow(Beta)["protection_status_text"] as string));

            // Deactivation takes several clients at once and brings back the not-activated issue
            // on each of them.
            G2_Server.Activation.deactivateClients(new[] { Beta, Alpha });
            Assert.Equal("Product not activated", ClientRow(Beta)["protection_status_text"]);
            Assert.Equal("Product not activated", ClientRow(Alpha)["protection_status_text"]);

            Assert.Throws<G2_Exception>(() => G2_Server.Activation.createActivationTask(new[] { Beta }, "00000000-0000-0000-0000-000000000000"));
        }

        [Fact]
        public void ScanTaskRunsAScanOnTheClients()
        {
            Connect();
            // The returned task id then shows up in the task table with Rogue as client, and the
            // scan table gains a row for Rogue with local drives as targets.
            string task = G2_Server.Scan.createScanTask(new[] { Rogue }, "Kaseya scan", "from the plug-in", new List<string>(), true);

            Assert.Equal("On-Demand Scan", G2_Server.getSupportingData(SupportingData.Tasks, task).Rows[0]["type"]);
            Assert.Contains(Rows(G2_Server.queryDatabaseTable("task", Yesterday)), r => (r["task_id"] as string) == task && (r["client_name"] as string) == Rogue);
            DataRow scan = Rows(G2_Server.queryDatabaseTable("scan", Yesterday)).Single(r => (r["client_name"] as string) == Rogue);
            Assert.Equal("Local drives", scan["scanned_targets"]);
            // After the scan, the client row carries a last scan date.
            Assert.False(string.IsNullOrEmpty(ClientRow(Rogue)["last_scan_date"].ToString()));

            // A UUID that matches none of the three clients makes task creation throw.
            Assert.Throws<G2_Exception>(() => G2_Server.Scan.createScanTask(new[] { "00000000-0000-0000-0000-0000000000aa" }, "x", "", new List<string>(), true));
        }

        [Fact]
        public void UpdateTaskUpdatesTheClientsModules()
        {
            Connect();
            // Beta's virus-definition date is read before the update so the test can check
            // afterward that it moved.
            string before = G2_Server.getSupportingData(SupportingData.VirusDefinition, Beta).Rows[0]["date"].ToString();
            string task = G2_Server.Update.createUpdateTask(new[] { Beta }, "Update Task", "Created by the Kaseya Plug-in");

            Assert.Equal("Modules Update", G2_Server.getSupportingData(SupportingData.Tasks, task).Rows[0]["type"]);
            // The trigger-targets report must link the new task to Beta.
            Assert.Contains(Rows(G2_Server.getSupportingData(SupportingData.TaskTriggerTargets)), r => (r["task_id"] as string) == task && (r["target_id"] as string) == Beta);
            // The new date string must sort ordinally after the old one.
            Assert.True(string.CompareOrdinal(G2_Server.getSupportingData(SupportingData.VirusDefinition, Beta).Rows[0]["date"].ToString(), before) > 0);
        }

        [Fact]
        public void PolicyIsAddedModifiedExportedAndDeleted()
        {
            Connect();
            // The policy body is passed as a base64 string of the Zip type, for the product named
            // in the third argument. The returned id is then found in allPolicies.
            string id = G2_Server.Policy.addPolicy("Kaseya servers", "", "solveren.local.products.eslc_linux", "UEsFBgAAAAAAAAAAAAAAAAAAAAAAAA==", G2_Server.Policy.PolicyDataType.Zip);
            Assert.Contains(Rows(G2_Server.queryDatabaseTable("allPolicies", "")), r => (r["id"] as string) == id && (r["name"] as string) == "Kaseya servers");

            // Modifying renames the policy and replaces its data. allPoliciesExt returns the data
            // exactly as stored, and the export text includes the new name.
            G2_Server.Policy.modifyPolicy(id, "Kaseya servers v2", "", "solveren.local.products.eslc_linux", "bmV3", G2_Server.Policy.PolicyDataType.Zip);
            DataRow row = Rows(G2_Server.queryDatabaseTable("allPoliciesExt", "")).Single(r => (r["id"] as string) == id);
            Assert.Equal("Kaseya servers v2", row["name"]);
            Assert.Equal("bmV3", row["data"]);
            Assert.Contains("Kaseya servers v2", G2_Server.Policy.exportPolicy(id));

            // After deletion the policy is gone from allPolicies, and exporting it throws.
            G2_Server.Policy.deletePolicy(id);
            Assert.DoesNotContain(Rows(G2_Server.queryDatabaseTable("allPolicies", "")), r => (r["id"] as string) == id);
            Assert.Throws<G2_Exception>(() => G2_Server.Policy.exportPolicy(id));
            // built-in policies are read-only
            Assert.Throws<G2_Exception>(() => G2_Server.Policy.deletePolicy(BuiltInPolicy));
        }

        [Fact]
        public void SetComputerPoliciesReplacesTheAssignments()
        {
            Connect();
            // The first argument is a comma-separated list of policy ids. The client's requested
            // names come back joined with '|', in the same order.
            G2_Server.Policy.setComputerPoliciesRequest(BuiltInPolicy + "," + CustomPolicy, Beta);
            Assert.Equal("Antivirus - Balanced|SOLVEREN Workstations", ClientRow(Beta)["requested_policy_name"]);

            // An empty list clears Beta's assignments and leaves Alpha's unchanged.
            G2_Server.Policy.setComputerPoliciesRequest("", Beta);
            Assert.Equal("", ClientRow(Beta)["requested_policy_name"].ToString());
            Assert.Equal("SOLVEREN Workstations", ClientRow(Alpha)["requested_policy_name"]);
            Assert.Throws<G2_Exception>(() => G2_Server.Policy.setComputerPoliciesRequest("00000000-0000-0000-0000-000000000000", Beta));
        }

        [Fact]
        public void RemovedComputerLeavesTheClientReports()
        {
            Connect();
            // Removal takes the client out of the client table and the Tester report. A second
            // removal of the same UUID throws.
            G2_Server.Client.removeComputerRequest(Rogue);
            Assert.Equal(Alpha + "," + Beta, Values(G2_Server.queryDatabaseTable("client", ""), "id"));
            Assert.DoesNotContain(Rows(G2_Server.getSupportingData(SupportingData.Tester)), r => (r["client_id"] as string) == Rogue);
            Assert.Throws<G2_Exception>(() => G2_Server.Client.removeComputerRequest(Rogue));
        }

        [Fact]
        public void ConfigEditorAnswersJsonRpc()
        {
            Connect();
            // Requests and replies are JSON-RPC 2.0 strings, and the reply echoes the request id.
            // An empty request gives code -32600 (invalid request), and malformed JSON gives
            // -32700 (parse error).
            string products = G2_Server.ConfigEditor.RPCRequest("{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"getProducts\"}");
            Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":5,\"result\":[\"solveren.local.products.endpoint\",\"solveren.local.products.eslc_linux\"]}", products);
            Assert.Contains("\"code\":-32600", G2_Server.ConfigEditor.RPCRequest(""));
            Assert.Contains("\"code\":-32700", G2_Server.ConfigEditor.RPCRequest("{not json"));

            // The directory path ends with a separator, and initConfigEditor writes files beneath
            // it. Exactly one products.json is expected anywhere in the tree, and the directory is
            // deleted afterward.
            string dir = Path.Combine(Path.GetTempPath(), "erav7-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            G2_Server.Policy.initConfigEditor(dir);
            string written = Directory.GetFiles(dir, "*products.json", SearchOption.AllDirectories).Single();
            Assert.Contains("solveren.local.products.eslc_linux", File.ReadAllText(written));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DynamicGroupIsBuiltFromATemplateAndDeleted()
        {
            Connect();
            // The criteria are a report query with one string filter. The returned template id is
            // used to fetch the template text, which must include the group name.
            var criteria = new ReportQuery(22);
            criteria.AddStringFilter(377, "Linux");
            string template = G2_Server.DynamicGroup.createDynamicGroupTemplate("Linux computers", criteria);
            Assert.Contains("Linux computers", G2_Server.DynamicGroup.getDynamicGroupTemplate(template));

            G2_Server.DynamicGroup.addGroup("Linux computers", template);
            // Group ids are looked up by name, and "" means there is no such group.
            string group = G2_Server.DynamicGroup.getGroupIdByName("Linux computers");
            Assert.NotEqual("", group);
            // The new group holds only WS-BETA, while the existing Windows group holds the other
            // two clients.
            Assert.Equal("WS-BETA", Values(G2_Server.DynamicGroup.getClientsInGroup(group), "client_name"));
            Assert.Equal("ROGUE-7,WS-ALPHA", Values(G2_Server.DynamicGroup.getClientsInGroup(G2_Server.DynamicGroup.getGroupIdByName("Windows computers")), "client_name"));

            // After deletion the name lookup gives "", the old id lists no clients, and deleting
            // again throws. The existing Windows group can be deleted the same way.
            G2_Server.DynamicGroup.deleteGroup(group);
            Assert.Equal("", G2_Server.DynamicGroup.getGroupIdByName("Linux computers"));
            Assert.Equal(0, G2_Server.DynamicGroup.getClientsInGroup(group).Rows.Count);
            Assert.Throws<G2_Exception>(() => G2_Server.DynamicGroup.deleteGroup(group));

            G2_Server.DynamicGroup.deleteGroup(G2_Server.DynamicGroup.getGroupIdByName("Windows computers"));
            Assert.Equal("", G2_Server.DynamicGroup.getGroupIdByName("Windows computers"));
        }

        [Fact]
        public void DeploymentCreatesAndExportsCertificates()
        {
            Connect();
            // Two certificates exist in total, one of them an agent certificate, and there is
            // exactly one CA.
            Assert.Equal(2, G2_Server.Deployment.getCertificates().Rows.Count);
            Assert.Equal("Agent certificate", Values(G2_Server.Deployment.getAgentCertificates(), "description"));
            Assert.Equal(CA, Values(G2_Server.Deployment.getCACertificates(), "uuid"));

            // The details name the CA by UUID along with its passphrase, and set validity from one
            // day back to two years ahead. The returned UUID then appears among the agent
            // certificates with the given description.
            var details = new PeerCertificateDetails
            {
                commonName = "*", countryName = "US", localityName = "Springfield", organizationName = "Example Corp", organizationalUnitName = "Kaseya",
                stateOrProvinceName = "IL", validFrom = DateTime.UtcNow.AddDays(-1), validTo = DateTime.UtcNow.AddYears(2),
                certificationAuthorityPassPhrase = "CaPass-1", certificationAuthorityUuid = CA, host = "*", product = "Agent",
                Description = "Kaseya deployment", Passphrase = "Pkg-1"
            };
            string uuid = G2_Server.Deployment.createPeerCertificate(details);
            Assert.Contains(Rows(G2_Server.Deployment.getAgentCertificates()), r => (r["uuid"] as string) == uuid && (r["description"] as string) == "Kaseya deployment");
            Assert.NotEqual("", G2_Server.Deployment.exportPeerCertificate(uuid));

            // The CA public key comes back as base64. Its decoded bytes load as an X509
            // certificate whose subject names the server CA.
            var ca = new X509Certificate2(Convert.FromBase64String(G2_Server.Deployment.exportCAPublicKey(CA)));
            Assert.Contains("CN=Server Certification Authority", ca.Subject);

            // Only the CA passphrase changes, and the wrong value makes certificate creation
            // throw.
            details.certificationAuthorityPassPhrase = "wrong";
            Assert.Throws<G2_Exception>(() => G2_Server.Deployment.createPeerCertificate(details));
        }
    }
}
