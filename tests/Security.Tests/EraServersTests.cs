/*
 * Drives the running plug-in site through `Site` (Get, PostBack and the last page in `Page`) as a
 * browser would, then checks the outcome with SQL through `ADOGateway`. Wizard tests open the
 * modal with `Wizard` before posting `Fields`, and `Select` loads a server's properties before
 * Edit or Delete. Tests that need the two standing ERA servers call `Site.EnsureServers` and
 * trigger refreshes with `Site.Refresh`. Servers a test adds are removed in `finally` through
 * `Delete`, so the shared database is left as other tests expect it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Xunit;

namespace Security.Tests
{
    // issue 8 through the running site: ERA servers (ERAS.aspx wizard, ERASProperties.ascx), the data refresh
    // (services/SVC_RefreshData.ashx and the Refresh button = Plugin.refreshData), the debug and audit logs
    public class EraServersTests
    {
        /// <summary>
        /// Client IDs the v7 server reports; the v5 theory case uses "1" and "2" in their place.
        /// </summary>
        const string Alpha = "0a1f3c52-7b1e-4d2a-9c11-001122334401", Beta = "0a1f3c52-7b1e-4d2a-9c11-001122334402";
        /// <summary>
        /// Agent GUIDs are numeric literals, so the queries splice them in without quotes.
        /// </summary>
        const string AlphaAgent = "100000000000000001", BetaAgent = "100000000000000002", GammaAgent = "100000000000000003";

        /// <summary>
        /// Tests read a null result as "no such row", as the `Assert.Null` checks on missing
        /// servers and cleared `LastRefresh` show.
        /// </summary>
        static string Scalar(string sql) { return ADOGateway.ExecuteScalarString(sql); }

        // ERAS.aspx as a browser drives it: New opens the wizard, choosing a version posts back (and sets the default port)
        static Site Wizard(string version)
        {
            var site = new Site();
            site.Get("ERAS.aspx");
            site.PostBack("", new Dictionary<string, string> { { "actionBarNew", "New" } });
            // For "7" no version postback is sent; any other version is posted on the version
            // field itself, as its autopostback would be.
            if (version != "7")
                site.PostBack("modalWizardERAVersion", new Dictionary<string, string> { { "modalWizardERAVersion", version } });
            return site;
        }

        // the wizard's fields as typed in, plus the button pressed
        static Dictionary<string, string> Fields(string name, string version, string port, string password, string button, string id = "0")
        {
            // The pressed button's key is added last: Finish posts "Finish", any other button
            // "Test Connection". `id` "0" posts a new server, and Edit passes the stored ID
            // instead.
            return new Dictionary<string, string> {
                { "modalWizardName", name }, { "modalWizardServerID", id }, { "modalWizardERAVersion", version },
                { "modalWizardAddress", "127.0.0.1" }, { "modalWizardPort", port }, { "modalWizardUsername", "Administrator" },
                { "modalWizardPassword", password }, { "modalWizardRefreshInterval", "15" }, { button, button == "modalWizardFinish" ? "Finish" : "Test Connection" }
            };
        }

        /// <summary>
        /// The new ID is read back by name, so a Finish that stored nothing yields null rather than
        /// failing here.
        /// </summary>
        static string AddServer(string name, string version, int port)
        {
            Wizard(version).PostBack("", Fields(name, version, port.ToString(), "Secret-1", "modalWizardFinish"));
            return Scalar("SELECT ID FROM solveren.ERAServer WHERE Name = '" + name + "'");
        }

        // a server added by a test goes with its data, as spERAServerDelete removes it
        static void Delete(string name)
        {
            // Called in `finally` even when the add failed, so the subquery may hand the procedure
            // a NULL ID.
            ADOGateway.Execute("SELECT * FROM solveren.spERAServerDelete((SELECT ID FROM solveren.ERAServer WHERE Name = '" + name + "'), '1')");
        }

        static string Select(Site site, string id)
        {
            // `selectedRows` takes IDs each followed by "|", so one server is posted as "42|". The
            // returned page is the one with that server's properties.
            return site.PostBack("", new Dictionary<string, string> { { "selectedRows", id + "|" }, { "loadProperties", "" } });
        }

        static string Input(string page, string id)
        {
            // The pattern needs `value` before `id` within the same tag, with a space before `id`.
            // For `<input type="text" value="2999" id="modalWizardPort"` it returns "2999"; an
            // input written in another attribute order yields null.
            Match m = Regex.Match(page, "<input [^>]*?value=\"([^\"]*)\"[^>]*? id=\"" + id + "\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        [Theory]
        [InlineData("7", "v7", "Secret-1", "Connection test successful!")]
        [InlineData("5", "v5", "Secret-1", "Connection test successful!")]
        [InlineData("6", "v7", "Secret-1", "Connection test successful. However, ERA Version 7.2.0 was detected which does not match")]
        [InlineData("7", "v7", "wrong", "Invalid username or password.")]
        [InlineData("5", "v5", "wrong", "An error occurred while connecting. (Invalid user name or password.)")]
        [InlineData("7", "x", "Secret-1", "Invalid port specification.")]
        [InlineData("7", "closed", "Secret-1", "Failed to connect to server.")]
        public void WizardTestsTheConnection(string version, string server, string password, string expected)
        {
            // "v7" and "v5" pick the two emulator ports and "closed" a free port with nothing
            // listening. Anything else, such as "x", is posted as typed to reach the port
            // validation.
            string port = server == "v7" ? Site.Era7Port.ToString() : server == "v5" ? Site.Era5Port.ToString() : server == "closed" ? Site.FreePort().ToString() : server;
            Site site = Wizard(version);
            site.PostBack("", Fields("h8-test", version, port, password, "modalWizardTestConnection"));

            Match result = Regex.Match(site.Page, "id=\"modalWizardTestConnectionResult\">([^<]*)<");
            // Passing the page as the message shows the whole response when the result span is
            // missing.
            Assert.True(result.Success, site.Page);
            // Prefix match, because the version-mismatch message goes on after "does not match".
            Assert.StartsWith(expected, WebUtility.HtmlDecode(result.Groups[1].Value));
            // Test Connection alone must store nothing under the wizard's name.
            Assert.Null(Scalar("SELECT ID FROM solveren.ERAServer WHERE Name = 'h8-test'"));
        }

        [Fact]
        public void WizardFinishStoresTheServerWithItsPasswordEncrypted()
        {
            // Six hex characters from a fresh GUID keep reruns clear of rows a failed run left
            // behind.
            string name = "h8-add-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                string id = AddServer(name, "5", Site.Era5Port);

                Assert.NotNull(id);
                var row = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE ID = " + id).Rows[0];
                // Columns are compared as strings, so the stored port and version must round-trip
                // to exactly the posted text.
                Assert.Equal(new[] { "127.0.0.1", Site.Era5Port.ToString(), "Administrator", "5", "15", "1" },
                    new[] { "Address", "Port", "Username", "Version", "RefreshInterval", "PartitionID" }.Select(c => row[c].ToString()).ToArray());
                // The stored password must differ from the typed one yet decrypt back to it with
                // the plug-in's key.
                Assert.NotEqual("Secret-1", row["Password"].ToString());
                Assert.Equal("Secret-1", Crypto.decryptString(row["Password"].ToString(), "XXXXXXXX"));
                // The audit row is found by its exact action text, so any change to that wording
                // breaks this lookup.
                Assert.Equal("101", Scalar("SELECT [Admin] FROM solveren.AuditLog WHERE [Action] = 'ERA Server (" + name + ") added/modified.'"));
                // A fresh `Site` lists the servers as a new session sees them, not as the wizard's
                // postback left the page.
                Assert.Contains("<td>" + name + "</td>", new Site().Get("ERAS.aspx"));
            }
            finally
            {
                Delete(name);
            }
        }

        [Fact]
        public void EditLoadsTheServerIntoTheWizardAndFinishUpdatesIt()
        {
            string name = "h8-edit-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                string id = AddServer(name, "7", Site.Era7Port);
                var site = new Site();
                site.Get("ERAS.aspx");
                // Edit acts on the selected rows, so the server is selected first and its
                // properties loaded.
                Select(site, id);
                site.PostBack("", new Dictionary<string, string> { { "actionBarEdit", "Edit" } });

                // The password comes back decrypted into the input, so Finish can resend it
                // unchanged.
                Assert.Equal(new[] { id, name, Site.Era7Port.ToString(), "Secret-1" },
                    new[] { "modalWizardServerID", "modalWizardName", "modalWizardPort", "modalWizardPassword" }.Select(f => Input(site.Page, f)).ToArray());
                // The name cannot be edited; `Delete` and the lookup below rely on it staying the
                // same.
                Assert.Matches("name=\"modalWizardName\" disabled=\"disabled\"", site.Page);

                // Posting the real ID makes Finish update the row; `Single` below fails if an
                // insert added a second row under the same name.
                var fields = Fields(name, "7", "2999", "Secret-2", "modalWizardFinish", id);
                fields["modalWizardRefreshInterval"] = "30";
                site.PostBack("", fields);

                var row = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE Name = '" + name + "'").Rows.Cast<System.Data.DataRow>().Single();
                Assert.Equal(new[] { id, "2999", "30", "Secret-2" },
                    new[] { row["ID"].ToString(), row["Port"].ToString(), row["RefreshInterval"].ToString(), Crypto.decryptString(row["Password"].ToString(), "XXXXXXXX") });
            }
            finally
            {
                Delete(name);
            }
        }

        [Fact]
        public void PropertiesShowLicencesMatchedAgentsAndUnmatchedClients()
        {
            // Returns the IDs of the standing v7 and v5 servers the fixtures serve data for.
            var ids = Site.EnsureServers();
            var site = new Site();
            string list = site.Get("ERAS.aspx");
            Assert.Contains("<td>ERA v7</td>", list);
            Assert.Contains("<td>ERA v5</td>", list);

            string page = Select(site, ids.v7.ToString());
            Assert.Contains("ESET Endpoint Protection Advanced", page);              // licence
            Assert.Matches("<td>ws-alpha.workstations.root</td><td>WS-ALPHA</td>", page); // matched agent
            Assert.Matches("<td>ROGUE-7</td>", page);                                  // unmatched ERA client
            Assert.Contains("id=\"actionBarEdit\"", page);
            Assert.Contains("id=\"actionBarDelete\"", page);

            page = Select(site, ids.v5.ToString());
            Assert.Matches("<td>srv-gamma.servers.root</td><td>SRV-GAMMA</td>", page);
            Assert.Matches("<td>ROGUE-5</td>", page);
            // Only the properties panel counts, since the server list above it can hold any name.
            // If the panel marker is missing, `IndexOf` gives -1 and `Substring` throws.
            Assert.DoesNotContain("ROGUE-7", page.Substring(page.IndexOf("id=\"upDataProperties\"")));

            // a server with no data yet, selected on the page the v5 server returned: none of the v5 server's rows
            string empty = Scalar("INSERT INTO solveren.ERAServer (Name, Address, Port, Username, Password, Version, RefreshInterval, PartitionID) VALUES ('h8-empty', '127.0.0.1', 1, 'Administrator', '', 7, 60, '1') RETURNING ID");
            try
            {
                page = Select(site, empty);
                string properties = page.Substring(page.IndexOf("id=\"upDataProperties\""));
                Assert.Contains("h8-empty", properties);
                Assert.DoesNotContain("ROGUE-5", properties);
                Assert.DoesNotContain("srv-gamma.servers.root", properties);
            }
            finally { Delete("h8-empty"); }
        }

        [Fact]
        public void DeleteRemovesTheServerAndItsData()
        {
            string name = "h8-delete-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string id = AddServer(name, "7", Site.Era7Port);
            // A dependent data row, so the test also proves Delete removes what belongs to the
            // server.
            ADOGateway.Execute("INSERT INTO solveren.LicenseData (ERAServerID, license_id, product_name) VALUES (" + id + ", 'h8', 'h8')");
            var site = new Site();
            site.Get("ERAS.aspx");
            Select(site, id);
            // The confirming submit button, not the `actionBarDelete` button the properties page
            // shows.
            site.PostBack("", new Dictionary<string, string> { { "actionBarDeleteSubmit", "Delete" } });

            // `site.Page` is the list returned by the delete postback itself.
            Assert.DoesNotContain("<td>" + name + "</td>", site.Page);
            Assert.Equal("0", Scalar("SELECT count(*) FROM solveren.ERAServer WHERE ID = " + id));
            Assert.Equal("0", Scalar("SELECT count(*) FROM solveren.LicenseData WHERE ERAServerID = " + id));
            Assert.Equal("101", Scalar("SELECT [Admin] FROM solveren.AuditLog WHERE [Action] = 'ERA Server (" + name + ") deleted.'"));
        }

        [Fact]
        public void RefreshPullsBothServersIntoTheTablesAndMatchesAgents()
        {
            var ids = Site.EnsureServers();
            // Clearing the match for Alpha and Gamma forces the refresh to match them to ERA
            // clients again.
            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = NULL, ERAServerID = NULL, client_name = NULL WHERE agentGuid IN (" + AlphaAgent + ", " + GammaAgent + ")");
            // Five seconds of slack allow for clock difference between this machine and the
            // database.
            DateTime start = DateTime.UtcNow.AddSeconds(-5);
            Site.Refresh();

            foreach (int id in new[] { ids.v7, ids.v5 })
            {
                foreach (string table in new[] { "ClientData", "ThreatData", "ScanData", "TaskDetailsData", "PolicyData", "LicenseData" })
                    Assert.True(int.Parse(Scalar("SELECT count(*) FROM solveren." + table + " WHERE ERAServerID = " + id)) > 0, table + " of server " + id);
                var server = ADOGateway.InvokeSimpleQuery("SELECT LastRefresh, RefreshInProgress FROM solveren.ERAServer WHERE ID = " + id).Rows[0];
                Assert.True((DateTime)server["LastRefresh"] > start);
                // The lock must be released as 0, not left set or NULL.
                Assert.Equal("0", server["RefreshInProgress"].ToString());
            }
            Assert.True(int.Parse(Scalar("SELECT count(*) FROM solveren.CertificateData WHERE ERAServerID = " + ids.v7)) > 0);
            // Every stored v7 policy must carry both its product and its data.
            Assert.Equal("0", Scalar("SELECT count(*) FROM solveren.PolicyData WHERE ERAServerID = " + ids.v7 + " AND (product IS NULL OR data IS NULL OR data = '')"));
            // Yields "name|ClientID|port", so one value checks the machine name, the client ID and
            // which server made the match.
            string match = "SELECT m.client_name || '|' || m.ClientID || '|' || s.Port FROM solveren.ClientMetaData m JOIN solveren.ERAServer s ON s.ID = m.ERAServerID WHERE m.agentGuid = ";
            Assert.Equal("WS-ALPHA|" + Alpha + "|" + Site.Era7Port, Scalar(match + AlphaAgent));
            // On the v5 server client IDs are plain numbers, so Gamma matches as "1".
            Assert.Equal("SRV-GAMMA|1|" + Site.Era5Port, Scalar(match + GammaAgent));
        }

        [Fact]
        public void SecondRefreshWithinTheIntervalDoesNothingAndALockedServerWaits()
        {
            var ids = Site.EnsureServers();
            // A refresh first, so both servers are freshly refreshed within their interval.
            Site.Refresh();
            string last = Scalar("SELECT LastRefresh FROM solveren.ERAServer WHERE ID = " + ids.v7);
            // a cleared lock (NULL) does not make a fresh server due; a server in progress is skipped though due
            ADOGateway.Execute("UPDATE solveren.ERAServer SET RefreshInProgress = NULL WHERE ID = " + ids.v7);
            // The v5 server is locked but has no `LastRefresh`, so it is due; it must still be
            // left alone.
            ADOGateway.Execute("UPDATE solveren.ERAServer SET RefreshInProgress = 1, LastRefresh = NULL WHERE ID = " + ids.v5);
            try
            {
                // The refresh service is called directly, the entry point the scheduled script
                // calls.
                new Site().Get("services/SVC_RefreshData.ashx");

                Assert.Equal(last, Scalar("SELECT LastRefresh FROM solveren.ERAServer WHERE ID = " + ids.v7));
                Assert.Null(Scalar("SELECT LastRefresh FROM solveren.ERAServer WHERE ID = " + ids.v5));
            }
            finally
            {
                // Another refresh after the checks, so the tests that follow start from servers
                // this refresh has handled.
                Site.Refresh();
            }
        }

        [Fact]
        public void RefreshButtonRefreshesAndTheAuditLogShowsIt()
        {
            var ids = Site.EnsureServers();
            // A day-old `LastRefresh` makes every server due, so the button has work on all of
            // them.
            ADOGateway.Execute("UPDATE solveren.ERAServer SET LastRefresh = DATEADD(day, -1, GETUTCDATE())");
            var site = new Site();
            site.Get("ERAS.aspx");
            site.PostBack("", new Dictionary<string, string> { { "actionBarRefresh", "Refresh Data" } });

            // After the button no server may still be more than a minute old.
            Assert.Equal("0", Scalar("SELECT count(*) FROM solveren.ERAServer WHERE LastRefresh < DATEADD(minute, -1, GETUTCDATE())"));
            string audit = new Site().Get("AuditLog.aspx");
            // The audit entry is recorded under the "master" user.
            Assert.Matches("<td>master</td><td>Refresh Data triggered.</td>", audit);
        }

        [Theory]
        [InlineData("7", Alpha, Beta, "SOLVEREN Workstations")]
        [InlineData("5", "1", "2", "Strict Scanning (1.0.0000)")]
        public void RefreshCarriesOutPendingDeleteActivationAndPolicyOnTheEraServer(string version, string kept, string deleted, string policyName)
        {
            Site.EnsureServers();
            // A separate emulator process for this test alone, reporting the port it listens on;
            // it is killed in `finally`.
            var era = Site.StartEra(version == "7" ? "7.2.0" : "5.0.0", out int port);
            string name = "h8-pending-" + port, id = null;
            try
            {
                // The password is stored encrypted, as the wizard would store it, so the refresh
                // can log in.
                ADOGateway.Execute("INSERT INTO solveren.ERAServer (Name, Address, Port, Username, Password, Version, RefreshInterval, PartitionID) VALUES ('"
                    + name + "', '127.0.0.1', " + port + ", 'Administrator', '" + Crypto.encryptString("Secret-1", "XXXXXXXX") + "', " + version + ", 60, '1')");
                id = Scalar("SELECT ID FROM solveren.ERAServer WHERE Name = '" + name + "'");
                // This first refresh fetches the server's policies, so the named policy has an ID
                // to assign.
                Site.Refresh(); // its policies
                string policy = Scalar("SELECT ID FROM solveren.PolicyData WHERE ERAServerID = " + id + " AND Name = '" + policyName + "'");
                // Assigning the policy to Alpha's machine gives the pending policy something to
                // apply.
                ADOGateway.Execute("INSERT INTO solveren.PolicyMachine (policy_id, AgentGuid, MachineID) VALUES (" + policy + ", " + AlphaAgent + ", 'ws-alpha.workstations.root')");
                // The deployment package supplies the product and licence the pending activation
                // uses.
                ADOGateway.Execute("INSERT INTO solveren.DeploymentPackages (Name, ERAServerID, Product, License) VALUES ('" + name + "', " + id + ", 1, '4f7a9b10-3c2d-4e5f-8a9b-0c1d2e3f4a01')");
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ERAServerID = " + id + ", ClientID = '" + kept + "', pending_policy = 1, pending_activation = 1, deployment_id = "
                    + "(SELECT ID FROM solveren.DeploymentPackages WHERE Name = '" + name + "') WHERE agentGuid = " + AlphaAgent);
                // Beta is marked for deletion on the ERA server under the second client ID.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ERAServerID = " + id + ", ClientID = '" + deleted + "', pending_delete = 1 WHERE agentGuid = " + BetaAgent);

                Site.Refresh();

                // what the refresh read back from the ERA server after carrying out the operations (v5 has no activation)
                Assert.Equal("0", Scalar("SELECT count(*) FROM solveren.ClientData WHERE ERAServerID = " + id + " AND id = '" + deleted + "'"));
                Assert.Equal(policyName, Scalar("SELECT requested_policy_name FROM solveren.ClientData WHERE ERAServerID = " + id + " AND id = '" + kept + "'"));
                // v5 has no activation, so only v7 must report exactly one activation task.
                Assert.Equal(version == "7" ? "1" : "0", Scalar("SELECT count(*) FROM solveren.TaskDetailsData WHERE ERAServerID = " + id + " AND name = 'Activation Task'"));
                // Each pending flag handled must be cleared, or the next refresh would repeat the
                // operation.
                Assert.Equal("0", Scalar("SELECT count(*) FROM solveren.ClientMetaData WHERE (pending_delete > 0 OR pending_activation > 0 OR pending_policy > 0) AND ERAServerID = " + id));
            }
            finally
            {
                Delete(name);
                if (!era.HasExited)
                    era.Kill();
                // Alpha and Beta were pointed at the test server, so a refresh re-matches them to
                // the standing servers.
                Site.Refresh(); // the agents match the site's servers again
            }
        }

        [Fact]
        public void RefreshCleansOldHistoryAndRestoresItsServiceRows()
        {
            var ids = Site.EnsureServers();
            // One row just past the 30-day cleanup limit and one just inside it.
            ADOGateway.Execute("INSERT INTO solveren.ThreatData (ERAServerID, threat_id, date_occurred) VALUES (" + ids.v7 + ", 'h8-old', DATEADD(day, -31, GETUTCDATE())), ("
                + ids.v7 + ", 'h8-kept', DATEADD(day, -29, GETUTCDATE()))");
            // The refresh script's assignment and done-action rows are removed so the refresh must
            // recreate them.
            ADOGateway.Execute("DELETE FROM dbo.scriptAssignment WHERE scriptId = 1380000001");
            ADOGateway.Execute("DELETE FROM scriptDoneAction WHERE scriptId = 1380000001");
            try
            {
                Site.Refresh();

                // SOLVERENCleanupData = 30 days in the plug-in's web.config
                Assert.Equal("h8-kept", Scalar("SELECT string_agg(threat_id, ',') FROM solveren.ThreatData WHERE threat_id LIKE 'h8-%'"));
                Assert.Equal("SOLVEREN Refresh Data", Scalar("SELECT scriptName FROM dbo.scriptAssignment WHERE scriptId = 1380000001"));
                Assert.Equal("/SOLVEREN/services/SVC_RefreshData.ashx", Scalar("SELECT localWebPage FROM scriptDoneAction WHERE scriptId = 1380000001"));
            }
            finally
            {
                // Removes the surviving test row and any other row with the prefix.
                ADOGateway.Execute("DELETE FROM solveren.ThreatData WHERE threat_id LIKE 'h8-%'");
            }
        }

        [Fact]
        public void DebugLogShowsForcedEntriesToItsAdministratorsOnly()
        {
            Site site = Wizard("5");
            // A failed login is among the forced entries, written to the debug log even with debug
            // mode off.
            site.PostBack("", Fields("h8-log", "5", Site.Era5Port.ToString(), "wrong", "modalWizardTestConnection"));
            string log = new Site().Get("DebugLog.aspx");

            Assert.Matches("<td>[^<]+</td><td>Invalid user name or password.</td>", log);
            // The first administrator has the debug-log right, so the page is shown and not
            // refused.
            Assert.DoesNotContain("Access Deined", log);
            // the second administrator has neither the debug log (right 1380305) nor the wizard (1380302)
            Assert.StartsWith("Access Deined", new Site(22222).Get("DebugLog.aspx"));
            // Without the wizard right the New button is not rendered.
            Assert.DoesNotContain("id=\"actionBarNew\"", new Site(22222).Get("ERAS.aspx"));
        }

        [Fact]
        public void DebugModeLogsRefreshStepsAndFeedbackSendsStatistics()
        {
            Site.EnsureServers();
            // `SITE_DIR` overrides the default site folder under the repository root.
            string www = Path.Combine(Environment.GetEnvironmentVariable("SITE_DIR") ?? Path.Combine(Site.Root, ".site"), "www");
            // The statistics log's path comes from the site's own web.config, so the test reads
            // the same file the plug-in writes.
            string estats = Regex.Match(File.ReadAllText(Path.Combine(www, "web.config")), "key=\"EStatsLog\" value=\"([^\"]+)\"").Groups[1].Value;
            Func<int> lines = () => File.Exists(estats) ? File.ReadAllLines(estats).Length : 0;
            Func<int> steps = () => int.Parse(Scalar("SELECT count(*) FROM solveren.PluginLog WHERE [Message] = 'Fetching client data'"));
            // Baselines taken before anything changes, since earlier runs may have written lines
            // and log rows already.
            int sent = lines(), logged = steps();
            string name = "h8-stats-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                // as shipped: no debug mode, no feedback
                AddServer(name, "7", Site.Era7Port);
                Delete(name);
                Site.Refresh();
                Assert.Equal(sent, lines());
                Assert.Equal(logged, steps());

                // Debug mode and feedback are switched on together, and a refresh now logs its
                // steps.
                Settings(www, "1");
                Site.Refresh();
                Assert.True(steps() > logged);
                Assert.Contains("Fetching client data", new Site().Get("DebugLog.aspx"));
                // With feedback on, adding a server appends one statistics line carrying the
                // server count.
                AddServer(name, "7", Site.Era7Port);
                Assert.Equal(sent + 1, lines());
                Assert.Contains("\"Server_count\":", File.ReadAllLines(estats).Last());
            }
            finally
            {
                Delete(name);
                // Both settings go back off, and `Settings` waits until the site has taken that
                // up.
                Settings(www, "0");
            }
        }

        // SOLVERENDebugMode and SOLVERENEnableFeedback in the site's plug-in web.config. ASP.NET restarts the application for
        // a changed web.config, Mono not after a Configuration.Save (PluginOptions.aspx) in the same run: a touched bin/ does.
        // Taken up once a refresh with nothing due logs "Nothing to refresh" (debug mode) or no longer does.
        static void Settings(string www, string value)
        {
            string file = Path.Combine(www, "SOLVEREN", "web.config");
            // Rewrites the value of both keys in place; `${1}` keeps the key text and the opening
            // quote.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "(key=\"SOLVEREN(DebugMode|EnableFeedback)\" value=\")[^\"]*", "${1}" + value));
            // Touching the plug-in assembly makes the runtime unload and restart the application.
            File.SetLastWriteTimeUtc(Path.Combine(www, "bin", "SOLVEREN.Plugins.KaseyaVSA.v2.dll"), DateTime.UtcNow);
            Thread.Sleep(6000);   // no request while the site unloads: one that comes then is cut off or left unanswered
            // Up to 60 tries at 500 ms each, on top of the request time, before giving up.
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                // The count is taken before and after each request, because earlier entries stay
                // in the table.
                int before = int.Parse(Scalar("SELECT count(*) FROM solveren.PluginLog WHERE [Message] = 'Nothing to refresh'"));
                new Site().Get("services/SVC_RefreshData.ashx");
                bool logged = int.Parse(Scalar("SELECT count(*) FROM solveren.PluginLog WHERE [Message] = 'Nothing to refresh'")) > before;
                // A new "Nothing to refresh" entry means debug mode is on; none means it is off.
                // Either must match the value written.
                if (logged == (value == "1"))
                    return;
            }
            // Thrown when 60 requests pass without the site showing the new setting.
            throw new TimeoutException("the site did not take up " + file);
        }
    }
}
