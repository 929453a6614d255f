/*
 * Starts one v7, one v6 and one v5 server process for the whole test class and also keeps an
 * unused port for refused connections. The tests call the plug-in's shared classes directly
 * against the test database and these servers. Each test instance owns a tag, and every server,
 * package and log row it writes carries that tag so its Dispose can delete them. Some tests set
 * KASEYA_SESSION_ID to choose the admin session, and Dispose clears it again. The debug-mode log
 * test runs its writes in separate application domains, each with a config file written for it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using EraApiWrapper;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Xunit;

namespace Security.Tests
{
    // ERA stand-ins of the plug-in tests (v7, v6 and v5), each on a free loopback port, started once for the class
    public class PluginEraServers : IDisposable
    {
        /// <summary>
        /// Held so that Dispose can stop every server process it started.
        /// </summary>
        readonly List<Process> servers = new List<Process>();
        public readonly int V7, V6, V5, Closed;

        public PluginEraServers()
        {
            // Fills in a default connection only when KASEYA_DB is unset, and does so before any
            // server starts.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KASEYA_DB")))
                Environment.SetEnvironmentVariable("KASEYA_DB", "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=ksubscribers;Password=ksubscribers");
            int port;
            servers.Add(Site.StartEra("7.2.0", out port));
            V7 = port;
            servers.Add(Site.StartEra("6.5.522.0", out port));
            V6 = port;
            servers.Add(Site.StartEra("5.0.0", out port));
            V5 = port;
            // Taken as free and never opened, so connecting to it is refused.
            Closed = Site.FreePort();
        }

        public void Dispose()
        {
            // The shared G2_Server connection is dropped before the servers it may point at are
            // killed.
            G2_Server.Disconnect();
            foreach (Process server in servers)
            {
                if (!server.HasExited)
                    server.Kill();
                server.Dispose();
            }
        }
    }

    // the plug-in's shared classes (003) against the database and ERA stand-ins of their own
    public class PluginTests : IClassFixture<PluginEraServers>, IDisposable
    {
        /// <summary>
        /// Used for both encryption and decryption, in AddServer and in the crypto round trip.
        /// </summary>
        const string Key = "XXXXXXXX";
        const string Gamma = "100000000000000003";
        readonly PluginEraServers era;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own tag and deletes
        /// only its own rows.
        /// </summary>
        readonly string tag = "PluginTests " + Guid.NewGuid().ToString("N");

        public PluginTests(PluginEraServers era)
        {
            this.era = era;
        }

        public void Dispose()
        {
            // Permissions are deleted before the packages they reference by DeploymentID.
            ADOGateway.Execute("DELETE FROM solveren.DeploymentPermissions WHERE DeploymentID IN (SELECT ID FROM solveren.DeploymentPackages WHERE Name LIKE '" + tag + "%')");
            ADOGateway.Execute("DELETE FROM solveren.DeploymentPackages WHERE Name LIKE '" + tag + "%'");
            ADOGateway.Execute("DELETE FROM solveren.ERAServer WHERE Name LIKE '" + tag + "%'");
            Environment.SetEnvironmentVariable("KASEYA_SESSION_ID", null);
        }

        // a server row as ERAS.aspx saves it (password encrypted with the shared key)
        string AddServer(string name, int port, int version, string password = "Secret-1")
        {
            // The password is stored encrypted with Key, which eraServer has to decrypt to
            // connect; the ID is then looked up by the tagged name.
            ADOGateway.Execute("INSERT INTO solveren.ERAServer (Name, Address, Port, Username, Password, Version, RefreshInterval, PartitionID) VALUES ('"
                + tag + name + "', '127.0.0.1', " + port + ", 'Administrator', '" + Crypto.encryptString(password, Key) + "', " + version + ", 60, '1')");
            return ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.ERAServer WHERE Name = '" + tag + name + "'");
        }

        static Kaseya.Model.Session.AppSession Session(int appSessionId)
        {
            // The variable is set before getAppSession is called, and Dispose clears it so no
            // later test inherits the session.
            Environment.SetEnvironmentVariable("KASEYA_SESSION_ID", appSessionId.ToString());
            return ADOGateway.getAppSession();
        }

        string Port(string server)
        {
            switch (server)
            {
                case "v7": return era.V7.ToString();
                case "v6": return era.V6.ToString();
                case "v5": return era.V5.ToString();
                case "closed": return era.Closed.ToString();
                // Any other text passes through as the port, for example "70000", which is above
                // 65535 and is expected to give "Invalid port specification.".
                default: return server;
            }
        }

        [Theory]
        [InlineData("7", "v7", "Secret-1", "OK")]
        [InlineData("6", "v6", "Secret-1", "OK")]
        [InlineData("5", "v5", "Secret-1", "OK")]
        [InlineData("7", "v7", "wrong", "Invalid username or password.")]
        [InlineData("7", "closed", "Secret-1", "Failed to connect to server.")]
        [InlineData("6", "v7", "Secret-1", "Connection test successful. However, ERA Version 7.2.0 was detected which does not match")]
        [InlineData("7", "v6", "Secret-1", "Connection test successful. However, ERA Version 6.5.522.0 was detected.")]
        [InlineData("5", "v5", "wrong", "An error occurred while connecting.")]
        [InlineData("8", "v7", "Secret-1", "Invalid version detected.")]
        [InlineData("7", "70000", "Secret-1", "Invalid port specification.")]
        public void TestConnectionReportsTheOutcome(string version, string server, string password, string expected)
        {
            // StartsWith, because some messages carry more text after the part that is checked.
            Assert.StartsWith(expected, Plugin.testConnection("127.0.0.1", Port(server), "Administrator", password, version));
        }

        [Fact]
        public void EraServerConnectsByServerIdWithTheStoredPassword()
        {
            // Disposing the eraServer must close the shared G2_Server connection, as the check
            // after the using block shows.
            using (var server = new Classes.eraServer(AddServer(" v7", era.V7, 7)))
            {
                Assert.Equal("7", server.Version);
                Assert.True(G2_Server.isConnectionAlive());
                Assert.Equal("7.2.0", G2_Server.Misc.getEraVersion());
            }
            Assert.False(G2_Server.isConnectionAlive());

            using (var server = new Classes.eraServer(AddServer(" v5", era.V5, 5)))
            {
                Assert.Equal("5", server.Version);
                Assert.NotNull(server.V5Server);
            }

            // A server stored with a password its server rejects must throw with the address in
            // the message.
            var bad = Assert.Throws<Exception>(() => new Classes.eraServer(AddServer(" v7 old password", era.V7, 7, "Secret-0")));
            Assert.Equal("Connection to 127.0.0.1 failed.", bad.Message);
            Assert.Equal("Specified ERA Server ID is not valid", Assert.Throws<Exception>(() => new Classes.eraServer("-1")).Message);
        }

        [Fact]
        public void IsV5ClientFollowsTheServerOfTheMatchedClient()
        {
            // Gamma's current metadata is saved so the finally block can restore it, or delete the
            // row if there was none.
            DataTable saved = ADOGateway.InvokeSimpleQuery("SELECT ClientID, ERAServerID FROM solveren.ClientMetaData WHERE agentGuid = " + Gamma);
            // Renders DBNull as NULL and any other value quoted, for the UPDATE that restores the
            // saved row.
            Func<object, string> sql = v => v is DBNull ? "NULL" : "'" + v + "'";
            string v5 = AddServer(" v5", era.V5, 5), v7 = AddServer(" v7", era.V7, 7);
            if (saved.Rows.Count == 0)
                ADOGateway.Execute("INSERT INTO solveren.ClientMetaData (agentGuid) VALUES (" + Gamma + ")");
            try
            {
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = '1', ERAServerID = " + v5 + " WHERE agentGuid = " + Gamma);
                Assert.True(Plugin.isV5Client(Gamma));

                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ERAServerID = " + v7 + " WHERE agentGuid = " + Gamma);
                Assert.False(Plugin.isV5Client(Gamma));
                // An agent with no metadata row counts as not v5.
                Assert.False(Plugin.isV5Client("999"));
            }
            finally
            {
                ADOGateway.Execute(saved.Rows.Count == 0 ? "DELETE FROM solveren.ClientMetaData WHERE agentGuid = " + Gamma
                    : "UPDATE solveren.ClientMetaData SET ClientID = " + sql(saved.Rows[0]["ClientID"]) + ", ERAServerID = " + sql(saved.Rows[0]["ERAServerID"]) + " WHERE agentGuid = " + Gamma);
            }
        }

        [Theory]
        [InlineData(1380402, 11111, true)]   // master administrator: deployment
        [InlineData(1380402, 22222, false)]  // operators are denied deployment
        [InlineData(1380102, 22222, true)]   // ... but not the endpoints
        [InlineData(null, 11111, true)]      // the tab itself
        public void CheckFuncAccessFollowsTheGroupsDenials(int? funcId, int sessionId, bool expected)
        {
            Assert.Equal(expected, Plugin.checkFuncAccess(funcId, PluginTab.Deployment, sessionId));
        }

        [Fact]
        public void TaskClassesCloseTheirConnectionAndUseNoOtherServersConnection()
        {
            // GUIDs of the clients in the servers' data, and a licence id, as the tasks send them.
            const string Beta = "0a1f3c52-7b1e-4d2a-9c11-001122334402", License = "4f7a9b10-3c2d-4e5f-8a9b-0c1d2e3f4a01";
            string v7 = AddServer(" v7", era.V7, 7), v6 = AddServer(" v6", era.V6, 6);
            // a client its server no longer knows: the server refuses the task, the connection is closed all the same
            var gone = new List<Classes.eraClient> { new Classes.eraClient("00000000-0000-0000-0000-0000000000aa", v7) };
            // After each task the shared connection has to be closed, even when the server refuses
            // it.
            Update.createUpdateTask(gone);
            Assert.False(G2_Server.isConnectionAlive());
            Scan.createScanTask(gone);
            Assert.False(G2_Server.isConnectionAlive());
            Activate.createActivationTask(gone, License);
            Assert.False(G2_Server.isConnectionAlive());

            // while a connection to the v7 server is open, the v6 server's client gets no task on it and the connection stays
            Assert.Equal(G2_Server.Connection.Success, G2_Server.Connect("127.0.0.1", (ushort)era.V7, "Administrator", "Secret-1"));
            // Counts trigger targets on the open v7 connection whose target_id is Beta.
            Func<int> betaTasks = () => G2_Server.getSupportingData(SupportingData.TaskTriggerTargets).AsEnumerable().Count(r => r["target_id"].ToString() == Beta);
            int before = betaTasks();
            Update.createUpdateTask(new List<Classes.eraClient> { new Classes.eraClient(Beta, v6) });
            Assert.True(G2_Server.isConnectionAlive());
            // No task reached the v7 server and the connection is still alive.
            Assert.Equal(before, betaTasks());
            G2_Server.Disconnect();
        }

        // runs in an application domain whose configuration file holds the given SOLVERENDebugMode (Mono reads app settings once)
        public class LogProbe : MarshalByRefObject
        {
            /// <summary>
            /// Derives from MarshalByRefObject, so the caller gets a proxy and writeLog runs in the
            /// domain that created the probe.
            /// </summary>
            public void Write(string message, bool force)
            {
                Plugin.writeLog(message, force);
            }
        }

        static LogProbe InDebugMode(string mode, List<AppDomain> domains)
        {
            // Every appSettings element of the current config is replaced by one holding only
            // SOLVERENDebugMode, and the result is saved to a temporary file.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Root.Elements("appSettings").Remove();
            config.Root.AddFirst(new XElement("appSettings", new XElement("add", new XAttribute("key", "SOLVERENDebugMode"), new XAttribute("value", mode))));
            string file = Path.Combine(Path.GetTempPath(), "plugintests-" + Guid.NewGuid().ToString("N") + ".config");
            config.Save(file);
            // The new domain loads from the same base directory with that file as its
            // configuration; it is added to the list so the caller can unload it and delete the
            // file.
            AppDomain domain = AppDomain.CreateDomain("debug " + mode, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            domains.Add(domain);
            return (LogProbe)domain.CreateInstanceAndUnwrap(typeof(LogProbe).Assembly.FullName, typeof(LogProbe).FullName);
        }

        [Fact]
        public void WriteLogOnlyInDebugModeUnlessForcedAndAuditLogAlways()
        {
            // Quotes in the text have to be doubled by the caller, as the check for "debug 'on'"
            // shows.
            Func<string, int> logged = text => ADOGateway.ExecuteScalarInt("SELECT count(*) FROM solveren.PluginLog WHERE [Message] = '" + text + "'");
            var domains = new List<AppDomain>();
            try
            {
                LogProbe off = InDebugMode("0", domains), on = InDebugMode("1", domains);
                off.Write(tag + " quiet", false);
                off.Write(tag + " forced", true);
                on.Write(tag + " debug 'on'", false);
            }
            finally
            {
                // The config path is read before unloading, because the domain cannot be asked
                // after it is unloaded.
                foreach (AppDomain domain in domains)
                {
                    string file = domain.SetupInformation.ConfigurationFile;
                    AppDomain.Unload(domain);
                    File.Delete(file);
                }
            }
            // Debug mode 0 drops an unforced entry but keeps a forced one; debug mode 1 keeps an
            // unforced one.
            Assert.Equal(0, logged(tag + " quiet"));
            Assert.Equal(1, logged(tag + " forced"));
            Assert.Equal(1, logged(tag + " debug ''on''"));

            // The audit log is written without any debug-mode check, under admin 102.
            Plugin.writeAuditLog("102", tag + " deleted 'x'");
            Assert.Equal("102", ADOGateway.ExecuteScalarString("SELECT [Admin] FROM solveren.AuditLog WHERE [Action] = '" + tag + " deleted ''x'''"));
            ADOGateway.Execute("DELETE FROM solveren.PluginLog WHERE [Message] LIKE '" + tag + "%'");
            ADOGateway.Execute("DELETE FROM solveren.AuditLog WHERE [Action] LIKE '" + tag + "%'");
        }

        [Fact]
        public void CryptoRoundTripsWithTheSharedKey()
        {
            // A short text and a text longer than 16 bytes with a non-ASCII letter must both
            // decrypt back unchanged.
            foreach (string text in new[] { "Secret-1", "a longer pass phrase, über 16 bytes" })
            {
                string cipher = Crypto.encryptString(text, Key);
                Assert.NotEqual(text, cipher);
                Assert.Equal(text, Crypto.decryptString(cipher, Key));
            }
        }

        [Fact]
        public void PagingAndSortingOfATable()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("N", typeof(int));
            // 25 rows with N = 0..24 and names that repeat every 7 rows.
            for (int i = 0; i < 25; i++)
                table.Rows.Add("row" + (i % 7), i);

            // Starting at 10, a page of 10 is N 10..19; starting at 20 only 5 rows remain;
            // starting at 30 the result is null instead of an empty table.
            Assert.Equal(Enumerable.Range(10, 10), DataPaging.getSubsetOfDataTable(table, 10, 10).AsEnumerable().Select(r => r.Field<int>("N")));
            Assert.Equal(5, DataPaging.getSubsetOfDataTable(table, 20, 10).Rows.Count);
            Assert.Null(DataPaging.getSubsetOfDataTable(table, 30, 10));

            // The result is descending with "DESC" passed, although the event args ask for
            // Ascending.
            DataTable sorted = DataSorting.sortDataTable(table, new GridViewSortEventArgs("N", SortDirection.Ascending), "DESC");
            Assert.Equal(Enumerable.Range(0, 25).Reverse(), sorted.AsEnumerable().Select(r => r.Field<int>("N")));
            Assert.Null(DataSorting.sortDataTable(null, new GridViewSortEventArgs("N", SortDirection.Ascending), "ASC"));
        }

        [Fact]
        public void TimeConvertsUtcToLocalAndToAnAge()
        {
            var utc = new DateTime(2024, 3, 5, 14, 30, 0, DateTimeKind.Utc);
            // The expected text is the local time formatted with CurrentUICulture; text that does
            // not parse comes back unchanged.
            Assert.Equal(TimeZone.CurrentTimeZone.ToLocalTime(utc).ToString(System.Globalization.CultureInfo.CurrentUICulture), Time.convertUTCtoLocal("2024-03-05 14:30:00"));
            Assert.Equal("not a date", Time.convertUTCtoLocal("not a date"));

            // The extra minutes and seconds keep each age clear of a unit boundary while the test
            // runs; a single unit is singular, as in "1 Hour".
            Assert.Equal("3 Days", Time.convertUTCtoTimespan(DateTime.UtcNow.AddDays(-3).AddMinutes(-5).ToString()));
            Assert.Equal("1 Hour", Time.convertUTCtoTimespan(DateTime.UtcNow.AddHours(-1).AddMinutes(-5).ToString()));
            Assert.Equal("5 Minutes", Time.convertUTCtoTimespan(DateTime.UtcNow.AddMinutes(-5).AddSeconds(-10).ToString()));
            Assert.Equal("Less than a minute ago", Time.convertUTCtoTimespan(DateTime.UtcNow.AddSeconds(-20).ToString()));
            // Empty or unparsable input gives an empty string instead of an age.
            Assert.Equal("", Time.convertUTCtoTimespan(""));
            Assert.Equal("", Time.convertUTCtoTimespan("not a date"));
        }

        [Fact]
        public void KaseyaFilteringListsTheViewsAndGroupsOfTheSession()
        {
            // Session 11111 sees both views and every group; passing false leaves root out of the
            // list.
            Session(11111);
            Assert.Equal(new[] { "My servers", "Windows machines" }, KaseyaFiltering.getKaseyaFilterViews().Values);
            Assert.Equal(new[] { "root", "servers.root", "workstations.root" }, KaseyaFiltering.getKaseyaFilterGroups());
            Assert.Equal(new[] { "servers.root", "workstations.root" }, KaseyaFiltering.getKaseyaFilterGroups(false));

            // the second administrator: view 2 through its group's ACL, view 1 shared with all; only its scope's group
            Session(22222);
            Assert.Equal(new[] { "My servers", "Windows machines" }, KaseyaFiltering.getKaseyaFilterViews().Values);
            Assert.Equal(new[] { "root", "workstations.root" }, KaseyaFiltering.getKaseyaFilterGroups());
            Assert.Equal(new[] { "workstations.root" }, KaseyaFiltering.getKaseyaMachineGroups(false).AsEnumerable().Select(r => r["groupId"].ToString()));
        }

        [Fact]
        public void DeploymentPackagesFollowOwnerSharingAndMasterAdministrator()
        {
            string server = AddServer(" v7", era.V7, 7);
            // Adds a tagged package on the test server owned by the given admin and returns its
            // ID.
            Func<string, string, string> package = (name, owner) =>
            {
                ADOGateway.Execute("INSERT INTO solveren.DeploymentPackages (Name, ERAServerID, Product, AdminID) VALUES ('" + tag + name + "', " + server + ", 1, " + owner + ")");
                return ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.DeploymentPackages WHERE Name = '" + tag + name + "'");
            };
            string own = package(" own", "102"), shared = package(" shared", "101"), editable = package(" editable", "101"), other = package(" other", "101");
            // The shared package gets permission 0 and the editable one permission 1, for the same
            // role-user 3; the other package gets none.
            ADOGateway.Execute("INSERT INTO solveren.DeploymentPermissions (DeploymentID, Type, RoleUserID, Permission) VALUES (" + shared + ", 1, 3, 0), (" + editable + ", 1, 3, 1)");

            // For session 22222: its own package gives every right, permission 0 gives view and
            // execute, permission 1 also gives edit, and the package with no permission row is
            // neither listed nor allowed anything.
            var operatorPackages = new Classes.DeploymentPackagesPermissions(Session(22222));
            Assert.Equal(new[] { own, shared, editable }.OrderBy(i => i), operatorPackages.getPackages().AsEnumerable()
                .Where(r => r["Name"].ToString().StartsWith(tag)).Select(r => r["ID"].ToString()).OrderBy(i => i));
            Func<Classes.DeploymentPermission, bool[]> rights = p => new[] { p.CanView, p.CanExecute, p.CanEdit, p.CanDelete, p.CanShare };
            Assert.Equal(new[] { true, true, true, true, true }, rights(operatorPackages.getPackagePermission(own)));
            Assert.Equal(new[] { true, true, false, false, false }, rights(operatorPackages.getPackagePermission(shared)));
            Assert.Equal(new[] { true, true, true, false, false }, rights(operatorPackages.getPackagePermission(editable)));
            Assert.Equal(new[] { false, false, false, false, false }, rights(operatorPackages.getPackagePermission(other)));

            // The master session lists all four tagged packages and gets full rights even on the
            // package it was given no permission for.
            var masterPackages = new Classes.DeploymentPackagesPermissions(Session(11111));
            Assert.Equal(4, masterPackages.getPackages().AsEnumerable().Count(r => r["Name"].ToString().StartsWith(tag)));
            Assert.Equal(new[] { true, true, true, true, true }, rights(masterPackages.getPackagePermission(other)));
        }
    }
}
