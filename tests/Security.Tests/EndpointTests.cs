/*
 * Drives the endpoint page of a running site and checks both the returned HTML and the database
 * rows behind it. Most tests build a Site (session 11111 by default, or 22222 for the second
 * administrator) and load Endpoint.aspx once so later postbacks have page state. They then post
 * form fields or call page methods, and read results back through Sql. The constructor and Dispose
 * share one cleanup: session filters are cleared and agents in the 900..999 guid range are removed
 * before and after each test, so tests do not see each other's leftovers. Actions that reach the
 * ERA servers are checked only after Site.Refresh has brought their results into the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Kaseya.DataAccess.ADO;
using Xunit;

namespace Security.Tests
{
    // the endpoint page (/SOLVEREN/Endpoint.aspx) of the running site: the list with its filter, paging, sorting and
    // column sets, the properties of an agent and the actions on selected agents, against the site's ERA stand-ins
    public class EndpointTests : IDisposable
    {
        /// <summary>
        /// Guids of the three seeded agents; the constructor treats every agent with a guid up to
        /// Gamma as seeded. They are kept as strings so they go whole into SQL and into page
        /// markup, where launchClientApp is checked for the full 18-digit id.
        /// </summary>
        const string Alpha = "100000000000000001", Beta = "100000000000000002", Gamma = "100000000000000003";
        /// <summary>
        /// It lies inside the 900..999 range that Dispose deletes, so an agent inserted with it is
        /// removed even when its test fails.
        /// </summary>
        const string Extra = "100000000000000901";     // agents this class adds: 100000000000000901..919
        /// <summary>
        /// Machine IDs the grid shows for Alpha, Beta and Gamma, in the name.group.root form that
        /// Machines extracts; the group filter matches on their group suffix.
        /// </summary>
        const string A = "ws-alpha.workstations.root", B = "ws-beta.workstations.root", G = "srv-gamma.servers.root";
        /// <summary>
        /// Database ids of the v7 and v5 ERA servers from Site.EnsureServers, compared with the
        /// ERAServerID of ClientMetaData, PolicyData, LicenseData and ERAServer rows.
        /// </summary>
        readonly int v7, v5;

        /// <summary>
        /// Runs before every test: it makes sure both servers exist, clears shared state, and then
        /// checks that the three seeded agents are matched to clients of these two servers.
        /// </summary>
        public EndpointTests()
        {
            (v7, v5) = Site.EnsureServers();
            // Dispose runs here too, before the test, so each test starts from cleared filters and
            // without extra agents, whatever ran before it.
            Dispose();
            // the seeded agents matched to the stand-ins' clients (the refresh matches them again when they are not)
            if (Sql("SELECT count(*) FROM solveren.ClientMetaData WHERE agentGuid <= " + Gamma + " AND ERAServerID IN (" + v7 + ", " + v5 + ")") != "3")
            {
                // Unmatching all three agents and refreshing lets the refresh rebuild ClientID and
                // ERAServerID from the servers. This runs only when the count above is not exactly
                // 3.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = NULL, ERAServerID = NULL WHERE agentGuid <= " + Gamma);
                Site.Refresh();
            }
        }

        /// <summary>
        /// Restores state that both sessions and both administrators share: the filters and active
        /// view the filter tests save, and every agent row in the 900..999 guid range across the
        /// four tables the tests insert into. It is also called from the constructor, so it must
        /// cope with there being nothing to delete.
        /// </summary>
        public void Dispose()
        {
            // Both the session row and the administrator's row are reset, because the filter tests
            // save a filter in both places.
            ADOGateway.Execute("UPDATE appSession SET machineIdFil = '', groupIdFil = '', activeViewId = 0 WHERE appSessionId IN (11111, 22222)");
            ADOGateway.Execute("UPDATE adminMachFil SET machineIdFil = '', groupIdFil = '', activeViewId = 0 WHERE adminId IN (101, 102)");
            foreach (var t in new[] { "dbo.machNameTab", "dbo.users", "dbo.useripinfo", "solveren.ClientMetaData" })
                ADOGateway.Execute("DELETE FROM " + t + " WHERE agentGuid BETWEEN 100000000000000900 AND 100000000000000999");
        }

        /// <summary>
        /// Json is the content type for page-method calls through Site.Send. Csm is the prefix of
        /// every column set manager control name, e.g. Csm + "SaveButton" posts the field
        /// columnSetManager$columnManagerSaveButton.
        /// </summary>
        const string Json = "application/json; charset=utf-8", Csm = "columnSetManager$columnManager";

        /// <summary>
        /// Returns the first value of the query as a string. The tests compare counts as text, e.g.
        /// "3", and expect null when no row matches.
        /// </summary>
        static string Sql(string sql) => ADOGateway.ExecuteScalarString(sql);

        /// <summary>
        /// Reads one or more ClientMetaData columns of one agent. Callers often join several
        /// columns with || so they can compare them in one string, e.g. "Install Scheduled|42|101".
        /// </summary>
        static string Meta(string columns, string agent) => Sql("SELECT " + columns + " FROM solveren.ClientMetaData WHERE agentGuid = " + agent);

        // the machine IDs of the grid rows, in order
        static List<string> Machines(string page) =>
            Regex.Matches(page, @"<td>([a-z0-9-]+\.(?:servers|workstations)\.root)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        // a selected grid row as the page's script writes it into selectedRows: ClientID|ERAServerID|agentGuid
        static string Row(params string[] agents) => string.Concat(agents.Select(a =>
            Meta("coalesce(ClientID, '') || '|' || coalesce(ERAServerID::text, '')", a) + "|" + a + ","));

        /// <summary>
        /// Turns alternating name and value arguments into the posted form. A trailing name without
        /// a value is dropped by the i + 1 bound, and a repeated name keeps its last value. Callers
        /// pass an empty target when the click itself is among the fields, e.g.
        /// "filterBar$filterViewReset", "Reset", and pass the control's name when a change of that
        /// control raises the postback.
        /// </summary>
        static string Post(Site site, string target, params string[] fields)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i + 1 < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
            return site.PostBack(target, form);
        }

        /// <summary>
        /// Posting loadProperties with the rows loads the properties panel and the action buttons
        /// for that selection. Later actions must post the same rows again.
        /// </summary>
        static string Select(Site site, string rows) => Post(site, "", "loadProperties", "", "selectedRows", rows);

        /// <summary>
        /// Puts selectedRows in front of the given name/value pairs, so a button is submitted
        /// together with the rows it acts on, e.g. Act(site, rows, "actionBarScan", "Scan").
        /// </summary>
        static string Act(Site site, string rows, params string[] fields) => Post(site, "", new[] { "selectedRows", rows }.Concat(fields).ToArray());

        // the agent's task runs of that name since the test began, as the refresh brought them from its ERA server
        readonly string since = DateTime.UtcNow.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Counts the agent's task runs with this name in the master administrator's task view
        /// (argument 101) whose client_state_date is not before since. since is taken one second
        /// before construction, so a task created in the same second is still counted and older
        /// runs are left out. The counts come from the database, so a Site.Refresh must come first.
        /// </summary>
        int Tasks(string agent, string name) => int.Parse(Sql("SELECT count(*) FROM solveren.fn_vTaskDetails(101) WHERE agentGuid = " + agent
            + " AND name = '" + name + "' AND client_state_date >= '" + since + "'"));

        // one request on a logged-in connection to an ERA v7 stand-in
        static void Era(int port, string request)
        {
            // Opens one connection per call. The login line must be answered without Error before
            // the request is sent on the same connection. Each message is one JSON line ended by a
            // bare newline, and each answer is read as one line. AutoFlush sends each line before
            // ReadLine waits for its answer.
            using (var client = new TcpClient("127.0.0.1", port))
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
            {
                writer.WriteLine("{\"Era.Common.NetworkMessage.ConsoleApi.SessionManagement.RpcAuthLoginRequest\": {\"username\": \"Administrator\", \"password\": \"Secret-1\"}}");
                Assert.DoesNotContain("Error", reader.ReadLine());
                writer.WriteLine(request);
                Assert.DoesNotContain("Error", reader.ReadLine());
            }
        }

        /// <summary>
        /// Id of the v7 server's 'Antivirus - Balanced' policy, read anew on each use; tests assign
        /// it to Alpha and remove it again.
        /// </summary>
        string Policy => Sql("SELECT ID FROM solveren.PolicyData WHERE ERAServerID = " + v7 + " AND Name = 'Antivirus - Balanced'");

        /// <summary>
        /// Inserts a PolicyMachine row tying the policy to Alpha and its machine ID A. It deletes
        /// nothing first, so callers clear Alpha's rows before or after.
        /// </summary>
        static void AssignToAlpha(string policy) =>
            ADOGateway.Execute("INSERT INTO solveren.PolicyMachine (policy_id, AgentGuid, MachineID) VALUES ('" + policy + "', '" + Alpha + "', '" + A + "')");

        // a list's heading in the properties panel: its name and the agent's rows, as the master administrator sees them
        static string Heading(string list, string function, string agent) =>
            list + " (" + Sql("SELECT count(*) FROM solveren." + function + "(101) WHERE agentGuid = " + agent) + ")";

        /// <summary>
        /// The PageSize display option stored for one administrator. It is null when he has none,
        /// and the page then shows 10 rows.
        /// </summary>
        static string PageSize(int adminId) => Sql("SELECT Value FROM solveren.PluginOptionsDisplay WHERE Option = 'PageSize' AND AdminID = " + adminId);

        [Fact]
        public void ListShowsTheSessionsAgentsWithTheirEraDataAndStatus()
        {
            // A fresh session with no postback: the filters Dispose reset, the first page and the
            // global column set.
            string page = new Site().Get("Endpoint.aspx");

            // xUnit's Subset takes the superset first, so this checks that G, A and B are among
            // the page's machines; other agents may share the page.
            Assert.Subset(new HashSet<string>(Machines(page)), new HashSet<string> { G, A, B });
            // ERA data of the matched v7 and v5 clients, the Kaseya status icon (alpha online with a user, gamma offline)
            foreach (var agent in new[] { Alpha, Gamma })
                Assert.Contains("<td>" + Sql("SELECT product_name FROM solveren.vClients WHERE agentGuid = " + agent) + "</td>", page);
            // Each regex ties an icon to one agent: [^>]* keeps the match inside the tag whose
            // enterIcon call carries that guid.
            Assert.Matches("enterIcon\\(\"" + Alpha + "\", this\\)[^>]*src='[^']*/go_login.gif'", page);
            Assert.Matches("enterIcon\\(\"" + Gamma + "\", this\\)[^>]*src='[^']*/stop_offline.gif'", page);
            Assert.Contains("launchClientApp(event, \"" + Alpha + "\");", page);   // the agent's id whole, not a rounded number
            Assert.Contains("Sort$computer_name", page);         // the global default column set
        }

        /// <summary>
        /// Each case changes one saved filter: group, machine ID pattern or view. Views 1 and 2 are
        /// checked only by the machines they leave: G then A for view 1, G alone for view 2.
        /// </summary>
        [Theory]
        [InlineData("filterMachineGroup", "servers.root", "groupIdFil", G)]
        [InlineData("filterMachineID", "*alpha*", "machineIdFil", A)]          // typed in, then Apply
        [InlineData("filterView", "1", "activeViewId", G + "," + A)]
        [InlineData("filterView", "2", "activeViewId", G)]
        public void FilterBarNarrowsTheListUntilReset(string field, string value, string column, string expected)
        {
            var site = new Site();
            site.Get("Endpoint.aspx");
            // The machine ID box takes effect only when its Apply button is posted with it. The
            // group and view lists post back on their own, so their field name is also the event
            // target.
            string page = field == "filterMachineID" ? Post(site, "", "filterBar$filterMachineIDButton", "Apply", "filterBar$" + field, value)
                : Post(site, "filterBar$" + field, "filterBar$" + field, value);

            // Comparing with the split list also checks the order the grid returns, e.g. view 1
            // gives G before A.
            Assert.Equal(expected.Split(','), Machines(page));
            // The filter is saved without asterisks to both the session and the administrator:
            // '*alpha*' is stored as 'alpha', while the other values have nothing to trim and are
            // stored unchanged.
            Assert.Equal(value.Trim('*'), Sql("SELECT " + column + " FROM appSession WHERE appSessionId = 11111"));
            Assert.Equal(value.Trim('*'), Sql("SELECT " + column + " FROM adminMachFil WHERE adminId = 101"));

            // Reset brings back the unfiltered list, where B is shown again, and empties both text
            // filters of the session.
            Assert.Contains(B, Machines(Post(site, "", "filterBar$filterViewReset", "Reset")));
            Assert.Equal("", Sql("SELECT machineIdFil || groupIdFil FROM appSession WHERE appSessionId = 11111"));
        }

        [Fact]
        public void PagingShowsOnePageAtATimeAndSavesThePageSizePerAdministrator()
        {
            // Both administrators' saved page sizes are deleted at the start and in finally, so
            // each starts at the default of 10 and the change made here does not carry over.
            ADOGateway.Execute("DELETE FROM solveren.PluginOptionsDisplay WHERE AdminID IN (101, 102)");
            // Adds nine machines pc-01..pc-09 with guids ending 911..919, inside the range Dispose
            // deletes, so the list runs past one page. total is read afterwards from the same
            // view, restricted to partition 1.
            ADOGateway.Execute("INSERT INTO dbo.machNameTab SELECT 100000000000000910 + g, 'pc-' || lpad(g::text, 2, '0'), 1, 200000000000000002 FROM generate_series(1, 9) g");
            int total = int.Parse(Sql("SELECT count(*) FROM dbo.vMachineContext WHERE partitionId = 1"));
            try
            {
                var site = new Site();
                string page = site.Get("Endpoint.aspx");
                Assert.Equal(10, Machines(page).Count);
                // pagingCount shows the whole count, not just the rows on the page.
                Assert.Contains("pagingCount\">" + total + "<", page);

                // Next shows the rest, up to another ten: with 23 machines the second page holds
                // 10, with 15 it holds 5. B is expected past the first ten rows.
                var next = Machines(Post(site, "", "pagingBar$pagingButtonNext", "Next"));
                Assert.Equal(Math.Min(10, total - 10), next.Count);
                Assert.Contains(B, next);
                Assert.Equal(10, Machines(Post(site, "", "pagingBar$pagingButtonBack", "Back")).Count);
                // The go-to list's value is the zero-based first row, so 10 gives the same second
                // page that Next showed, and 0 gives the first page.
                Assert.Equal(next, Machines(Post(site, "pagingBar$pagingGoTo", "pagingBar$pagingGoTo", "10")));
                // a filter on the second page starts the list at its first page
                Assert.Equal(new[] { A, B }, Machines(Post(site, "", "filterBar$filterMachineIDButton", "Apply", "filterBar$filterMachineID", "*ws-*")));
                // Clears the ws-* filter so the page-size change below counts the whole list
                // again.
                Post(site, "", "filterBar$filterViewReset", "Reset");

                // Going back to the first row before changing the page size means up to 25 rows
                // from the start are expected.
                Post(site, "pagingBar$pagingGoTo", "pagingBar$pagingGoTo", "0");
                page = Post(site, "pagingBar$pagingShow", "pagingBar$pagingShow", "25");
                Assert.Equal(Math.Min(25, total), Machines(page).Count);
                // The drop-down comes back with 25 selected, and the choice is stored for
                // administrator 101 only.
                Assert.Contains("<option selected=\"selected\" value=\"25\">", page);
                Assert.Equal("25", PageSize(101));
                // the second administrator keeps the default: 10 of his 11 workstations
                Assert.Null(PageSize(102));
                Assert.Equal(10, Machines(new Site(22222).Get("Endpoint.aspx")).Count);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.PluginOptionsDisplay WHERE AdminID IN (101, 102)");
            }
        }

        [Fact]
        public void SortingByAColumnTogglesItsDirection()
        {
            var site = new Site();
            var ascending = Machines(site.Get("Endpoint.aspx"));
            // The first load is in ascending machine ID order, so one click on that header must
            // give the exact reverse. The click is posted as an event of the grid with
            // Sort$MachineId as its argument.
            Assert.Equal(ascending.AsEnumerable().Reverse(), Machines(site.PostBack("dataGrid", null, "Sort$MachineId")));

            // each click turns the direction: a column of the set ascending again, agents without ERA data (NULL) first
            var byVersion = Machines(site.PostBack("dataGrid", null, "Sort$product_version"));
            // Only the relative order of the three seeded agents is checked, because other agents
            // may sort between them.
            Assert.True(byVersion.IndexOf(G) < byVersion.IndexOf(A));
            Assert.True(byVersion.IndexOf(A) < byVersion.IndexOf(B));
        }

        [Fact]
        public void ColumnSetsAreCreatedEditedSelectedAndDeleted()
        {
            // The name is used to find the set and, in finally, to delete it and its column map
            // even when an assert fails.
            const string name = "H9 endpoint set";
            try
            {
                var site = new Site();
                site.Get("Endpoint.aspx");
                // Create posts the modal's button together with the name; the query below finds
                // the new set by name, administrator 101 and TypeID 1.
                Post(site, "", Csm + "ModalSaveButton", "Create", Csm + "ModalTextBox", name);
                string id = Sql("SELECT ID FROM solveren.ColumnSet WHERE SetName = '" + name + "' AND AdminID = 101 AND TypeID = 1");
                Assert.NotNull(id);

                Post(site, "", Csm + "AddColumn", "Add", Csm + "Available", "Os Name");
                Post(site, "", Csm + "AddColumn", "Add", Csm + "Available", "Client Name");
                // Moving Client Name up puts it before Os Name, so the map read in index order
                // gives client_name,os_name. Columns are stored by item name, not by their display
                // text.
                Post(site, "", Csm + "MoveUp", "Up", Csm + "Selected", "Client Name");
                Assert.Contains("Column set saved successfully.", Post(site, "", Csm + "SaveButton", "Save"));
                Assert.Equal("client_name,os_name", Sql("SELECT string_agg(i.ItemName, ',' ORDER BY m.index) FROM solveren.ColumnSetMap m JOIN solveren.ColumnSetItems i ON i.ID = m.ItemID WHERE m.SetID = " + id));

                // the menu's page method selects it: the grid shows its columns
                site.Send("Endpoint.aspx/columnManagerMenu_Click", "{\"columnsetid\": \"" + id + "\"}", Json);
                // LastSelected is kept in the database, so a new session of the same administrator
                // shows the set.
                Assert.Equal("True", Sql("SELECT LastSelected FROM solveren.ColumnSet WHERE ID = " + id));
                string page = new Site().Get("Endpoint.aspx");
                // The Sort$ links are the sortable headers: MachineId comes first, then the set's
                // columns in map order.
                Assert.Equal(new[] { "MachineId", "client_name", "os_name" }, Regex.Matches(page, @"Sort\$(\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
                Assert.Contains("<li value='" + id + "'><span class='ui-icon ui-icon-stop'></span>" + name + "</li>", page);
                // the second administrator can neither select nor see it
                new Site(22222).Send("Endpoint.aspx/columnManagerMenu_Click", "{\"columnsetid\": \"" + id + "\"}", Json);
                // His call is sent before his page is read, so a selection of the foreign set, had
                // it been accepted, would show the set's name there.
                Assert.DoesNotContain(name, new Site(22222).Get("Endpoint.aspx"));
                // the global set (id 1) deselects his own
                site.Send("Endpoint.aspx/columnManagerMenu_Click", "{\"columnsetid\": \"1\"}", Json);
                Assert.Equal("False", Sql("SELECT LastSelected FROM solveren.ColumnSet WHERE ID = " + id));

                // Delete is a postback, so the page is loaded again first to give it state from a
                // plain GET.
                site.Get("Endpoint.aspx");
                Post(site, "", Csm + "Delete", "Delete", Csm + "SetSelection", id);
                Assert.Null(Sql("SELECT ID FROM solveren.ColumnSet WHERE ID = " + id));
                Assert.Equal("0", Sql("SELECT count(*) FROM solveren.ColumnSetMap WHERE SetID = " + id));
                // With the set gone, the grid falls back to the global set, which has the
                // computer_name column.
                Assert.Contains("Sort$computer_name", new Site().Get("Endpoint.aspx"));
            }
            finally
            {
                // The map rows go first, because the subquery finds their SetID through the
                // ColumnSet row deleted next.
                ADOGateway.Execute("DELETE FROM solveren.ColumnSetMap WHERE SetID IN (SELECT ID FROM solveren.ColumnSet WHERE SetName = '" + name + "')");
                ADOGateway.Execute("DELETE FROM solveren.ColumnSet WHERE SetName = '" + name + "'");
            }
        }

        [Fact]
        public void PropertiesShowTheAgentsEraDataAndItsPolicyCanBeRemoved()
        {
            string policy = Policy;
            // Clearing Alpha's policy rows first makes the single assignment below the only one.
            ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha);
            AssignToAlpha(policy);
            var site = new Site();
            site.Get("Endpoint.aspx");

            // Each list heading shows the count of that agent's rows in the matching view, which
            // Heading computes the same way.
            string page = Select(site, Row(Alpha));
            Assert.Contains("genClientName\">" + Sql("SELECT client_name FROM solveren.vClients WHERE agentGuid = " + Alpha) + "<", page);
            Assert.Contains("genPrimaryServer\">ERA v7<", page);
            Assert.Contains(Heading("Threats", "fn_vThreats", Alpha), page);
            Assert.Contains(Heading("Tasks", "fn_vTaskDetails", Alpha), page);
            // The remove button carries the policy id and is followed by the policy name marked
            // (Machine).
            Assert.Contains("policyRemove(" + policy + ")\"></button></td><td>Antivirus - Balanced (Machine)", page);

            // a second agent, selected on the page the first one returned: its own counts, not the first one's policy row
            page = Select(site, Row(Gamma));
            Assert.Contains(Heading("Threats", "fn_vThreats", Gamma), page);
            Assert.Contains(Heading("Scans", "fn_vScans", Gamma), page);
            Assert.Contains(Heading("Tasks", "fn_vTaskDetails", Gamma), page);
            Assert.DoesNotContain("policyRemove(" + policy + ")", page);

            // two rows selected: the properties show the first row, the removal is for its agent
            site.Send("Endpoint.aspx/removePolicy_Click", "{\"policyid\": \"" + policy + "\", \"selectedrows\": \"" + Row(Alpha, Gamma) + "\"}", Json);
            // Removal deletes Alpha's PolicyMachine row and marks pending_policy, which the next
            // refresh acts on.
            Assert.Null(Sql("SELECT AgentGuid FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha));
            Assert.Equal("True", Meta("pending_policy", Alpha));
        }

        [Fact]
        public void EndpointDataAndPolicyNamesAreShownAsText()
        {
            // Marked holds HTML tags and an ampersand; Encoded is the same text HTML-encoded, and
            // every place below must show Encoded instead.
            const string Marked = "<b>x</b> & y", Encoded = "&lt;b&gt;x&lt;/b&gt; &amp; y";
            // RETURNING ID passes the new policy's id back through Sql; finally deletes the
            // policy.
            string policy = Sql("INSERT INTO solveren.PolicyData (ERAServerID, policy_id, name) VALUES (" + v7 + ", 'h9-marked', '" + Marked + "') RETURNING ID");
            // Alpha's client gets the text in its computer name, domain and protection status.
            // Beta's status holds two issues joined by |.
            ADOGateway.Execute("UPDATE solveren.ClientData SET computer_name = '" + Marked + "', domain = '" + Marked + "', protection_status_text = '" + Marked + "' WHERE id = '" + Meta("ClientID", Alpha) + "'");
            ADOGateway.Execute("UPDATE solveren.ClientData SET protection_status_text = 'a|" + Marked + "' WHERE id = '" + Meta("ClientID", Beta) + "'");
            AssignToAlpha(policy);
            try
            {
                var site = new Site();
                string page = site.Get("Endpoint.aspx");
                Assert.Contains("<td>" + Encoded + "</td>", page);
                // A status containing | is shown as 'Multiple issues...', with each issue encoded
                // on its own line of the title.
                Assert.Contains("title=\"a\r\n" + Encoded + "\">Multiple issues...", page);
                // Checks that the raw text appears nowhere on the page, not just in the cells
                // checked above.
                Assert.DoesNotContain(Marked, page);

                page = Select(site, Row(Alpha));
                Assert.Contains("genComputerName\">" + Encoded + "<", page);
                Assert.Contains("genDomain\">" + Encoded + "<", page);
                Assert.Contains("policyRemove(" + policy + ")\"></button></td><td>" + Encoded + " (Machine)", page);
                // The list of policies offered for assignment shows the encoded name as well.
                Assert.Contains("<li value='" + policy + "'>" + Encoded + "</li>", page);
                Assert.DoesNotContain(Marked, page);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha);
                ADOGateway.Execute("DELETE FROM solveren.PolicyData WHERE ID = " + policy);
                // The ClientData rows changed above are not reset directly; the refresh is relied
                // on to load them again from the servers.
                Site.Refresh();
            }
        }

        [Theory]
        [InlineData("actionBarScan", "Scan", "Scan Task")]
        [InlineData("actionBarUpdate", "Update", "Update Task")]
        public void ScanAndUpdateCreateTasksOnTheAgentsV7AndV5Servers(string button, string text, string task)
        {
            var site = new Site();
            site.Get("Endpoint.aspx");
            Select(site, Row(Alpha, Gamma));            // the buttons appear for a selection
            // Alpha is on the v7 server and Gamma on the v5 server, so one click must create a
            // task on each server.
            Act(site, Row(Alpha, Gamma), button, text);

            // Task runs reach the database only through a refresh; exactly one of each is expected
            // since the test began.
            Site.Refresh();
            Assert.Equal(1, Tasks(Alpha, task));
            Assert.Equal(1, Tasks(Gamma, task));
        }

        [Fact]
        public void ActivationWithALicenceActivatesTheV7Client()
        {
            // Beta's ClientID is the uuid by which the v7 server knows the client.
            string uuid = Meta("ClientID", Beta);
            string deactivate = "{\"Era.Common.NetworkMessage.ConsoleApi.Licenses.RpcDeactivateSeatsForComputersRequest\": {\"computerUuids\": [{\"uuid\": \"" + uuid + "\"}]}}";
            // Deactivating Beta's seat on the v7 server gives a client to activate; finally sends
            // the same request again.
            Era(Site.Era7Port, deactivate);
            try
            {
                var site = new Site();
                site.Get("Endpoint.aspx");
                string page = Select(site, Row(Beta));
                string licence = Sql("SELECT license_id FROM solveren.LicenseData WHERE ERAServerID = " + v7 + " LIMIT 1");
                // The licence drop-down offers the v7 server's licences by license_id.
                Assert.Contains("<option value=\"" + licence + "\">", page);

                // The response opens the activation result dialog; the task shows up only after
                // the refresh.
                Assert.Contains("activationResultDialog();", Act(site, Row(Beta), "actionBarActivateSubmit", "Activate", "modalActivationLicense", licence));
                Site.Refresh();
                Assert.Equal(1, Tasks(Beta, "Activation Task"));
                // IsNullOrEmpty accepts both a NULL status column and an empty string.
                Assert.True(string.IsNullOrEmpty(Sql("SELECT protection_status_text FROM solveren.vClients WHERE agentGuid = " + Beta)));
            }
            finally
            {
                Era(Site.Era7Port, deactivate);
                Site.Refresh();
            }
        }

        [Fact]
        public void AssignedPolicyIsPendingUntilTheNextRefreshCarriesItOut()
        {
            string policy = Policy;
            try
            {
                var site = new Site();
                site.Get("Endpoint.aspx");
                // The balanced policy is offered in Alpha's policy list before it is assigned.
                Assert.Contains("<li value='" + policy + "'>Antivirus - Balanced</li>", Select(site, Row(Alpha)));
                // Assigning stores a PolicyMachine row with Alpha's machine ID and sets
                // pending_policy until a refresh sends the policy out.
                Act(site, Row(Alpha), "actionBarPolicySubmit", "", "selectedPolicy", policy);
                Assert.Equal(A, Sql("SELECT MachineID FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha + " AND policy_id = '" + policy + "'"));
                Assert.Equal("True", Meta("pending_policy", Alpha));

                // The refresh clears pending_policy, and the server then reports the policy as
                // requested.
                Site.Refresh();
                Assert.Equal("False", Meta("pending_policy", Alpha));
                Assert.Contains("Antivirus - Balanced", Sql("SELECT requested_policy_name FROM solveren.vClients WHERE agentGuid = " + Alpha));
            }
            finally
            {
                // Cleanup removes the assignment and sets pending_policy again, so the refresh
                // that follows applies the removal.
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha);
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid = " + Alpha);
                Site.Refresh();
            }
        }

        [Fact]
        public void ClientMatchingMatchesAnAgentToAnEraClientAndUnmatchesIt()
        {
            // The four inserts give Extra the machine, user, network and metadata rows the page
            // reads. Its ClientMetaData row has no ClientID, so the agent starts unmatched.
            ADOGateway.Execute("INSERT INTO dbo.machNameTab VALUES (" + Extra + ", 'h9-match', 1, 200000000000000002)");
            ADOGateway.Execute("INSERT INTO dbo.users VALUES (" + Extra + ", 'WG', '', 1)");
            ADOGateway.Execute("INSERT INTO dbo.useripinfo VALUES (" + Extra + ", 'H9-MATCH', '00-AA-BB-CC-DD-01', 'Windows', '10.9.9.9')");
            ADOGateway.Execute("INSERT INTO solveren.ClientMetaData (agentGuid) VALUES (" + Extra + ")");
            var site = new Site();
            site.Get("Endpoint.aspx");

            // an unmatched agent: no ERA data, only matching offered
            string page = Select(site, Row(Extra));
            Assert.Contains("not matched to a SOLVEREN client", page);
            Assert.DoesNotContain("name=\"actionBarScan\"", page);
            // The current agent is shown as its machine ID followed by the values inserted into
            // useripinfo and users.
            Assert.Contains("clientMatchingCurrentAgent\">h9-match.workstations.root (H9-MATCH, WG, 10.9.9.9)<", page);
            // Takes the value of the option for client ROGUE-7. Values read server id|client
            // id|client name, and the next line checks that the server part is the v7 id.
            string rogue = Regex.Match(page, "<option value=\"([^\"]*\\|ROGUE-7)\">").Groups[1].Value;
            Assert.Equal(v7 + "|", rogue.Substring(0, rogue.IndexOf('|') + 1));

            page = Act(site, Row(Extra), "clientMatchingSaveButton", "Save", "clientMatchingDdl", rogue);
            // Saving writes the chosen client's id, server and name into ClientMetaData and sets
            // pending_policy; the grid row then shows the client name.
            Assert.Equal(rogue.Split('|')[1] + "|" + v7 + "|ROGUE-7|True", Meta("ClientID || '|' || ERAServerID || '|' || client_name || '|' || pending_policy", Extra));
            Assert.Contains("<td>h9-match.workstations.root</td><td>ROGUE-7</td>", page);

            Select(site, Row(Extra));
            // Saving an empty choice unmatches the agent: ClientID becomes -1 rather than NULL,
            // and ERAServerID is cleared.
            Act(site, Row(Extra), "clientMatchingSaveButton", "Save", "clientMatchingDdl", "");
            Assert.Equal("-1|", Meta("ClientID || '|' || coalesce(ERAServerID::text, '')", Extra));
        }

        [Fact]
        public void InstallAndUninstallScheduleTheAgentProceduresWithTheirVariables()
        {
            // A package of administrator 101 on the v7 server; its id is passed on as the install
            // variable.
            string package = Sql("INSERT INTO solveren.DeploymentPackages (Name, ERAServerID, Product, AdminID) VALUES ('H9 package', " + v7 + ", 0, 101) RETURNING ID");
            // The highest assignment id before the test. Assignments created here are the ones
            // above it, both for the lookups and for the deletes in finally.
            string last = Sql("SELECT coalesce(max(scriptAssignmentId), 0) FROM dbo.scriptAssignment");
            try
            {
                var site = new Site();
                Assert.Contains("value=\"" + package + "\">H9 package</option>", site.Get("Endpoint.aspx"));

                Assert.Contains("installDialog();", Act(site, Row(Alpha), "actionBarInstallSubmit", "Install", "modalDeploymentPackage", package));
                // Install schedules an agent procedure with scriptId 1380000002 for Alpha,
                // carrying the single prompt variable packageId.
                string install = Sql("SELECT scriptAssignmentId FROM dbo.scriptAssignment WHERE scriptId = 1380000002 AND agentGuid = " + Alpha + " AND scriptAssignmentId > " + last);
                Assert.Equal("packageId=" + package, Sql("SELECT string_agg(varName || '=' || varValue, ',') FROM AgentProcedures.scriptPromptVar WHERE scriptAssignmentId = " + install));
                // ClientMetaData records the scheduled state, the package and the administrator
                // who scheduled it.
                Assert.Equal("Install Scheduled|" + package + "|101", Meta("deployment_status || '|' || deployment_id || '|' || deployment_admin", Alpha));

                Act(site, Row(Alpha), "actionBarUninstallSubmit", "Uninstall", "modalDeploymentUninstallPassword", "pw-1", "modalDeploymentAgentUninstallPassword", "pw-2");
                string uninstall = Sql("SELECT scriptAssignmentId FROM dbo.scriptAssignment WHERE scriptId = 1380000003 AND agentGuid = " + Alpha + " AND scriptAssignmentId > " + last);
                // Ordered by name, AgentPassword holds the agent uninstall field and Password
                // holds the other field.
                Assert.Equal("AgentPassword=pw-2,Password=pw-1", Sql("SELECT string_agg(varName || '=' || varValue, ',' ORDER BY varName) FROM AgentProcedures.scriptPromptVar WHERE scriptAssignmentId = " + uninstall));
                // Uninstall replaces the status and sets deployment_id to 0.
                Assert.Equal("Uninstall Scheduled|0", Meta("deployment_status || '|' || deployment_id", Alpha));
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.DeploymentPackages WHERE ID = " + package);
                ADOGateway.Execute("DELETE FROM AgentProcedures.scriptPromptVar WHERE scriptAssignmentId > " + last);
                ADOGateway.Execute("DELETE FROM dbo.scriptAssignment WHERE scriptAssignmentId > " + last);
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET deployment_status = NULL, deployment_id = NULL WHERE agentGuid = " + Alpha);
            }
        }

        [Fact]
        public void InstallWithoutAPackageOfHisIsRefused()
        {
            // the master administrator's package is not offered to the second administrator
            string package = Sql("INSERT INTO solveren.DeploymentPackages (Name, ERAServerID, Product, AdminID) VALUES ('H9 private', " + v7 + ", 0, 101) RETURNING ID");
            string last = Sql("SELECT coalesce(max(scriptAssignmentId), 0) FROM dbo.scriptAssignment");
            try
            {
                var site = new Site(22222);
                // Packages are listed per administrator, so session 22222 is not offered one named
                // H9 private.
                Assert.DoesNotContain("H9 private", site.Get("Endpoint.aspx"));
                // Posting Install without a modalDeploymentPackage field gives the refusal
                // message.
                Assert.Contains("You must select a deployment package!", Act(site, Row(Alpha), "actionBarInstallSubmit", "Install"));
                // An unchanged highest id shows that no script assignment was made.
                Assert.Equal(last, Sql("SELECT coalesce(max(scriptAssignmentId), 0) FROM dbo.scriptAssignment"));
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.DeploymentPackages WHERE ID = " + package);
            }
        }

        [Fact]
        public void RefreshActionRefreshesEveryServerAndIsAudited()
        {
            // Clearing LastRefresh on every server lets the assert below show that both servers
            // were refreshed by this one click.
            ADOGateway.Execute("UPDATE solveren.ERAServer SET LastRefresh = NULL, RefreshInProgress = NULL");
            var site = new Site();
            site.Get("Endpoint.aspx");
            Post(site, "", "actionBarRefresh", "Refresh Data");

            Assert.Equal("0", Sql("SELECT count(*) FROM solveren.ERAServer WHERE LastRefresh IS NULL AND ID IN (" + v7 + ", " + v5 + ")"));
            // The newest audit row names administrator 101 and the action text.
            Assert.Equal("101|Refresh Data triggered.", Sql("SELECT Admin || '|' || Action FROM solveren.AuditLog ORDER BY ID DESC LIMIT 1"));
        }

        [Fact]
        public void ActionsWithoutTheRightOfTab138AreNotOffered()
        {
            // the second administrator's group loses scan, assign policy, install, uninstall and refresh
            ADOGateway.Execute("INSERT INTO funcAccess (id, adminGroupId) VALUES (1380102, 3), (1380104, 3), (1380106, 3), (1380107, 3), (1380001, 3)");
            string policy = Policy;
            AssignToAlpha(policy);
            try
            {
                var site = new Site(22222);
                string page = site.Get("Endpoint.aspx");
                // his admin scope holds the workstations only
                Assert.Equal(new[] { A, B }, Machines(page));
                Assert.DoesNotContain("name=\"actionBarRefresh\"", page);
                Assert.DoesNotContain("<li value='install'>", page);

                // In the properties panel, scan, policy assignment and deployment are missing,
                // while update, activation and client matching stay. The assigned policy is listed
                // without its remove button.
                page = Select(site, Row(Alpha));
                foreach (var hidden in new[] { "actionBarScan", "actionBarAssignPolicy", "actionBarDeployment" })
                    Assert.DoesNotContain("name=\"" + hidden + "\"", page);
                foreach (var shown in new[] { "actionBarUpdate", "actionBarActivate", "actionbarClientMatching" })
                    Assert.Contains("name=\"" + shown + "\"", page);
                Assert.Contains("Antivirus - Balanced (Machine)", page);
                Assert.DoesNotContain("class=\"removePolicy\"", page);
                // nor carried out when he calls them directly
                site.Send("Endpoint.aspx/removePolicy_Click", "{\"policyid\": \"" + policy + "\", \"selectedrows\": \"" + Row(Alpha) + "\"}", Json);
                Act(site, Row(Alpha), "actionBarPolicySubmit", "", "selectedPolicy", Sql("SELECT max(ID) FROM solveren.PolicyData WHERE ERAServerID = " + v7));
                // Neither call changes anything: Alpha still holds only the one policy assigned
                // above.
                Assert.Equal(policy, Sql("SELECT string_agg(policy_id::text, ',') FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha));

                // the master administrator keeps them all; a v5 client is never offered activation
                var master = new Site();
                master.Get("Endpoint.aspx");
                page = Select(master, Row(Gamma));
                foreach (var shown in new[] { "actionBarScan", "actionBarUpdate", "actionBarAssignPolicy", "actionBarDeployment", "actionBarRefresh" })
                    Assert.Contains("name=\"" + shown + "\"", page);
                // Gamma is on the v5 server, so activation is missing even for the master
                // administrator.
                Assert.DoesNotContain("name=\"actionBarActivate\"", page);
            }
            finally
            {
                // Removes exactly the rights inserted above, along with Alpha's policy assignment.
                ADOGateway.Execute("DELETE FROM funcAccess WHERE adminGroupId = 3 AND id IN (1380102, 1380104, 1380106, 1380107, 1380001)");
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE AgentGuid = " + Alpha);
            }
        }
    }
}
