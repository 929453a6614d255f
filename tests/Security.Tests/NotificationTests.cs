/*
 * Creates notification rows straight in the database, then drives the list, editor and assignment
 * pages through Site and checks both the HTML they return and the rows they leave behind. The
 * engine tests add a notification, call Site.Refresh one or more times, and count the mail, alarm,
 * script, log and task rows each run adds. Stamp gives every run its own names and addresses, so
 * one Delete by name prefix in each finally block removes what that test made. Where a run creates
 * tasks on the v7 server, a further refresh is needed before those tasks show up in
 * TaskDetailsData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kaseya.DataAccess.ADO;
using Xunit;
using static Security.Tests.Site;

namespace Security.Tests
{
    // Notification jobs through the running site: the list with its properties (Notification.aspx), the editor with its
    // assignment iframe (NotificationEditor.aspx, NotificationAssignment.aspx), and the engine run by the data refresh,
    // checked in the Kaseya stand-in's mail/alarm/procedure tables and the ERA v7 stand-in's tasks (read back by the refresh).
    public class NotificationTests
    {
        /// <summary>
        /// Agent ids of the seeded machines: the pages show Alpha as ws-alpha.workstations.root,
        /// Beta as ws-beta.workstations.root and Gamma as srv-gamma.servers.root.
        /// </summary>
        const string Alpha = "100000000000000001", Beta = "100000000000000002", Gamma = "100000000000000003";
        /// <summary>
        /// Ticks are 100 ns, so dividing by 10000 gives milliseconds and the modulo keeps the last
        /// six digits; for example, 638000000001234567 ticks gives 63800000000123 ms and "123" (no
        /// zero padding).
        /// </summary>
        static readonly string Stamp = (DateTime.UtcNow.Ticks / 10000 % 1000000).ToString();

        static string Scalar(string sql) { return ADOGateway.ExecuteScalarString(sql); }

        /// <summary>
        /// The argument is everything after FROM, so callers pass a table with its WHERE clause or
        /// an aliased subquery, as EraTasks does.
        /// </summary>
        static int Count(string sql) { return int.Parse(Scalar("SELECT count(*) FROM " + sql)); }

        // a notification of admin scope 2 (the master administrator's) as the editor stores it: one trigger condition on the
        // symbol table.column, the actions as "TYPE:parameters", the agents as targets; returns its id
        static string Add(string name, string table, string column, string op, string value, int cooldown, string[] actions, params string[] agents)
        {
            // Each RETURNING ID comes back as a string and is concatenated into the following
            // inserts, so the trigger set, the condition and the actions all hang off this
            // notification.
            string id = Scalar("INSERT INTO solveren.Notification (Name, ScopeID) VALUES ('" + name + "', 2) RETURNING ID");
            string set = Scalar("INSERT INTO solveren.NotificationTriggerSet (NotificationID, Name, Cooldown) VALUES (" + id + ", 'NotificationTrigger', " + cooldown + ") RETURNING ID");
            // The condition is an INSERT ... SELECT over NotificationSymbols, so a table/column
            // pair with no symbol inserts no condition at all and no error is raised.
            ADOGateway.Execute("INSERT INTO solveren.NotificationTriggerCondition (NotificationTriggerSetID, SymbolID, Operator, Value) SELECT " + set
                + ", ID, '" + op + "', '" + value + "' FROM solveren.NotificationSymbols WHERE TableName = '" + table + "' AND ColumnName = '" + column + "'");
            // "EMAIL:x" gives type EMAIL and parameters x, and "ALARM:" gives empty parameters; an
            // action with no colon makes Split(':')[1] throw, and any text after a second colon is
            // dropped.
            foreach (string a in actions)
                ADOGateway.Execute("INSERT INTO solveren.NotificationActionSet (NotificationID, Type, Parameters, Subject, Body) VALUES (" + id + ", '"
                    + a.Split(':')[0] + "', '" + a.Split(':')[1] + "', '" + name + " on [machineid]', 'found [name]')");
            // Machine rows are copied from vMachineContext, so an agent id it does not hold adds
            // no target.
            foreach (string agent in agents)
                ADOGateway.Execute("INSERT INTO solveren.NotificationMachine (NotificationID, agentGuid, MachineID) SELECT " + id + ", agentGuid, MachineId FROM dbo.vMachineContext WHERE agentGuid = " + agent);
            return id;
        }

        static void Delete(string name)
        {
            // LIKE with a trailing % also catches derived names such as name + "-2" and name +
            // "-op", so one call clears everything a test created under its base name.
            foreach (DataRow r in ADOGateway.InvokeSimpleQuery("SELECT ID FROM solveren.Notification WHERE Name LIKE '" + name + "%'").Rows)
                ADOGateway.Execute("SELECT solveren.spNotificationDelete(" + r["id"] + ")");
        }

        // the notification goes, and a refresh reads back the tasks its last run made, so that no other test meets them
        static void DeleteAndReadBack(string name)
        {
            Delete(name);
            Site.Refresh();
        }

        static int Mails(string to) { return Count("dbo.outboundemail WHERE toaddr = '" + to + "'"); }

        // the plug-in's scan/update tasks on WS-BETA that the v7 stand-in reports (read back by a refresh)
        static int EraTasks(string type)
        {
            // The count is over distinct task ids, so a task with several detail rows counts only
            // once.
            return Count("(SELECT DISTINCT task_id FROM solveren.TaskDetailsData WHERE client_computer_name = 'WS-BETA' AND type = '" + type
                + "' AND description LIKE 'Created by the Kaseya Plug-in%') t");
        }

        // the checked boxes of a page, as a browser posts them
        static Dictionary<string, string> Checked(string page, params string[] except)
        {
            // Each checked box is posted as name=on. Names in except are left out, which is how a
            // box gets unticked on the next post. ToDictionary throws if two checked boxes share a
            // name.
            return Regex.Matches(page, "<input[^>]*type=\"checkbox\"[^>]*>").Cast<Match>().Where(m => m.Value.Contains("checked=\"checked\""))
                .Select(m => Regex.Match(m.Value, "name=\"([^\"]+)\"").Groups[1].Value).Where(n => !except.Contains(n)).ToDictionary(n => n, n => "on");
        }

        static string RowBox(string page, string agentGuid)
        {
            // Finds the agentIsSelected checkbox of the grid row whose hidden cell holds the given
            // agent id; without a match the result is an empty string.
            return Regex.Match(page, "name=\"([^\"]+agentIsSelected)\"[^>]*/></td><td class=\"ui-helper-hidden\">" + agentGuid + "<").Groups[1].Value;
        }

        /// <summary>
        /// Covers the list page's scope filtering, its properties panel and its delete action,
        /// including a selection that names a notification of another scope.
        /// </summary>
        [Fact]
        public void ListShowsTheScopesNotificationsTheirPropertiesAndDeletesOne()
        {
            string name = "n-list-" + Stamp;
            try
            {
                string id = Add(name, "solveren.vThreats", "threat", "LIKE", "Mirai", 600, new[] { "EMAIL:soc-" + Stamp + "@example.local" }, Beta);
                // A log row lets the properties panel show an action history line for WS-BETA.
                ADOGateway.Execute("INSERT INTO solveren.NotificationLog (NotificationActionSetID, AgentGuid, Type) SELECT ID, " + Beta + ", 'EMAIL' FROM solveren.NotificationActionSet WHERE NotificationID = " + id);
                // Same name prefix but scope 3, so the master session must not list it while
                // session 22222 must.
                ADOGateway.Execute("INSERT INTO solveren.Notification (Name, ScopeID) VALUES ('" + name + "-op', 3)");

                var site = new Site();
                string page = site.Get("Notification.aspx");
                Assert.Contains("<td>" + name + "</td>", page);
                Assert.DoesNotContain(name + "-op", page);
                Assert.Contains(name + "-op", new Site(22222).Get("Notification.aspx"));

                // selectedRows carries "id|name|," for each selected row; loadProperties fills the
                // properties panel for that selection.
                page = site.PostBack("", F("selectedRows", id + "|" + name + "|,", "loadProperties", ""));
                Assert.Contains("600 Seconds", page);
                Assert.Contains("<td>Threats</td><td>Threat</td><td>LIKE</td><td>Mirai</td>", page);
                Assert.Contains("<td>soc-" + Stamp + "@example.local</td>", page);
                Assert.Contains("<td>ws-beta.workstations.root</td>", page);
                // The history row starts with a non-empty cell ahead of the machine and the action
                // type.
                Assert.Matches("<td>[^<]+</td><td>ws-beta.workstations.root</td><td>EMAIL</td>", page);

                // a second notification without actions or machines, selected on the page the first one returned
                string other = Add(name + "-2", "solveren.vThreats", "threat", "LIKE", "Emotet", 0, new string[0]);
                page = site.PostBack("", F("selectedRows", other + "|" + name + "-2|,", "loadProperties", ""));
                // Only the text from the properties panel onward is checked, so the list rows
                // above it, which hold the first notification's name, cannot satisfy or break
                // these assertions.
                string properties = page.Substring(page.IndexOf("id=\"upDataProperties\""));
                Assert.Contains("<td>Emotet</td>", properties);
                Assert.DoesNotContain("soc-" + Stamp, properties);
                Assert.DoesNotContain("ws-beta.workstations.root", properties);

                site.PostBack("", F("selectedRows", id + "|" + name + "|,", "actionBarDelete", "Delete"));
                Assert.DoesNotContain("<td>" + name + "</td>", site.Page);
                Assert.Equal(0, Count("solveren.Notification WHERE ID = " + id));
                // Deleting through the page must also remove the machine and action rows, not just
                // the notification.
                Assert.Equal(0, Count("solveren.NotificationMachine WHERE NotificationID = " + id) + Count("solveren.NotificationActionSet WHERE NotificationID = " + id));

                // the other scope's notification, posted in the selection, is neither opened for editing nor deleted
                string op = Scalar("SELECT ID FROM solveren.Notification WHERE Name = '" + name + "-op'");
                // A valid selection is loaded first, then the other scope's id is posted with Edit
                // and later with Delete; the editor must not open it and its row must remain.
                site.PostBack("", F("selectedRows", other + "|" + name + "-2|,", "loadProperties", ""));
                site.PostBack("", F("selectedRows", op + "|" + name + "-op|,", "actionBarEdit", "Edit"));
                Assert.DoesNotContain(name + "-op", site.Get("NotificationEditor.aspx"));
                // Loads the list again so the next postback is built on the list page and not on
                // the editor.
                site.Get("Notification.aspx");
                site.PostBack("", F("selectedRows", other + "|" + name + "-2|,", "loadProperties", ""));
                site.PostBack("", F("selectedRows", op + "|" + name + "-op|,", "actionBarDelete", "Delete"));
                Assert.Equal(1, Count("solveren.Notification WHERE ID = " + op));
            }
            finally { Delete(name); }
        }

        /// <summary>
        /// Builds a notification through the editor's postbacks, checks the stored rows, then
        /// reopens it and saves it under a new name and cooldown.
        /// </summary>
        [Fact]
        public void EditorStoresTriggersActionsAndChosenTargetsAndEditsThem()
        {
            string name = "n-edit-" + Stamp;
            try
            {
                Site.EnsureServers();
                var site = new Site();
                site.Get("NotificationEditor.aspx");
                Assert.Contains("<option value=\"2002\">Shared\\Maintenance\\Clear Temp Files</option>", site.Page); // Kaseya's procedure tree

                var trigger = F("notificationTriggerCategoryDdl", "threat");
                site.PostBack("notificationTriggerCategoryDdl", trigger);
                // The field dropdown's value is an id read back from the page, because it is only
                // filled once the category postback has run.
                trigger["notificationTriggerField"] = Regex.Match(site.Page, "<option value=\"(\\d+)\">Threat</option>").Groups[1].Value;
                site.PostBack("notificationTriggerField", trigger);
                Assert.Contains("<option value=\"NOT LIKE\">NOT LIKE</option>", site.Page);
                trigger["notificationTriggerOperator"] = "LIKE";
                trigger["notificationTriggerValueTb"] = "Mirai";
                trigger["notificationTriggerAddSubmit"] = "OK";
                site.PostBack("", trigger);
                Assert.Contains("<td>Threat</td><td>LIKE</td><td>Mirai</td>", site.Page);
                Assert.Contains("<option value=\"threat\">Threat</option>", site.Page); // macros of the trigger's table

                site.PostBack("", F("notificationActionEmailTo", "soc@example.local", "notificationActionEmailSubject", "[threat] on [machineid]",
                    "notificationActionEmailBody", "[name]", "notificationActionAddEmailSubmit", "OK"));
                site.PostBack("", F("notificationActionProcedureDdl", "2002", "notificationActionAddProcedureSubmit", "OK"));
                site.PostBack("", F("notificationActionSOLVERENTaskTypeDdl", "update", "notificationActionAddSOLVERENSubmit", "OK"));
                site.PostBack("", F("notificationAssignmentBtn", "Assign Machines..."));

                // the assignment iframe: select all, untick SRV-GAMMA, show the assigned only
                string page = site.Get("NotificationAssignment.aspx");
                // Posting the header checkbox as the event target selects every agent row; Gamma's
                // box is then expected to be checked.
                site.PostBack("assignmentSelectorGV$ctl01$selectAllAgents", F("assignmentSelectorGV$ctl01$selectAllAgents", "on"));
                string gamma = RowBox(site.Page, Gamma);
                Assert.Contains("checked", Regex.Match(site.Page, "<input[^>]*name=\"" + Regex.Escape(gamma) + "\"[^>]*>").Value);
                // Reposts every checked box except Gamma's with Gamma's box as the event target,
                // which unticks it and leaves Alpha and Beta assigned.
                site.PostBack(gamma, Checked(site.Page, gamma));
                var fields = Checked(site.Page);
                // With filterbyAssigned on, the grid lists only assigned agents, so Gamma must be
                // gone and Alpha present.
                fields["filterbyAssigned"] = "on";
                page = site.PostBack("filterbyAssigned", fields);
                Assert.Contains(">ws-alpha.workstations.root<", page);
                Assert.DoesNotContain(">srv-gamma.servers.root<", page);

                site.Get("NotificationEditor.aspx");
                // Confirming the dialog carries the iframe's selection into the editor, shown as
                // two targets.
                site.PostBack("", F("notificationAssignmentDialogSubmit", "OK"));
                Assert.Contains("notificationNumTargetsAssigned\">2<", site.Page);
                site.PostBack("", F("notificationName", name, "notificationCooldownDdl", "600", "notificationEditFinishSave", "Save"));
                Assert.Contains("<td>" + name + "</td>", site.Page);

                string id = Scalar("SELECT ID FROM solveren.Notification WHERE Name = '" + name + "' AND ScopeID = 2");
                Assert.Equal("600", Scalar("SELECT Cooldown FROM solveren.NotificationTriggerSet WHERE NotificationID = " + id));
                Assert.Equal(1, Count("solveren.NotificationTriggerCondition c JOIN solveren.NotificationSymbols s ON s.ID = c.SymbolID JOIN solveren.NotificationTriggerSet t ON t.ID = c.NotificationTriggerSetID"
                    + " WHERE t.NotificationID = " + id + " AND s.ColumnName = 'threat' AND c.Operator = 'LIKE' AND c.Value = 'Mirai'"));
                // Each row is written as "type parameters subject body"; the procedure row has
                // 2002 as parameters and the path as subject with an empty body, hence the
                // trailing space, and UPDATE has three empty parts, hence three spaces.
                Assert.Equal("EMAIL soc@example.local [threat] on [machineid] [name]|RUNSCRIPT 2002 Shared\\Maintenance\\Clear Temp Files |UPDATE   ",
                    string.Join("|", ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationActionSet WHERE NotificationID = " + id + " ORDER BY ID").Rows.Cast<DataRow>()
                        .Select(r => r["type"] + " " + r["parameters"] + " " + r["subject"] + " " + r["body"])));
                // Ordered by agentGuid, so the expected order is Alpha then Beta.
                Assert.Equal(Alpha + "," + Beta, string.Join(",", ADOGateway.InvokeSimpleQuery("SELECT agentGuid FROM solveren.NotificationMachine WHERE NotificationID = " + id + " ORDER BY agentGuid").Rows.Cast<DataRow>().Select(r => r[0].ToString())));

                // edit: the editor opens on the stored notification, saving replaces it in place
                site.Get("Notification.aspx");
                site.PostBack("", F("selectedRows", id + "|" + name + "|,", "loadProperties", ""));
                // Edit is posted after loadProperties for the same row, as the page expects, and
                // the editor must then open filled from the stored row.
                site.PostBack("", F("selectedRows", id + "|" + name + "|,", "actionBarEdit", "Edit"));
                page = site.Get("NotificationEditor.aspx");
                Assert.Contains("value=\"" + name + "\"", page);
                Assert.Contains("<option selected=\"selected\" value=\"600\">", page);
                Assert.Contains("notificationNumTargetsAssigned\">2<", page);
                site.PostBack("", F("notificationName", name + "-2", "notificationCooldownDdl", "0", "notificationEditFinishSave", "Save"));
                // Same ID with the new name and cooldown; the counts of one condition and three
                // actions show the save replaced the earlier rows instead of adding copies.
                Assert.Equal(name + "-2", Scalar("SELECT Name FROM solveren.Notification WHERE ID = " + id));
                Assert.Equal("0", Scalar("SELECT Cooldown FROM solveren.NotificationTriggerSet WHERE NotificationID = " + id));
                Assert.Equal(1, Count("solveren.NotificationTriggerCondition c JOIN solveren.NotificationTriggerSet t ON t.ID = c.NotificationTriggerSetID WHERE t.NotificationID = " + id));
                Assert.Equal(3, Count("solveren.NotificationActionSet WHERE NotificationID = " + id));
            }
            finally { Delete(name); }
        }

        // the first run sees the threats already there; each action runs once; a threat already seen does not fire again
        [Fact]
        public void RefreshRunsEachActionOnceForThreatsOfTheTargets()
        {
            // Both agents are targets but only WS-BETA has a matching threat, so every action is
            // expected to run once, and only for Beta.
            string name = "n-run-" + Stamp, to = "run-" + Stamp + "@example.local";
            try
            {
                Site.EnsureServers();
                Site.Refresh(); // reads back what earlier tasks did
                // Baselines taken after a first refresh, because earlier tests' tasks are read
                // back only by a refresh and would otherwise add to these counts.
                int scripts = Count("dbo.scriptassignment WHERE scriptid = 2002 AND agentguid = " + Beta), scans = EraTasks("On-Demand Scan"), updates = EraTasks("Modules Update");
                string id = Add(name, "solveren.vThreats", "threat", "LIKE", "Mirai", 0,
                    new[] { "EMAIL:" + to, "ALARM:", "RUNSCRIPT:2002", "SCAN:", "UPDATE:" }, Alpha, Beta);

                Site.Refresh();
                var mail = ADOGateway.InvokeSimpleQuery("SELECT * FROM dbo.outboundemail WHERE toaddr = '" + to + "'");
                Assert.Equal(1, mail.Rows.Count);
                Assert.Equal("vsa@example.local", mail.Rows[0]["fromaddr"]);
                Assert.Equal(name + " on ws-beta.workstations.root", mail.Rows[0]["subject"]);
                Assert.Equal("found /tmp/.x/bot", mail.Rows[0]["bodycontent"]);
                // The alarm subject follows the same template as the mail subject, with
                // [machineid] filled in.
                Assert.Equal(Beta, Scalar("SELECT agentguid FROM dbo.monitoralarm WHERE alertsubject = '" + name + " on ws-beta.workstations.root'"));
                Assert.Equal(scripts + 1, Count("dbo.scriptassignment WHERE scriptid = 2002 AND agentguid = " + Beta));
                Assert.Equal("ALARM,EMAIL,RUNSCRIPT,SCAN,UPDATE", string.Join(",", ADOGateway.InvokeSimpleQuery("SELECT l.Type FROM solveren.NotificationLog l JOIN solveren.NotificationActionSet a ON a.ID = l.NotificationActionSetID"
                    + " WHERE a.NotificationID = " + id + " AND l.AgentGuid = " + Beta + " ORDER BY l.Type").Rows.Cast<DataRow>().Select(r => r[0])));
                // Alpha has no matching threat, so it gets no log row.
                Assert.Equal(0, Count("solveren.NotificationLog l JOIN solveren.NotificationActionSet a ON a.ID = l.NotificationActionSetID WHERE a.NotificationID = " + id + " AND l.AgentGuid = " + Alpha));
                // The run stores the highest ThreatData id it has seen, which is why the second
                // run finds nothing new.
                Assert.Equal(Scalar("SELECT MAX(ID) FROM solveren.ThreatData"), Scalar("SELECT LastThreatId FROM solveren.Notification WHERE ID = " + id));

                // The scan and update tasks rise by one only here, because the tasks the first run
                // made are read back by this refresh.
                Site.Refresh(); // reads the tasks back from the stand-in; no new threat: nothing more, though there is no cooldown
                Assert.Equal(1, Mails(to));
                Assert.Equal(scans + 1, EraTasks("On-Demand Scan"));
                Assert.Equal(updates + 1, EraTasks("Modules Update"));
            }
            finally { Delete(name); }
        }

        // scans made since the last run are seen: the first run sees WS-BETA's scans and runs a scan task for each of them
        // (no cooldown), the next run sees exactly the scans those tasks made
        [Fact]
        public void NewScansSinceTheLastRunAreSeen()
        {
            // A scan condition on WS-BETA with a SCAN action: every task the first run makes
            // yields one new scan for the second run.
            string name = "n-scan-" + Stamp, to = "scan-" + Stamp + "@example.local";
            try
            {
                Site.EnsureServers();
                Add(name, "solveren.vScans", "computer_name", "=", "WS-BETA", 0, new[] { "EMAIL:" + to, "SCAN:" }, Beta);
                Site.Refresh();
                int first = Mails(to);
                Assert.True(first >= 1);
                Site.Refresh();
                // Each mail of the first run came with one scan task, and each such task leaves
                // one new scan, so the second run mails exactly as many again.
                Assert.Equal(2 * first, Mails(to));
            }
            finally { DeleteAndReadBack(name); }
        }

        // a threat that comes in while a run is going on (here: as the run marks the notification triggered, once) is seen by the
        // next run
        [Fact]
        public void ThreatsComingInDuringARunAreSeenByTheNext()
        {
            string name = "n-late-" + Stamp, to = "late-" + Stamp + "@example.local";
            try
            {
                Site.EnsureServers();
                string id = Add(name, "solveren.vThreats", "threat", "LIKE", name, 0, new[] { "EMAIL:" + to }, Beta);
                // Template that copies threat rows under the threat_id name-{0} with the
                // notification's name as threat text, which its LIKE condition (no wildcards)
                // matches.
                string copy = " SELECT EraServerID, '" + name + "-{0}', client_id, '" + name + "' FROM solveren.ThreatData WHERE ";
                // name-1 is a copy of one of Beta's existing threats, so the first run fires on
                // it.
                ADOGateway.Execute("INSERT INTO solveren.ThreatData (EraServerID, threat_id, client_id, threat)" + string.Format(copy, 1)
                    + "ID IN (SELECT ID FROM solveren.vThreats WHERE agentGuid = " + Beta + ") LIMIT 1");
                // The rule fires only while LastTriggered is still null, so during the first run
                // it adds exactly one threat, name-2, from inside that run's own update.
                ADOGateway.Execute("CREATE RULE late_threat AS ON UPDATE TO solveren.Notification WHERE NEW.ID = " + id + " AND OLD.LastTriggered IS NULL"
                    + " DO ALSO INSERT INTO solveren.ThreatData (EraServerID, threat_id, client_id, threat)" + string.Format(copy, 2) + "threat_id = '" + name + "-1'");
                Site.Refresh(); // a mail for each threat of WS-BETA
                int first = Mails(to);
                Assert.True(first >= 1);
                Site.Refresh();
                // The next run sends exactly one more mail, for name-2 alone.
                Assert.Equal(first + 1, Mails(to));
            }
            finally
            {
                // The rule and the copied threats have to go before Delete, or later updates and
                // runs would still see them.
                ADOGateway.Execute("DROP RULE IF EXISTS late_threat ON solveren.Notification");
                ADOGateway.Execute("DELETE FROM solveren.ThreatData WHERE threat_id LIKE '" + name + "-%'");
                Delete(name);
            }
        }

        /// <summary>
        /// The WS-ALPHA condition holds on every run, so over two refreshes a cooldown of 3600
        /// allows one mail and one UPDATE log row, and a cooldown of 0 allows two of each.
        /// </summary>
        [Theory]
        [InlineData(3600, 1)]
        [InlineData(0, 2)]
        public void ActionWaitsForItsCooldownPerAgent(int cooldown, int mails)
        {
            string name = "n-cool-" + Stamp + "-" + cooldown, to = "cool-" + Stamp + "-" + cooldown + "@example.local";
            try
            {
                Site.EnsureServers();
                string id = Add(name, "solveren.vClients", "computername", "=", "WS-ALPHA", cooldown, new[] { "EMAIL:" + to, "UPDATE:" }, Alpha);
                Site.Refresh();
                Site.Refresh();
                Assert.Equal(mails, Mails(to));
                Assert.Equal(mails, Count("solveren.NotificationLog l JOIN solveren.NotificationActionSet a ON a.ID = l.NotificationActionSetID WHERE a.NotificationID = " + id + " AND l.Type = 'UPDATE'"));
            }
            finally { DeleteAndReadBack(name); }
        }

        // each kind of condition (text, LIKE, number, days ago, signature age, agent status) on WS-ALPHA as target;
        // a condition holding only on a client that is no target, one the database cannot evaluate, or one with an operator
        // its field does not offer, does nothing
        [Theory]
        [InlineData("computername", "=", "WS-ALPHA", true)]
        [InlineData("computername", "=", "WS-BETA", false)]
        [InlineData("client_name", "LIKE", "ALPH", true)]
        [InlineData("last_files_scanned", ">=", "0", true)]
        [InlineData("last_connected", ">", "0", true)]
        [InlineData("last_connected", ">", "-1", true)]
        [InlineData("virus_signature_db", ">", "30", true)]
        [InlineData("online", "=", "Online", true)]
        [InlineData("online", "=", "Offline", false)]
        [InlineData("last_files_infected", ">", "many", false)]
        [InlineData("last_files_scanned", "<>", "0", false)]
        public void ActionsRunOnlyWhereTheConditionsHold(string column, string op, string value, bool fires)
        {
            // One refresh per case; in every case, fired or not, the run must still set
            // LastTriggered.
            string name = "n-cond-" + Stamp, to = "cond-" + Stamp + "@example.local";
            try
            {
                Site.EnsureServers();
                string id = Add(name, "solveren.vClients", column, op, value, 0, new[] { "EMAIL:" + to }, Alpha);
                Site.Refresh();
                Assert.Equal(fires ? 1 : 0, Mails(to));
                Assert.Equal(fires ? 1 : 0, Count("solveren.NotificationLog l JOIN solveren.NotificationActionSet a ON a.ID = l.NotificationActionSetID WHERE a.NotificationID = " + id));
                // LastTriggered is set even when no action ran, for example with the condition the
                // database cannot evaluate.
                Assert.NotNull(Scalar("SELECT LastTriggered FROM solveren.Notification WHERE ID = " + id));
            }
            finally { Delete(name); ADOGateway.Execute("DELETE FROM dbo.outboundemail WHERE toaddr = '" + to + "'"); }
        }
    }
}
