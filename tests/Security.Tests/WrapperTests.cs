using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EraApiWrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    // the ERA wrapper (002) without a server: ERARequest's test seam (this test's flow only) catches the requests and answers given replies
    public class WrapperTests : IDisposable
    {
        readonly List<JObject> sent = new List<JObject>();

        void Answer(params string[] replies)
        {
            G2_Server.ERARequest.transport.Value = request =>
            {
                sent.Add(JObject.Parse(request));
                return replies[Math.Min(sent.Count, replies.Length) - 1];
            };
        }

        public void Dispose()
        {
            G2_Server.ERARequest.transport.Value = null;
        }

        static JObject Body(JObject request, string name)
        {
            Assert.Equal(name, ((JProperty)request.First).Name);
            return (JObject)request[name];
        }

        [Fact]
        public void ScanTaskIsCreatedThenTriggeredOnTheClients()
        {
            Answer("{\"RpcCreateClientTaskResponse\": {\"uuid\": {\"uuid\": \"task-1\"}}}", "{\"RpcCreateClientTriggerResponse\": {}}");

            string uuid = G2_Server.Scan.createScanTask(new[] { "c1", "c2" }, "Scan", "desc", new List<string>(), true);

            Assert.Equal("task-1", uuid);
            Assert.Equal(2, sent.Count);
            var task = Body(sent[0], "Era.Common.NetworkMessage.ConsoleApi.TasksTriggers.RpcCreateClientTaskRequest");
            Assert.Equal("Scan", (string)task["staticObjectData"]["name"]);
            Assert.True((bool)task["clientTaskConfiguration"]["taskOnDemandScan"]["cleaningEnabled"]);
            var trigger = Body(sent[1], "Era.Common.NetworkMessage.ConsoleApi.TasksTriggers.RpcCreateClientTriggerRequest");
            Assert.Equal("task-1", (string)trigger["clientTrigger"]["clientTaskUuid"]["uuid"]);
            Assert.Equal(new[] { "c1", "c2" }, trigger["clientTrigger"]["targets"]["computers"].Select(c => (string)c["uuid"]));
        }

        [Fact]
        public void PolicyAssignmentSendsTheListAndAnErrorReplyThrows()
        {
            Answer("{\"RpcSetComputerPoliciesResponse\": {}}");
            G2_Server.Policy.setComputerPoliciesRequest("p1,p2", "c1");
            G2_Server.Policy.setComputerPoliciesRequest("", "c1");

            var body = Body(sent[0], "Era.Common.NetworkMessage.ConsoleApi.Policies.RpcSetComputerPoliciesRequest");
            Assert.Equal("c1", (string)body["computerUuid"]["uuid"]);
            Assert.Equal(new[] { "p1", "p2" }, body["policyUuids"].Select(p => (string)p["uuid"]));
            Assert.Empty(sent[1].First.First["policyUuids"]);

            Answer("{\"Error\": {\"message\": \"no such computer\", \"type\": \"RpcException\"}}");
            var ex = Assert.Throws<G2_Exception>(() => G2_Server.Client.removeComputerRequest("c9"));
            Assert.Contains("no such computer", ex.Message);
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData(null, 1)]
        [InlineData("u1,u2", 2)]
        public void ReportQueryRequestCarriesColumnsAndFilters(string uuids, int filterCount)
        {
            Answer("{\"Era.Common.NetworkMessage.ConsoleApi.Reports.RpcGenerateReportResponse\": {\"columns\": [], \"rows\": []}}");

            G2_Server.getSupportingData(SupportingData.MacAddress, DateTime.MinValue, uuids, false);

            var report = (JObject)Body(sent.Single(), "Era.Common.NetworkMessage.ConsoleApi.Reports.RpcGenerateReportRequest")["report"];
            Assert.Equal(10032, (int)report["datasetId"]);
            Assert.Equal(315, (int)report["resIdSymbolId"]);
            Assert.True((bool)report["distinct"]);
            Assert.Equal(new[] { 657, 313, 314, 311 }, report["columns"].Select(c => (int)c["symbolId"]));
            Assert.Equal("mac_address", (string)report["columns"][1]["header"]);
            var filters = (JArray)report["filters"];
            Assert.Equal(filterCount, filters.Count);       // DateTime.MinValue adds no date filter
            Assert.Equal("EQUAL", (string)filters.Last["operator"]);
            Assert.Equal("25769803777", (string)filters.Last["values"][0]);
            if (uuids == "u1,u2")
                Assert.Equal("{\"symbolId\":657,\"operator\":\"IN\",\"values\":[\"u1\",\"u2\"]}", filters[0].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void ReportQueryDateAndMergedFilters()
        {
            Answer("{\"R\": {\"rows\": []}}");
            var extra = new ReportQuery(1);
            extra.AddNotNullFilter(2450);

            G2_Server.getSupportingData(SupportingData.Threats, extra);
            G2_Server.getSupportingData(SupportingData.Threats, new DateTime(2026, 3, 4, 5, 6, 7), "");

            var first = (JArray)sent[0].First.First["report"]["filters"];
            Assert.Equal(new[] { "NOT_NULL", "EQUAL" }, first.Select(f => (string)f["operator"]));
            Assert.Equal("false", (string)first[1]["values"][0]);
            var second = (JArray)sent[1].First.First["report"]["filters"];
            Assert.Equal(1671, (int)second.Last["symbolId"]);
            Assert.Equal("GREATER_EQUAL", (string)second.Last["operator"]);
            Assert.Equal("2026-03-04 05:06:07", (string)second.Last["values"][0]);
        }

        [Fact]
        public void ReportRepliesBecomeStringTables()
        {
            Answer("{\"RpcGenerateReportResponse\": {\"columns\": [115, 644], \"rows\": [[\"c1\", \"ALPHA\"], [\"c2\", null]]}}");
            var q = new ReportQuery(21) { new ReportColumn(115, "client_id"), new ReportColumn(644, "client_name") };
            DataTable table = q.GetData();
            Assert.Equal(new[] { "client_id", "client_name" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("ALPHA", (string)table.Rows[0]["client_name"]);
            Assert.True(table.Rows[1].IsNull("client_name"));

            Answer("{\"Error\": {\"message\": \"bad dataset\", \"type\": \"RpcException\"}}");
            Assert.Null(q.GetData());
        }

        [Fact]
        public void MergedRowsAndMostRecentRowPerClient()
        {
            Answer("{\"R\": {\"rows\": [[\"c1\", \"OK\"], [\"c2\", \"\"], [\"c1\", \"Outdated\"], [\"c1\", \"OK\"]]}}");
            DataTable merged = G2_Server.getSupportingData(SupportingData.ProtectionStatus);
            Assert.Equal(2, merged.Rows.Count);
            Assert.Equal("OK|Outdated", (string)merged.Rows[0]["protection_status_text"]);
            Assert.Equal("", (string)merged.Rows[1]["protection_status_text"]);

            Answer("{\"R\": {\"rows\": [[\"c1\", \"2026-01-02 10:00:00\", \"5\"], [\"c1\", \"2026-01-10 09:00:00\", \"7\"], [\"c2\", \"2026-01-01 00:00:00\", \"1\"], [\"c1\", \"2026-01-03 00:00:00\", \"6\"]]}}");
            DataTable recent = G2_Server.getSupportingData(SupportingData.ScansByClient);
            Assert.Equal(2, recent.Rows.Count);
            Assert.Equal("7", (string)recent.Select("client_id = 'c1'").Single()["last_files_scanned"]);
        }

        [Fact]
        public void FindPropertyValueOnNestedReplies()
        {
            var response = new G2_Server.ERAResponse("{\"R\": {\"result\": [{\"task\": {\"uuid\": {\"uuid\": \"t-1\"}}}], \"versionGuard\": 41, \"ok\": true}}");

            Assert.Equal("t-1", response.FindPropertyValue("uuid", true).ToString());
            Assert.Equal(JTokenType.Object, response.FindPropertyValue("uuid").Type);
            Assert.Equal(41, (int)response.FindPropertyValue("versionGuard", false));
            Assert.Equal("", response.FindPropertyValue("absent").ToString());
            Assert.True(response.ContainsTrue());
            Assert.False(response.ContainsFalse());
        }

        [Fact]
        public void ConnectWithoutTheServerApiLibrary()
        {
            // own process: without the library on any search path (assembly copied to an empty folder, no LD_LIBRARY_PATH)
            string dir = Path.Combine(Path.GetTempPath(), "wrappertest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                foreach (var file in new[] { "EraApiWrapper.dll", "EraApiWrapper.dll.config", "Newtonsoft.Json.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));

                var start = new ProcessStartInfo("csharp", "-r:EraApiWrapper.dll -e \"print(EraApiWrapper.G2_Server.Connect(\\\"127.0.0.1\\\", 1, \\\"u\\\", \\\"p\\\")); "
                    + "print(EraApiWrapper.G2_LoadLibrary.loaded); print(EraApiWrapper.G2_Server.isConnectionAlive()); EraApiWrapper.G2_Server.Disconnect(); print(\\\"done\\\");\"")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                start.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
                using (var p = Process.Start(start))
                {
                    string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    Assert.Equal(new[] { "ServerApiLoadFailure", "False", "False", "done" }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
