/*
 * Exercises the site's threat, scan and task lists and its dashboards over HTTP as two seeded
 * administrators, checking both what each one sees and what page actions write to the database.
 * Each test first calls Site.EnsureServers, drives pages with Site.Get, PostBack and Send, and
 * seeds or reads rows directly through ADOGateway. Tests that seed rows delete them in finally
 * blocks, so later runs start from the same data. Lists stay cached in the session until
 * LastRefresh changes. Tests that add rows therefore call Site.Refresh or move LastRefresh back
 * one second before reloading, then parse counts and machine names from the HTML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Xunit;

namespace Security.Tests
{
    // the threat, scan and task lists and the dashboards of the running site (issue 11), driven as the seeded
    // administrators: master (11111, every agent) and operator (22222, scope workstations.root only)
    public class ListsDashboardTests
    {
        /// <summary>
        /// Agent GUIDs of the two seeded workstations ws-alpha and ws-beta; they are put into SQL
        /// without quotes.
        /// </summary>
        const string Alpha = "100000000000000001", Beta = "100000000000000002";

        /// <summary>
        /// Returns the query's first value as a string, so counts compare against text such as "0"
        /// or "2".
        /// </summary>
        static string Scalar(string sql) => ADOGateway.ExecuteScalarString(sql);

        /// <summary>
        /// Maps an agent GUID to the ClientID that list rows and new tasks are keyed by.
        /// </summary>
        static string ClientOf(string agentGuid) => Scalar("SELECT ClientID FROM solveren.ClientMetaData WHERE agentGuid = " + agentGuid);

        // the list's total as the paging bar shows it
        static int Count(string page) => int.Parse(Regex.Match(page, "id=\"pagingBar_pagingCount\">(\\d+)<").Groups[1].Value);

        // machine names of the grid rows, in order
        static List<string> Machines(string page) =>
            Regex.Matches(page, "<td>([a-z-]+\\.[a-z]+\\.root)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        // the dashboard page with the given dashboard chosen in its list
        static string Open(Site site, string board)
        {
            string page = site.Get("Dashboard.aspx");
            // If the board is already the selected option, the GET page is returned as is;
            // otherwise a postback of the drop-down selects it.
            if (page.Contains("selected=\"selected\" value=\"" + board + "\""))
                return page;
            return site.PostBack("actionBarDashboardDdl", new Dictionary<string, string> { { "actionBarDashboardDdl", board } });
        }

        /// <summary>
        /// ID of a column item by view and item name, as the part dialog's X and Y lists and
        /// DashboardPart.Data refer to it.
        /// </summary>
        static string ItemId(string view, string item) =>
            Scalar("SELECT ID FROM solveren.DashboardPartItems WHERE ViewName = '" + view + "' AND ItemName = '" + item + "'");

        [Fact]
        public void ThreatList_ShowsThreatsOfMatchedAgentsAndTheSelectedRowsProperties()
        {
            // The first tuple element is the server id the seeded v7 rows and new tasks use.
            var (v7, _) = Site.EnsureServers();
            var site = new Site();
            string page = site.Get("Threat.aspx");
            Assert.Contains("Win32/Adware.Example.A", page);       // WS-ALPHA (v7)
            Assert.Contains("Eicar test file", page);              // SRV-GAMMA (v5)
            Assert.DoesNotContain("/home/dev/Downloads", page);    // ROGUE-5: no Kaseya agent
            Assert.Contains("srv-gamma.servers.root", Machines(page));
            // Distinct and OrderBy make the check independent of how many threat rows each agent
            // has and of their order.
            Assert.Equal(new[] { "ws-alpha.workstations.root", "ws-beta.workstations.root" },
                Machines(new Site(22222).Get("Threat.aspx")).Distinct().OrderBy(m => m));   // operator: workstations.root only

            string threatId = Scalar("SELECT threat_id FROM solveren.ThreatData WHERE ERAServerID = " + v7 + " AND threat = 'Win32/Adware.Example.A'");
            // selectedRows keys the properties pane by threat id, server id and agent GUID joined
            // with '|'; loadProperties asks for the pane.
            page = site.PostBack("", new Dictionary<string, string> { { "loadProperties", "x" }, { "selectedRows", threatId + "|" + v7 + "|" + Alpha } });
            Assert.Contains("Win32/Adware.Example.A ( ws-alpha.workstations.root )", page);
            Assert.Contains("CORP\\alice", page);
        }

        [Fact]
        public void ScanList_ShowsTheScanOfANewScanTaskAfterTheNextRefresh()
        {
            var (v7, _) = Site.EnsureServers();
            var site = new Site();
            // Counting first keeps the check relative to whatever scans earlier runs left.
            int before = Count(site.Get("Scan.aspx"));

            // Creates a scan task for ws-alpha's client on the v7 server; the list only shows it
            // once refreshed.
            Scan.createScanTask(new List<Classes.eraClient> { new Classes.eraClient(ClientOf(Alpha), v7.ToString()) });
            Thread.Sleep(1100);   // the page sees a new LastRefresh to the second
            Site.Refresh();

            string page = site.Get("Scan.aspx");
            Assert.Equal(before + 1, Count(page));
            // Newest first, so the new scan must be the first row.
            Assert.Equal("ws-alpha.workstations.root", Machines(page)[0]);   // newest first
            // The latest scan of ws-alpha's client is the one just created, so its properties pane
            // must exist.
            string scanId = Scalar("SELECT TOP 1 scan_id FROM solveren.ScanData WHERE ERAServerID = " + v7 + " AND client_id = '" + ClientOf(Alpha) + "' ORDER BY date_occurred DESC");
            page = site.PostBack("", new Dictionary<string, string> { { "loadProperties", "x" }, { "selectedRows", scanId + "|" + v7 + "|" + Alpha } });
            Assert.Matches("propTarget\">Local drives<", page);
        }

        [Fact]
        public void TaskList_ShowsANewUpdateTaskAfterTheNextRefresh()
        {
            var (v7, _) = Site.EnsureServers();
            var site = new Site();
            int before = Count(site.Get("Task.aspx"));

            Update.createUpdateTask(new List<Classes.eraClient> { new Classes.eraClient(ClientOf(Beta), v7.ToString()) });
            Thread.Sleep(1100);   // the page sees a new LastRefresh to the second
            Site.Refresh();

            string page = site.Get("Task.aspx");
            Assert.Equal(before + 1, Count(page));
            Assert.Equal("ws-beta.workstations.root", Machines(page)[0]);
            string taskId = Scalar("SELECT TOP 1 task_id FROM solveren.TaskDetailsData WHERE ERAServerID = " + v7 + " AND client_id = '" + ClientOf(Beta) + "' ORDER BY client_state_date DESC");
            page = site.PostBack("", new Dictionary<string, string> { { "loadProperties", "x" }, { "selectedRows", taskId + "|" + v7 + "|" + Beta } });
            Assert.Contains("Update Task ( ws-beta.workstations.root )", page);
        }

        // the list is cached in the session until LastRefresh changes (each list on its own); 10 rows a page, Next shows the rest; a column
        // header sorts, a second click reverses
        [Fact]
        public void ThreatList_ReloadsOnNewLastRefresh_PagesAndSorts()
        {
            Site.EnsureServers();
            var site = new Site();
            int before = Count(site.Get("Threat.aspx"));
            try
            {
                // Adds 11 threats for ws-alpha, numbered 1 to 11 and dated 1 to 11 minutes ahead,
                // so they sort first with number 11 newest; with 10 rows a page, exactly one of
                // them (number 1) falls on page two.
                ADOGateway.Execute("INSERT INTO solveren.ThreatData (ERAServerID, threat_id, client_id, date_occurred, threat) SELECT ERAServerID, 'h11-' || n, ClientID, getutcdate() + n * interval '1 minute', 'H11/Paging.' || n "
                    + "FROM solveren.ClientMetaData, generate_series(1, 11) n WHERE agentGuid = " + Alpha);
                // Unchanged: the session still holds the cached list, because LastRefresh has not
                // moved.
                Assert.Equal(before, Count(site.Get("Threat.aspx")));
                ADOGateway.Execute("UPDATE solveren.ERAServer SET LastRefresh = LastRefresh - interval '1 second'");   // the page compares whole seconds (back: a later refresh stays newer)

                site.Get("Scan.aspx");   // another list opened first does not take the change from this one
                string page = site.Get("Threat.aspx");
                Assert.Equal(before + 11, Count(page));
                // Page one holds 10 of the 11, numbers 11 down to 2.
                Assert.Equal(10, Regex.Matches(page, "H11/Paging\\.").Count);
                Assert.Contains("H11/Paging.11<", page);
                page = site.PostBack("", new Dictionary<string, string> { { "pagingBar$pagingButtonNext", "Next" } });
                // The trailing '<' keeps number 1 from also matching 10 or 11.
                Assert.Contains("H11/Paging.1<", page);
                Assert.DoesNotContain("H11/Paging.11<", page);

                // The same header postback twice: the first sorts ascending in ordinal order, the
                // second reverses it.
                var asc = Machines(site.PostBack("dataGrid", null, "Sort$MachineId"));
                Assert.Equal(asc.OrderBy(m => m, System.StringComparer.Ordinal), asc);
                var desc = Machines(site.PostBack("dataGrid", null, "Sort$MachineId"));
                Assert.Equal(desc.OrderByDescending(m => m, System.StringComparer.Ordinal), desc);

                // a refresh that leaves fewer rows than the page's start shows the first page
                ADOGateway.Execute("DELETE FROM solveren.ThreatData WHERE threat_id LIKE 'h11-%'; UPDATE solveren.ERAServer SET LastRefresh = LastRefresh - interval '1 second'");
                page = site.Get("Threat.aspx");
                Assert.Equal(before, Count(page));
                // Non-empty rows show the first page came back rather than an empty page past the
                // end.
                Assert.NotEmpty(Machines(page));
            }
            finally
            {
                // Runs even when an assertion fails, so the paging rows never reach other tests.
                ADOGateway.Execute("DELETE FROM solveren.ThreatData WHERE threat_id LIKE 'h11-%'");
            }
        }

        // the page method selects an administrator's own column set: the grid shows its columns; another
        // administrator cannot select it
        [Fact]
        public void ColumnSetMenu_SelectsOwnSetOnly()
        {
            Site.EnsureServers();
            // A set owned by administrator 101 (the master's own), typed 2 as the threat list uses
            // it.
            string setId = Scalar("INSERT INTO solveren.ColumnSet (SetName, AdminID, TypeID) VALUES ('h11 set', 101, 2) RETURNING ID");
            try
            {
                // The set's only column is scanner, at index 0.
                ADOGateway.Execute("INSERT INTO solveren.ColumnSetMap (SetID, ItemID, [Index]) SELECT " + setId + ", ID, 0 FROM solveren.ColumnSetItems WHERE TypeID = 2 AND ItemName = 'scanner'");
                // The operator calls the page method with JSON; LastSelected staying False shows a
                // foreign set is not selected.
                new Site(22222).Send("Threat.aspx/columnManagerMenu_Click", "{\"columnsetid\":\"" + setId + "\"}", "application/json");
                Assert.Equal("False", Scalar("SELECT LastSelected FROM solveren.ColumnSet WHERE ID = " + setId));

                var site = new Site();
                // Selected by its owner, the grid then has only the scanner column with its values
                // and no threat column.
                site.Send("Threat.aspx/columnManagerMenu_Click", "{\"columnsetid\":\"" + setId + "\"}", "application/json");
                string page = site.Get("Threat.aspx");
                Assert.Contains("Sort$scanner", page);
                Assert.DoesNotContain("Sort$threat", page);
                Assert.Contains("Real-time file system protection", page);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.ColumnSetMap WHERE SetID = " + setId);
                ADOGateway.Execute("DELETE FROM solveren.ColumnSet WHERE ID = " + setId);
            }
        }

        // a column set's name and the values of the threat, scan and task rows show as text in the menu and the grid
        [Fact]
        public void Lists_ShowSetNamesAndRowValuesAsText()
        {
            var (v7, _) = Site.EnsureServers();
            const string Markup = "<b>x</b>";
            string client = ClientOf(Alpha);
            try
            {
                // One set per list type (2, 3 and 4) for administrator 101, each named with the
                // markup.
                ADOGateway.Execute("INSERT INTO solveren.ColumnSet (SetName, AdminID, TypeID) VALUES ('" + Markup + "', 101, 2), ('" + Markup + "', 101, 3), ('" + Markup + "', 101, 4)");
                // Rows are dated a day ahead so they sort first and appear on the first page of
                // each list.
                ADOGateway.Execute("INSERT INTO solveren.ThreatData (ERAServerID, threat_id, client_id, date_occurred, threat) VALUES (" + v7 + ", 'h11-text', '" + client + "', getutcdate() + interval '1 day', '" + Markup + "')");
                ADOGateway.Execute("INSERT INTO solveren.ScanData (ERAServerID, scan_id, client_id, date_occurred, scanner) VALUES (" + v7 + ", 'h11-text', '" + client + "', getutcdate() + interval '1 day', '" + Markup + "')");
                ADOGateway.Execute("INSERT INTO solveren.TaskDetailsData (ERAServerID, task_id, client_id, client_state_date, name, type) VALUES (" + v7 + ", 'h11-text', '" + client + "', getutcdate() + interval '1 day', '" + Markup + "', '" + Markup + "')");
                // Moving LastRefresh makes each list reload and pick up the new rows.
                ADOGateway.Execute("UPDATE solveren.ERAServer SET LastRefresh = LastRefresh - interval '1 second'");

                var site = new Site();
                foreach (string list in new[] { "Threat.aspx", "Scan.aspx", "Task.aspx" })
                {
                    string page = site.Get(list);
                    // Both the menu item and the grid cell must hold the HTML-encoded text, and
                    // the raw markup must appear nowhere on the page.
                    Assert.Contains(">&lt;b&gt;x&lt;/b&gt;</li>", page);
                    Assert.Contains("<td>&lt;b&gt;x&lt;/b&gt;</td>", page);
                    Assert.DoesNotContain(Markup, page);
                }
            }
            finally
            {
                // Deleting by name removes all three sets at once.
                ADOGateway.Execute("DELETE FROM solveren.ColumnSet WHERE SetName = '" + Markup + "'");
                // Each entry joins a table with its key column to build one DELETE.
                foreach (string table in new[] { "ThreatData WHERE threat_id", "ScanData WHERE scan_id", "TaskDetailsData WHERE task_id" })
                    ADOGateway.Execute("DELETE FROM solveren." + table + " = 'h11-text'");
            }
        }

        // an administrator without sets of his own: delete and save do nothing (save says so), add and remove without
        // a chosen column do nothing; the paging bar's Next on an empty list shows the list again
        [Fact]
        public void ColumnSetManagerWithoutOwnSetAndPagingOfEmptyList()
        {
            Site.EnsureServers();
            var site = new Site(22222);
            // Total before the clicks; unchanged afterwards, it proves that Save added no set.
            string sets = Scalar("SELECT COUNT(*) FROM solveren.ColumnSet");
            site.Get("Threat.aspx");
            // With no own set and no column chosen, each button must only return the page with
            // status 200.
            foreach (string button in new[] { "columnManagerDelete", "columnManagerRemoveColumn", "columnManagerAddColumn" })
            {
                site.PostBack("", new Dictionary<string, string> { { "columnSetManager$" + button, "x" } });
                Assert.Equal(System.Net.HttpStatusCode.OK, site.Status);
            }
            // A column is chosen and added first, so Save has a column to save but no set, and
            // reports that.
            site.PostBack("", new Dictionary<string, string> { { "columnSetManager$columnManagerAvailable", "Scanner" }, { "columnSetManager$columnManagerAddColumn", "Add" } });
            Assert.Contains("No column set selected! Column set NOT saved.", site.PostBack("", new Dictionary<string, string> { { "columnSetManager$columnManagerSaveButton", "Save" } }));
            Assert.Equal(sets, Scalar("SELECT COUNT(*) FROM solveren.ColumnSet"));

            try
            {
                // A filter matching no machine gives a count of 0; Next on that empty list must
                // still render with 0.
                Assert.Equal(0, Count(site.PostBack("", new Dictionary<string, string> { { "filterBar$filterMachineID", "no-such-machine" }, { "filterBar$filterMachineIDButton", "Apply" } })));
                Assert.Equal(0, Count(site.PostBack("", new Dictionary<string, string> { { "pagingBar$pagingButtonNext", "Next" } })));
            }
            finally
            {
                // The filter persists for administrator 102 and the operator session, so it is
                // cleared here or later tests would see an empty list.
                ADOGateway.Execute("UPDATE adminMachFil SET machineIdFil = '' WHERE adminId = 102; UPDATE appSession SET machineIdFil = '' WHERE appSessionId = 22222");
            }
        }

        // add a dashboard, a pie, bar and line part through the part dialog (X, Y, limit, order, include-null), each
        // emits its chart data (x as a JavaScript string: a threat's path keeps its backslashes); delete a part, delete the dashboard
        [Fact]
        public void Dashboard_AddPartsSeeTheirDataDeletePartAndDashboard()
        {
            Site.EnsureServers();
            var site = new Site();
            site.Get("Dashboard.aspx");
            site.PostBack("", new Dictionary<string, string> { { "modalDashboardName", "h11 board" }, { "actionBarDashboardNew", "Create" } });
            // Null if creation failed; Assert.NotNull sits inside the try, and the finally skips
            // cleanup on null.
            string board = Scalar("SELECT ID FROM solveren.Dashboard WHERE Name = 'h11 board' AND AdminID = 101");
            try
            {
                Assert.NotNull(board);
                // Each row: position, chart type, view, X item, Y item, order-by column, and the
                // start of the chart data the page must emit.
                var parts = new[] {
                    new[] { "1", "pie", "Threats", "Name", "Machine ID", "COUNT(machineid)", "{x:'C:\\\\Users\\\\Public\\\\Downloads\\\\eicar.com',y:" },
                    new[] { "2", "bar", "Scans", "Machine ID", "Status", "machineid", "{x:'srv-gamma.servers.root',y:" },
                    new[] { "3", "line", "Tasks", "Task Name", "Machine ID", "name", "{x:'Daily modules update',y:" } };
                foreach (var p in parts)
                {
                    // Add Part with the position opens the dialog; the form keeps every earlier
                    // field, so each postback carries the dialog's state.
                    var form = new Dictionary<string, string> { { "actionBarDashboardDdl", board }, { "modalDashboardPartPosition", p[0] }, { "dashPartAdd" + p[0], "Add Part" } };
                    site.PostBack("", form);
                    // Removed so later postbacks do not press Add Part again.
                    form.Remove("dashPartAdd" + p[0]);
                    form["modalDashboardPartX"] = ItemId(p[2], p[3]);
                    // X and Y are each posted back with the drop-down as event target, X before Y,
                    // as a user choosing them would.
                    site.PostBack("modalDashboardPartX", form);
                    form["modalDashboardPartY"] = ItemId(p[2], p[4]);
                    site.PostBack("modalDashboardPartY", form);
                    form["modalDashboardPartName"] = "h11 " + p[1];
                    form["modalDashboardPartType"] = p[1];
                    form["modalDashboardLimit"] = "10";
                    form["modalDashboardOrderBy"] = p[5];
                    form["modalDashboardOrderByDirection"] = "DESC";
                    // Include-null is set only for the line part, so only its stored Data ends in
                    // True.
                    if (p[1] == "line") form["modalDashboardIncludeNull"] = "on";
                    form["actionBarDashboardPartAdd"] = "Save";
                    string page = site.PostBack("", form);
                    Assert.Contains("h11 " + p[1] + "</span>", page);
                    Assert.Contains(p[6], page);
                }
                // Data stores X id, Y id, limit, order column, direction and include-null joined
                // with '|', e.g. "…|10|name|DESC|True".
                Assert.Equal(ItemId("Tasks", "Task Name") + "|" + ItemId("Tasks", "Machine ID") + "|10|name|DESC|True",
                    Scalar("SELECT Data FROM solveren.DashboardPart WHERE DashboardID = " + board + " AND Position = 3"));

                string part = Scalar("SELECT ID FROM solveren.DashboardPart WHERE DashboardID = " + board + " AND Position = 2");
                // Deletes the bar part at position 2 by its id; the pie part must stay.
                string after = site.PostBack("", new Dictionary<string, string> { { "actionBarDashboardDdl", board }, { "currentDashPartID", part }, { "actionBarDashboardPartDelete", "x" } });
                Assert.DoesNotContain("h11 bar</span>", after);
                Assert.Contains("h11 pie</span>", after);
                Assert.Equal("2", Scalar("SELECT COUNT(*) FROM solveren.DashboardPart WHERE DashboardID = " + board));

                // Deleting the dashboard must remove its parts as well, so both counts drop to 0.
                site.PostBack("", new Dictionary<string, string> { { "actionBarDashboardDdl", board }, { "actionBarDelete", "Delete Dashboard" } });
                Assert.Equal("0", Scalar("SELECT COUNT(*) FROM solveren.Dashboard WHERE ID = " + board));
                Assert.Equal("0", Scalar("SELECT COUNT(*) FROM solveren.DashboardPart WHERE DashboardID = " + board));
            }
            finally
            {
                // Parts are deleted before their dashboard.
                if (board != null) ADOGateway.Execute("DELETE FROM solveren.DashboardPart WHERE DashboardID = " + board + "; DELETE FROM solveren.Dashboard WHERE ID = " + board);
            }
        }

        // each administrator sees only their own dashboards; parts (charts and the table part) count and list only the
        // session's filtered agents; a part sorted by none of its columns lists its rows unsorted; another administrator
        // can neither open nor delete a part of a dashboard not theirs
        [Fact]
        public void Dashboard_OwnDashboardsAndPartDataOfFilteredAgents()
        {
            Site.EnsureServers();
            string machine = ItemId("Threats", "Machine ID"), threat = ItemId("Threats", "Threat");
            var boards = new List<string>();
            try
            {
                // One dashboard each for administrators 101 and 102, with a bar part, a table part
                // and a table whose Data has only an X column and sorts by a column that does not
                // exist.
                foreach (string admin in new[] { "101", "102" })
                {
                    string board = Scalar("INSERT INTO solveren.Dashboard (Name, AdminID) VALUES ('h11 own " + admin + "', " + admin + ") RETURNING ID");
                    boards.Add(board);
                    ADOGateway.Execute("INSERT INTO solveren.DashboardPart (DashboardID, Name, Type, Position, Data) VALUES "
                        + "(" + board + ", 'h11 bar', 'bar', 1, '" + machine + "|" + threat + "|10|machineid|ASC|False'), "
                        + "(" + board + ", 'h11 table', 'table', 2, '" + machine + "|" + threat + "|10|machineid|ASC'), "
                        + "(" + board + ", 'h11 broken', 'table', 3, '" + machine + "|10|no_such_column|ASC')");
                }

                // Each administrator opens their own board in a fresh session.
                string master = Open(new Site(), boards[0]), operatorPage = Open(new Site(22222), boards[1]);
                Assert.Contains("h11 own 101", master);
                Assert.DoesNotContain("h11 own 102", master);
                Assert.Contains("h11 own 102", operatorPage);
                Assert.DoesNotContain("h11 own 101", operatorPage);

                // The master sees the server agent, while the operator's parts list only
                // workstation agents.
                Assert.Contains("{x:'srv-gamma.servers.root',y:", master);
                Assert.Contains("<td>srv-gamma.servers.root</td><td>Eicar test file</td>", master);
                Assert.Contains("{x:'ws-alpha.workstations.root',y:", operatorPage);
                Assert.Contains("<td>ws-alpha.workstations.root</td><td>Win32/Adware.Example.A</td>", operatorPage);
                Assert.DoesNotContain("srv-gamma", operatorPage);
                Assert.Contains("h11 broken</span>", operatorPage);
                Assert.Matches("<td>ws-alpha\\.workstations\\.root</td>\\s*</tr>", operatorPage);   // the broken part's one column

                // A fresh operator session with its own board open, so part ids are the only thing
                // that differs below.
                var op = new Site(22222);
                Open(op, boards[1]);
                string own = Scalar("SELECT ID FROM solveren.DashboardPart WHERE DashboardID = " + boards[1] + " AND Position = 1"),
                    foreign = Scalar("SELECT ID FROM solveren.DashboardPart WHERE DashboardID = " + boards[0] + " AND Position = 1");
                // A foreign part id must not fill the edit dialog, while the operator's own part
                // does.
                Assert.DoesNotContain("value=\"h11 bar\"", op.PostBack("", Site.F("actionBarDashboardDdl", boards[1], "currentDashPartID", foreign, "actionBarDashboardPartEdit", "x")));
                Assert.Contains("value=\"h11 bar\"", op.PostBack("", Site.F("actionBarDashboardDdl", boards[1], "currentDashPartID", own, "actionBarDashboardPartEdit", "x")));
                op.PostBack("", Site.F("actionBarDashboardDdl", boards[1], "currentDashPartID", foreign, "actionBarDashboardPartDelete", "x"));
                // The foreign part still exists after the operator's delete.
                Assert.Equal("1", Scalar("SELECT COUNT(*) FROM solveren.DashboardPart WHERE ID = " + foreign));
            }
            finally
            {
                foreach (string board in boards)
                    ADOGateway.Execute("DELETE FROM solveren.DashboardPart WHERE DashboardID = " + board + "; DELETE FROM solveren.Dashboard WHERE ID = " + board);
            }
        }

        // a chart sorts only by a column its dialog offers (x, y, count of y): sorted by any other, it shows its data unsorted
        [Fact]
        public void Dashboard_ChartSortedByNoneOfItsColumnsShowsItsData()
        {
            Site.EnsureServers();
            string board = Scalar("INSERT INTO solveren.Dashboard (Name, AdminID) VALUES ('h11 sort', 101) RETURNING ID");
            try
            {
                // One part each for pie, bar and line at positions 1 to 3, all sorted by a column
                // none of them has.
                ADOGateway.Execute("INSERT INTO solveren.DashboardPart (DashboardID, Name, Type, Position, Data) SELECT " + board + ", 'h11 ' || t, t, p, '"
                    + ItemId("Threats", "Machine ID") + "|" + ItemId("Threats", "Threat") + "|10|no_such_column|ASC|False' FROM (VALUES ('pie', 1), ('bar', 2), ('line', 3)) AS c(t, p)");
                // Three matches show every chart still emitted its data.
                Assert.Equal(3, Regex.Matches(Open(new Site(), board), "\\{x:'srv-gamma\\.servers\\.root',y:").Count);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.DashboardPart WHERE DashboardID = " + board + "; DELETE FROM solveren.Dashboard WHERE ID = " + board);
            }
        }
    }
}
