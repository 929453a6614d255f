/*
 * Runs xUnit integration tests of the G1_Server wrapper against a server process that
 * Site.StartEra launches for version 5.0.0. The tests cover login, table queries, policy handling,
 * task creation, client deletion, licences and password encryption. xUnit builds a fresh instance
 * for each test, so the constructor starts a new server, creates a per-test temp directory and
 * logs in. Dispose then disconnects, kills the process and deletes the directory, so no test sees
 * another's changes. The Collection attribute keeps these tests from running in parallel with
 * other tests of the same collection. Helpers build query conditions, fetch one client row and
 * write input files into the temp directory.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EraApiWrapper;
using Xunit;

namespace Security.Tests
{
    // the ERA 5 jobs of the wrapper (G1_Server over eraapi.dll = liberaapi.so) against an EraServer --version 5.0.0 of its own
    [Collection("Era")]
    public class EraV5Tests : IDisposable
    {
        readonly Process server;
        readonly ushort port;
        readonly G1_Server era;
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no dashes) gives each instance its own directory.
        /// Write puts policy and licence inputs here, and Dispose removes the whole tree.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "erav5-" + Guid.NewGuid().ToString("N"));

        public EraV5Tests()
        {
            // StartEra returns the process and passes the listening port back through the out
            // parameter. The port is narrowed to ushort because the G1_Server constructor takes
            // one.
            server = Site.StartEra("5.0.0", out int p);
            port = (ushort)p;
            Directory.CreateDirectory(dir);
            // The constructor logs in itself and throws on failure, as the first test shows. A
            // failed login therefore fails the test before its body runs.
            era = new G1_Server("127.0.0.1", port, "Administrator", "Secret-1");
        }

        public void Dispose()
        {
            // Disconnect comes before Kill so the session is closed while the server can still
            // answer. The temp directory is deleted last, recursively, since tests leave written
            // and exported files in it.
            era.Disconnect();
            if (!server.HasExited)
                server.Kill();
            server.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds one condition for queryDatabaseTable. For example, Where("id", ERA_SIGN__EQUALS,
        /// "2") matches the row whose id column equals "2".
        /// </summary>
        static G1_Server.DatabaseQuery_Condition Where(string column, G1_Server.Era_Sign sign, string value)
        {
            return new G1_Server.DatabaseQuery_Condition { columnname = column, sign = sign, value = value };
        }

        /// <summary>
        /// Returns the first client row with the given id, or null when the query finds none; the
        /// deletion test relies on that null. Only the id, name and two policy columns are fetched.
        /// </summary>
        DataRow Client(string id)
        {
            var rows = era.queryDatabaseTable("client", new[] { "id", "client_name", "requested_policy_id", "requested_policy_name" },
                new[] { Where("id", G1_Server.Era_Sign.ERA_SIGN__EQUALS, id) });
            return rows.Rows.Count == 0 ? null : rows.Rows[0];
        }

        /// <summary>
        /// Writes the text to a file of that name inside the per-test directory and returns the
        /// full path. The wrapper's policy and licence calls take file paths rather than contents.
        /// </summary>
        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConnectRefusesAWrongPasswordAndAnAbsentServer()
        {
            // A wrong password makes the constructor throw a plain Exception, and its message is
            // compared exactly.
            var wrong = Assert.Throws<Exception>(() => new G1_Server("127.0.0.1", port, "Administrator", "wrong"));
            Assert.Equal("Invalid user name or password.", wrong.Message);

            // On a port from Site.FreePort, where the test expects nothing to listen, the
            // constructor throws the connection-failure message instead.
            ushort closed = (ushort)Site.FreePort();
            var absent = Assert.Throws<Exception>(() => new G1_Server("127.0.0.1", closed, "Administrator", "Secret-1"));
            Assert.Equal("Unable to connect to the ERA Server.", absent.Message);
        }

        [Fact]
        public void QueryDatabaseTableAppliesConditionsColumnsOrderAndLimit()
        {
            // The condition value is a UTC timestamp one day back in "yyyy-MM-dd HH:mm:ss" form.
            // An empty column array returns every column, so client_id is present. The ids are
            // sorted before comparing because row order is not asserted.
            var recent = era.queryDatabaseTable("threat", new string[] { }, new[] { Where("date_occurred", G1_Server.Era_Sign.ERA_SIGN__GREATER, DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")) });
            Assert.Equal(new[] { "1", "2" }, recent.Rows.Cast<DataRow>().Select(r => (string)r["threat_id"]).OrderBy(x => x));
            Assert.Contains("client_id", recent.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            var tasks = era.queryDatabaseTable("task_details", new string[] { }, new[] { Where("creation_date", G1_Server.Era_Sign.ERA_SIGN__GREATER, DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss")) });
            Assert.Equal(2, tasks.Rows.Count);

            // LIKE with % on both sides matches the MAC anywhere in the column. The result holds
            // exactly the two requested columns, in the requested order.
            var byMac = era.queryDatabaseTable("client", new[] { "client_name", "mac_address" }, new[] { Where("mac_address", G1_Server.Era_Sign.ERA_SIGN__LIKE, "%001122334403%") });
            Assert.Equal(new[] { "client_name", "mac_address" }, byMac.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("SRV-GAMMA", byMac.Rows.Cast<DataRow>().Single()["client_name"]);

            // Asks for at most one row, ordered by client_name, with the boolean set. Single both
            // checks that the limit held and reads the one name expected.
            var last = era.queryDatabaseTable("client", new[] { "client_name" }, 1, "client_name", true);
            Assert.Equal("SRV-GAMMA", last.Rows.Cast<DataRow>().Single()["client_name"]);
            // The one-argument overload returns the full column set, which is 48 columns for the
            // client table.
            Assert.Equal(48, era.queryDatabaseTable("client").Columns.Count);

            // An unknown table throws, and the message names the table.
            var unknown = Assert.Throws<Exception>(() => era.queryDatabaseTable("nosuchtable"));
            Assert.Contains("nosuchtable", unknown.Message);
        }

        [Fact]
        public void PolicyIsAddedUpdatedExportedAssignedAndDeleted()
        {
            // With false, policy names carry a version suffix and the flags column marks the
            // default clients policy. The three seeded policies are expected in this order.
            var seeded = era.queryPolicies(false);
            Assert.Equal(new[] { "Server Policy (1.0.0000)", "Linux Workstations (1.0.0000)", "Strict Scanning (1.0.0000)" }, seeded.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            Assert.Equal("Default Clients Policy", seeded.Rows[0]["flags"]);

            string v1 = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ESET><SECTION ID=\"1000600\"><SETTINGS><ITEM NAME=\"Cleaning\" VALUE=\"1\" /></SETTINGS></SECTION></ESET>";
            // addPolicy reads the policy XML from the file path and returns the new numeric id.
            // The parent expected is the upper server policy.
            uint id = era.addPolicy("Kaseya Servers", Write("v1.xml", v1), "from the test");
            var added = era.queryPolicies(true).Rows.Cast<DataRow>().Single(r => (string)r["id"] == id.ToString());
            Assert.Equal(id, era.getPolicyIdByName("Kaseya Servers"));
            Assert.Equal("Default Upper Server Policy", added["parent_policy"]);

            // Only the Cleaning value changes, so the export can be compared exactly with this
            // second version.
            string v2 = v1.Replace("VALUE=\"1\"", "VALUE=\"3\"");
            // After this update, the flags show the default-clients mark on the new policy and an
            // empty flag on the server policy. Passing true therefore moves that mark rather than
            // adding a second one.
            era.updatePolicy(id, Write("v2.xml", v2), true);
            string export = Path.Combine(dir, "export.xml");
            // getData writes the policy to the export path. The exact text comparison means the
            // export must reproduce the uploaded XML unchanged.
            era.getData(G1_Server.dataType.ERA_DATA_POLICY, id, export);
            Assert.Equal(v2, System.IO.File.ReadAllText(export));
            var flags = era.queryPolicies(false).Rows.Cast<DataRow>().ToDictionary(r => (string)r["name"], r => (string)r["flags"]);
            Assert.Equal("Default Clients Policy", flags["Kaseya Servers (1.0.0000)"]);
            Assert.Equal("", flags["Server Policy (1.0.0000)"]);

            era.assignClientsToPolicy(id, new uint[] { 2 });
            Assert.Equal("Kaseya Servers (1.0.0000)", Client("2")["requested_policy_name"]);
            // Client 1 is put on policy 4 and then on policy 0. Its requested id ends up as the
            // new policy's id, which shows that 0 resolves to whichever policy holds the
            // default-clients mark.
            era.assignClientsToPolicy(4, new uint[] { 1 });
            era.assignClientsToPolicy(0, new uint[] { 1 });
            Assert.Equal(id.ToString(), Client("1")["requested_policy_id"]);

            // Deleting the policy that client 2 requested leaves that client's requested_policy_id
            // empty rather than removing the client row.
            era.deletePolicy(4);
            era.deletePolicy(id);
            Assert.DoesNotContain(era.queryPolicies(false).Rows.Cast<DataRow>(), r => (string)r["id"] == id.ToString() || (string)r["id"] == "4");
            Assert.Equal("", Client("2")["requested_policy_id"]);
            // A second delete of the same id throws. addPolicy on a path that was never written
            // throws with a read error.
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => era.deletePolicy(id)).Message);
            Assert.Contains("Unable to read", Assert.Throws<Exception>(() => era.addPolicy("Broken", Path.Combine(dir, "missing.xml"))).Message);
        }

        [Fact]
        public void ScanAndUpdateTasksAreCreatedForTheirClients()
        {
            var windows = new G1_Server.windowsScanParameters();
            windows.addTarget(G1_Server.windowsScanParameters.Era_Target_Windows.ERA_TARGET_WINDOWS__MEMORY);
            windows.setProfile(G1_Server.windowsScanParameters.Era_ScanProfile.ERA_SCAN_PROFILE__SMART_SCAN);
            // Scans clients 1 and 2 with memory as the Windows target and the smart-scan profile.
            // The null and empty Linux arguments add no other settings.
            uint scan = era.createScanTask(new uint[] { 1, 2 }, "Scan Task", "from the test", windows, null, new G1_Server.linuxScanParameters(), null);
            uint update = era.createUpdateTask(new uint[] { 1 }, "Update Task", "from the test");

            // Tasks created in the last five minutes are selected, which covers both tasks of this
            // test. Each task yields one row per client, so the scan gives two rows.
            var rows = era.queryDatabaseTable("task_details", new[] { "task_id", "type", "name", "client_name", "client_state", "details" },
                new[] { Where("creation_date", G1_Server.Era_Sign.ERA_SIGN__GREATER_EQUAL, DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss")) });
            var scanRows = rows.Rows.Cast<DataRow>().Where(r => (string)r["task_id"] == scan.ToString()).ToList();
            Assert.Equal(new[] { "ROGUE-5", "SRV-GAMMA" }, scanRows.Select(r => (string)r["client_name"]).OrderBy(x => x));
            Assert.All(scanRows, r => Assert.Equal("on_demand_scan", r["type"]));
            // The details text of a scan row carries the profile name set above.
            Assert.Contains("SMART_SCAN", (string)scanRows[0]["details"]);
            var updateRow = rows.Rows.Cast<DataRow>().Single(r => (string)r["task_id"] == update.ToString());
            // The update task for client 1 gives one row, and its client_state is expected to be
            // "10".
            Assert.Equal(new object[] { "update_now", "Update Task", "SRV-GAMMA", "10" }, new[] { updateRow["type"], updateRow["name"], updateRow["client_name"], updateRow["client_state"] });

            // An id with no client makes task creation throw, and the message names that id.
            Assert.Contains("Client 99 does not exist", Assert.Throws<Exception>(() => era.createUpdateTask(new uint[] { 99 }, "Update Task", "")).Message);
        }

        [Fact]
        public void DeletedClientLeavesTheServerAndItsGroups()
        {
            // deleteClients returns 0 here. The client is then gone from the client table, and
            // only one client row remains.
            Assert.Equal(0u, era.deleteClients(new uint[] { 2 }));

            Assert.Null(Client("2"));
            Assert.Equal(1, era.RowCount("client"));
            var groups = era.queryERAGroups();
            // The groups survive the deletion in this order, and the Linux group counts zero
            // clients afterward.
            Assert.Equal(new[] { "Outdated virus signatures", "Servers", "Workstations", "Linux" }, groups.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            Assert.Equal("0", groups.Rows.Cast<DataRow>().Single(r => (string)r["name"] == "Linux")["clients"]);
            // Deleting the same client again throws.
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => era.deleteClients(new uint[] { 2 })).Message);
        }

        [Fact]
        public void LicenceFileIsAddedAndAnInvalidOneRefused()
        {
            // The two seeded licences are expected, with the first valid for more than 300 more
            // days.
            var seeded = era.GetLicenseInfo();
            Assert.Equal(new[] { "1001", "1002" }, seeded.Rows.Cast<DataRow>().Select(r => (string)r["license_id"]));
            Assert.True(DateTime.Parse((string)seeded.Rows[0]["license_expires"]) > DateTime.UtcNow.AddDays(300));

            string licence = "<ESETLicense><CustomerName>Kaseya Test</CustomerName><ProductName>ESET NOD32 Antivirus</ProductName><ProductId>103</ProductId>"
                + "<UserCount>10</UserCount><ExpirationDate>2031-05-01</ExpirationDate><LicenseId>2001</LicenseId><DistributorGuid>{D1}</DistributorGuid></ESETLicense>";
            // AddLicenseFile reports outcomes as message strings rather than throwing, so an
            // invalid file yields a message that begins with the not-valid text.
            Assert.Equal("The operation completed successfully.", era.AddLicenseFile(Write("new.lic", licence)));
            Assert.StartsWith("The license file is not valid", era.AddLicenseFile(Write("bad.lic", "not a licence")));

            // The new licence is read back by its id, with the expiry turned into an ISO 8601
            // timestamp at midnight. Three rows remain afterward, since the invalid file added
            // none.
            var added = era.GetLicenseInfo().Rows.Cast<DataRow>().Single(r => (string)r["license_id"] == "2001");
            Assert.Equal(new object[] { "Kaseya Test", "10", "2031-05-01T00:00:00", "ESET NOD32 Antivirus", "{D1}" },
                new[] { added["licensed_to"], added["license_clients"], added["license_expires"], added["product_name"], added["license_partnerid"] });
            Assert.Equal(3, era.GetLicenseInfo().Rows.Count);
        }

        [Fact]
        public void PasswordIsEncryptedPerEncryptionType()
        {
            // Checks that the result is non-empty and does not contain the plaintext. It must also
            // differ between the two types and be the same on a repeated call with the same type.
            string server = era.encryptPassword("Secret-1", G1_Server.PasswordEncryptionType.ERA_PASSWORD_ENCRYPTIONTYPE__SERVER);
            string other = era.encryptPassword("Secret-1", G1_Server.PasswordEncryptionType.ERA_PASSWORD_ENCRYPTIONTYPE__OTHER);

            Assert.NotEqual("", server);
            Assert.DoesNotContain("Secret", server);
            Assert.NotEqual(server, other);
            Assert.Equal(server, era.encryptPassword("Secret-1", G1_Server.PasswordEncryptionType.ERA_PASSWORD_ENCRYPTIONTYPE__SERVER));
        }
    }
}
