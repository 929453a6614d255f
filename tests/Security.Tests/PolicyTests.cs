/*
 * Drives policy work through the running site and checks each outcome three ways: in the returned
 * HTML, in the policy tables read over ADO, and in what a server refresh writes back. Small
 * helpers do the repeated steps. They look up ids by name, select a tree node, list toolbar
 * buttons, test tree nesting, upload a file and find an assignment checkbox. Each test selects a
 * node before every toolbar action, because the actions post back against the selected node. Tests
 * that change shared data undo it in finally, and some refresh afterwards so the servers drop the
 * change too.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kaseya.DataAccess.ADO;
using Newtonsoft.Json.Linq;
using Xunit;
using static Security.Tests.Site;

namespace Security.Tests
{
    // Policy jobs through the running site (Policy.aspx and its editor, assignment iframes, PutFile/GetFile, RPC_CALL),
    // checked in the page, the database and the ERA stand-ins (read back by the plug-in's own refresh).
    public class PolicyTests
    {
        /// <summary>
        /// The last six digits of the current UTC millisecond count, so a value from 0 to 999999
        /// without zero padding. Ticks 638000000012345678 / 10000 gives 63800000001234, and %
        /// 1000000 leaves "1234". It is appended to names so that runs made apart do not collide.
        /// </summary>
        static readonly string Stamp = (DateTime.UtcNow.Ticks / 10000 % 1000000).ToString();

        /// <summary>
        /// Every database read below goes through this, so each lookup yields a single string, or
        /// null when the query finds no row.
        /// </summary>
        static string Scalar(string sql) { return ADOGateway.ExecuteScalarString(sql); }

        /// <summary>
        /// Maps a server row's Name, such as "ERA v7", to its integer ID. int.Parse throws when the
        /// name has no row, so a test fails at once rather than posting with a bad id.
        /// </summary>
        static int Server(string name) { return int.Parse(Scalar("SELECT ID FROM solveren.ERAServer WHERE Name = '" + name + "'")); }

        /// <summary>
        /// Returns null when the server has no policy of that name. Tests rely on this null to show
        /// that a save was refused or that nothing was created.
        /// </summary>
        static string PolicyId(int server, string name)
        {
            return Scalar("SELECT ID FROM solveren.PolicyData WHERE ERAServerID = " + server + " AND Name = '" + name + "'");
        }

        /// <summary>
        /// SingleOrDefault gives null once the row is deleted, which the delete tests assert. It
        /// throws if the id ever matched more than one row.
        /// </summary>
        static DataRow Policy(string id)
        {
            return ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ID = " + id).Rows.Cast<DataRow>().SingleOrDefault();
        }

        // a click on a node of the policy tree (the page's script fills the two hidden fields and clicks loadProperties)
        static void Select(Site site, string policyId, int server)
        {
            // The fresh GET supplies the page's current hidden form state, which the postback that
            // follows is built on.
            site.Get("Policy.aspx");
            // Both node fields and the loadProperties trigger are posted together. The properties
            // panel and the toolbar in the returned page then describe that node.
            site.PostBack("", F("selectedNodePolicyId", policyId, "selectedNodeServerId", server.ToString(), "loadProperties", ""));
        }

        /// <summary>
        /// The order here fixes the order that Buttons reports, so the expected strings in the
        /// toolbar theory list buttons in this order, not page order.
        /// </summary>
        static readonly string[] Toolbar = { "actionBarNewV5", "actionBarEditV5", "actionBarNewV6", "actionBarEditV6", "actionBarDelete",
            "actionBarAssignPolicy", "actionBarAssignPolicyGroup", "actionBarDisable", "actionBarEnable", "actionBarDownload" };

        static string Buttons(string page)
        {
            // A button counts when its name attribute appears anywhere in the page. The result is
            // a space-joined list in Toolbar order, and an empty string when none appear.
            return string.Join(" ", Toolbar.Where(b => page.Contains("name=\"" + b + "\"")));
        }

        // is the tree node `child` somewhere below a node whose text contains `parent`? (node ids are policyTree_<path>_txt)
        static bool Under(string page, string child, string parent)
        {
            // Each match yields a node's numeric path, such as "0_1_3", and its decoded text.
            // Decoding lets names that contain "&" compare equal to the plain strings the tests
            // use.
            var nodes = Regex.Matches(page, "<span id=\"policyTree_([0-9_]+)_txt\"[^>]*>([^<]*)</span>").Cast<Match>()
                .Select(m => new { path = m.Groups[1].Value, text = System.Net.WebUtility.HtmlDecode(m.Groups[2].Value) }).ToList();
            // The child text must match exactly, but the parent text only needs to contain the
            // given words. The "_" after the parent path keeps siblings apart. With parent path
            // "0_1", the path "0_1_3" counts as below it, while "0_12" does not, because it does
            // not start with "0_1_".
            return nodes.Where(c => c.text == child).Any(c => nodes.Any(p => p.text.Contains(parent) && c.path.StartsWith(p.path + "_")));
        }

        // a file through PutFile.aspx (the upload iframe, posted back with its hidden fields): returns its name in the temp folder
        static string Upload(string content)
        {
            // The boundary only has to be absent from the posted content. The multipart body below
            // is built by hand around it.
            const string b = "h10boundary";
            // A separate Site instance from the one the calling test uses for its own pages.
            var site = new Site();
            // Every hidden input of the upload page is echoed back as its own form part, decoded
            // from HTML, so the postback carries the page's own state. The file part and the
            // uploadFacade button part follow it.
            string body = string.Concat(Regex.Matches(site.Get("PutFile.aspx"), "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*?value=\"([^\"]*)\"").Cast<Match>()
                .Select(m => "--" + b + "\r\nContent-Disposition: form-data; name=\"" + m.Groups[1].Value + "\"\r\n\r\n" + System.Net.WebUtility.HtmlDecode(m.Groups[2].Value) + "\r\n"))
                + "--" + b + "\r\nContent-Disposition: form-data; name=\"uploadControl\"; filename=\"policy.xml\"\r\nContent-Type: text/xml\r\n\r\n"
                + content + "\r\n--" + b + "\r\nContent-Disposition: form-data; name=\"uploadFacade\"\r\n\r\nUpload\r\n--" + b + "--\r\n";
            // The multipart body is sent raw with the boundary declared in the content type.
            string page = site.Send("PutFile.aspx", body, "multipart/form-data; boundary=" + b);
            // Yields the uploaded file's temp name. It is an empty string when the label is
            // missing, and a later save then carries an empty file name.
            return Regex.Match(page, "<span id=\"uploadLabel\">([^<]+)</span>").Groups[1].Value;
        }

        static string PolicyXml(string marker)
        {
            // The marker becomes a SELECTION NAME, so a later download can show which upload the
            // server kept, as in NAME="second".
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<ESET><SECTION ID=\"1000103\"><SETTINGS><SELECTION NAME=\"" + marker + "\" VALUE=\"1\"/></SETTINGS></SECTION></ESET>";
        }

        // the machine's checkbox in an assignment iframe row (hidden guid cell, then the shown name)
        static string CheckBox(string page, string shown)
        {
            // Regex.Escape makes the dots in machine names match literally. The name returned is
            // the checkbox's form field, which is posted both as the event target and with the
            // value "on". The result is an empty string when no row shows that name.
            return Regex.Match(page, "name=\"([^\"]+)\"[^>]*/></td><td class=\"ui-helper-hidden\">[^<]*</td><td>" + Regex.Escape(shown) + "</td>").Groups[1].Value;
        }

        static string Requested(int server, string clientName)
        {
            // The ?? "" turns a missing row or a null column into an empty string, so
            // DoesNotContain checks still run before the first refresh.
            return Scalar("SELECT requested_policy_name FROM solveren.ClientData WHERE ERAServerID = " + server + " AND client_name = '" + clientName + "'") ?? "";
        }

        [Fact]
        public void TreeShowsEachServersPoliciesAndAPolicysProperties()
        {
            var (v7, v5) = Site.EnsureServers();
            var site = new Site();
            site.Get("Policy.aspx");
            // The v5 tree nests each policy under its parent policy, while the v7 tree groups
            // policies under the builtin and custom folders.
            Assert.True(Under(site.Page, "Server Policy (1.0.0000)(ERA5-SERVER)", "Default Upper Server Policy"));
            Assert.True(Under(site.Page, "Linux Workstations (1.0.0000)(ERA5-SERVER)", "Server Policy (1.0.0000)(ERA5-SERVER)"));
            Assert.True(Under(site.Page, "Antivirus - Balanced", "Builtin Policies"));
            Assert.True(Under(site.Page, "SOLVEREN Workstations", "Custom Policies"));
            // Exact child text with Contains on the parent also proves the custom policy is not
            // filed among the builtins.
            Assert.False(Under(site.Page, "SOLVEREN Workstations", "Builtin Policies"));

            string policy = PolicyId(v7, "SOLVEREN Workstations");
            // Seeds exactly one machine row for the policy, so the panel must report a count of 1.
            // The finally block removes it.
            ADOGateway.Execute("INSERT INTO solveren.PolicyMachine (policy_id, AgentGuid, MachineID) VALUES ('" + policy + "', '100000000000000002', 'ws-beta.workstations.root')");
            try
            {
                Select(site, policy, v7);
                // Cutting the page at the panel's id keeps the assertions to the properties panel
                // and off the tree. Substring throws if the panel is missing.
                string properties = site.Page.Substring(site.Page.IndexOf("id=\"upDataProperties\""));
                Assert.Contains("SOLVEREN Workstations", properties);
                Assert.Contains("Machines (1)", properties);

                // a second node, clicked on the page the first one returned: its own count, none of the first one's machines
                string second = PolicyId(v7, "Antivirus - Balanced");
                site.PostBack("", F("selectedNodePolicyId", second, "selectedNodeServerId", v7.ToString(), "loadProperties", ""));
                properties = site.Page.Substring(site.Page.IndexOf("id=\"upDataProperties\""));
                // The expected count is read from the database rather than fixed, because seeded
                // data may give this policy any number of machines.
                Assert.Contains("Machines (" + Scalar("SELECT count(*) FROM solveren.PolicyMachine WHERE policy_id = '" + second + "'") + ")", properties);
                Assert.DoesNotContain("ws-beta.workstations.root", properties);
            }
            finally
            {
                // Deletes by policy id, so any row the site added for this policy is removed as
                // well, not just the seeded one.
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE policy_id = '" + policy + "'");
            }
        }

        [Theory]
        [InlineData(11111, "ERA v5", "Server Policy (1.0.0000)", "actionBarNewV5 actionBarEditV5 actionBarAssignPolicy actionBarAssignPolicyGroup actionBarDisable actionBarDownload")]
        [InlineData(11111, "ERA v7", "SOLVEREN Workstations", "actionBarNewV6 actionBarEditV6 actionBarDelete actionBarAssignPolicy actionBarAssignPolicyGroup actionBarDisable actionBarDownload")]
        [InlineData(11111, "ERA v5", "dusp", "actionBarNewV5")]
        [InlineData(11111, "ERA v7", "eras", "actionBarNewV6")]
        [InlineData(22222, "ERA v7", "SOLVEREN Workstations", "")]
        public void ToolbarFollowsTheServersVersionAndTheAdministratorsRights(int session, string server, string node, string buttons)
        {
            // The return value is not needed here. Server looks each id up by name.
            Site.EnsureServers();
            int id = Server(server);
            // Session 11111 gets the buttons its rights allow. Session 22222 gets none, even on a
            // policy that shows seven buttons for 11111.
            var site = new Site(session);
            // The nodes "dusp" and "eras" are passed as they are instead of being looked up as
            // policy names. They yield only the New button of their server's version.
            Select(site, node == "dusp" || node == "eras" ? node : PolicyId(id, node), id);
            Assert.Equal(buttons, Buttons(site.Page));
        }

        [Fact]
        public void V5PolicyIsCreatedEditedDownloadedAndDeletedOnTheServer()
        {
            var (v7, v5) = Site.EnsureServers();
            // The name contains "&" so that HTML encoding is checked both in the tree and in the
            // edit dialog.
            string name = "Kaseya v5 & " + Stamp, parent = PolicyId(v5, "Server Policy (1.0.0000)"), id = null;
            // a policy file beside the site, named from the temp folder: not read
            string outside = System.IO.Path.Combine(Root, ".site", "outside-" + Stamp + ".xml"), outsideName = "../../../.." + outside;
            // Combined with the relative prefix, this gives a path that climbs out of the temp
            // folder to a file beside the site. Every save that names it must ignore it.
            System.IO.File.WriteAllText(outside, PolicyXml("outside"));
            var site = new Site();
            try
            {
                Select(site, parent, v5);
                site.PostBack("", F("actionBarNewV5", "New"));
                // Saving with the outside file as the upload name must create no policy, which the
                // Null check on the next line proves.
                site.PostBack("", F("modalNewNameV5", name, "uploadFileName", outsideName, "actionBarNewSaveV5", "Save"));
                Assert.Null(PolicyId(v5, name + " (1.0.0000)"));
                // The same form with a genuine uploaded file. The new policy gets the "
                // (1.0.0000)" suffix and is filed under the selected parent.
                site.PostBack("", F("modalNewNameV5", name, "uploadFileName", Upload(PolicyXml("first")), "actionBarNewSaveV5", "Save"));
                id = PolicyId(v5, name + " (1.0.0000)");
                Assert.NotNull(id);
                Assert.Equal("Server Policy (1.0.0000)(ERA5-SERVER)", Policy(id)["parent_policy"]);
                Assert.True(Under(site.Page, name + " (1.0.0000)(ERA5-SERVER)", "Server Policy (1.0.0000)(ERA5-SERVER)"));
                Assert.Contains(">" + System.Net.WebUtility.HtmlEncode(name) + " (1.0.0000)(ERA5-SERVER)</span>", site.Page);

                Select(site, id, v5);
                site.PostBack("", F("actionBarEditV5", "Edit"));
                Assert.Contains(">" + System.Net.WebUtility.HtmlEncode(name) + " (1.0.0000)</span>", site.Page);
                // Marking the new policy as default must move the "Default Clients Policy" flag
                // off the parent. The next two assertions check both rows.
                site.PostBack("", F("modalEditIsDefaultV5", "on", "uploadFileName", Upload(PolicyXml("second")), "actionBarEditSaveV5", "Save"));
                Assert.Equal("Default Clients Policy", Policy(id)["flags"].ToString());
                Assert.Equal("", Policy(parent)["flags"].ToString());

                // edited with the file beside the site: the download below still has the uploaded one
                Select(site, id, v5);
                site.PostBack("", F("actionBarEditV5", "Edit"));
                site.PostBack("", F("uploadFileName", outsideName, "actionBarEditSaveV5", "Save"));

                Select(site, id, v5);
                // The download must carry the second upload, so the later edit that named the
                // outside file changed nothing.
                site.PostBack("", F("actionBarDownload", "Download"));
                Assert.Contains("NAME=\"second\"", site.Page);
                Assert.EndsWith("</ESET>", site.Page);          // the file alone, without the page after it

                Select(site, id, v5);
                // The delete dialog's submit is posted directly, without first posting a button
                // that opens it.
                site.PostBack("", F("actionBarDeleteSubmit", "Delete"));
                Assert.Null(Policy(id));
                // Clearing id tells the finally block that no cleanup delete is needed.
                id = null;
            }
            finally
            {
                System.IO.File.Delete(outside);
                // Deletes the policy only if the test failed before its own delete.
                if (id != null) { Select(site, id, v5); site.PostBack("", F("actionBarDeleteSubmit", "Delete")); }
                // the seeded default clients policy again
                Select(site, parent, v5);
                site.PostBack("", F("actionBarEditV5", "Edit"));
                // Makes the parent the default again, since the test took the flag away from it.
                // The assertion after finally checks this held.
                site.PostBack("", F("modalEditIsDefaultV5", "on", "actionBarEditSaveV5", "Save"));
            }
            Assert.Equal("Default Clients Policy", Policy(parent)["flags"].ToString());
        }

        // the configuration editor's JSON-RPC as its script sends it through RPC_CALL.ashx: the reply
        static JObject Rpc(Site site, string method, object parameters)
        {
            // The request is a JSON-RPC 2.0 call with a fixed id of 1. The parameters are
            // converted from any object, including anonymous types.
            var request = new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("id", 1), new JProperty("method", method), new JProperty("params", JToken.FromObject(parameters)));
            // The reply is parsed as JSON. Callers read either "result" or "error" from it.
            return JObject.Parse(site.Send("configEngine/RPC_CALL.ashx", request.ToString(), "application/json"));
        }

        // the settings of the policy data that the editor page hands its script
        static JObject EditorSettings(Site site)
        {
            // The page embeds the data as a single-quoted script string. Unescape removes its
            // escapes before the data is sent back to the handler.
            string data = Regex.Unescape(Regex.Match(site.Page, "var policyDataParameter = '([^']*)';").Groups[1].Value);
            // On the new-policy page the variable is null, so the regex finds nothing and empty
            // data is sent. The test expects empty settings in that case.
            return (JObject)Rpc(site, "policyDataToSettings", new { data })["result"]["settings"];
        }

        [Fact]
        public void V7PolicyIsCreatedEditedDownloadedAndDeletedThroughTheEditor()
        {
            const string Endpoint = "solveren.local.products.endpoint";
            var (v7, v5) = Site.EnsureServers();
            // The name contains "&" and "/", so it must be encoded in the tree and passed intact
            // through the editor form.
            string name = "Kaseya v7 & 1/2 " + Stamp, id = null;
            var site = new Site();
            try
            {
                Select(site, "eras", v7);
                site.PostBack("", F("actionBarNewV6", "New"));
                // The editor is a separate page, fetched after New has been posted on the policy
                // page in the same session.
                site.Get("PolicyEditorERAv6.aspx");
                Assert.Contains("<h2>New Policy</h2>", site.Page);
                Assert.Contains("var policyDataParameter = null;", site.Page);
                // the editor's script: the products, no settings for no data, then the policy data of the settings typed in
                Assert.Contains("\"" + Endpoint + "\"", site.Send("configEngine/products.json", null, null));
                Assert.Empty(EditorSettings(site));
                // The handler, not the test, turns the settings into the opaque data string that
                // the save form carries.
                string data = (string)Rpc(site, "settingsToPolicyData", new { product = Endpoint, settings = new { realtime = true, scanProfile = "Smart scan" } })["result"]["data"];
                site.PostBack("", F("policyEditPolicyName", name, "policyEditPolicyPriority", "42", "policyEditPolicyProduct", Endpoint,
                    "policyEditPolicyData", data, "policyEditFinishSave", "Save"));
                id = PolicyId(v7, name);
                DataRow row = Policy(id);
                // Boxed values are compared element by element, so the priority column must come
                // back as the integer 42.
                Assert.Equal(new object[] { Endpoint, 42 }, new[] { row["product"], row["priority"] });
                // The server assigns the policy a 36-character identifier made of hexadecimal
                // digits and dashes.
                Assert.Matches("^[0-9a-f-]{36}$", row["policy_id"].ToString());
                // A v7 policy is filed under its product's node as well as under the custom
                // folder.
                Assert.True(Under(site.Page, name, "ESET Security Product for Windows"));
                Assert.True(Under(site.Page, name, "Custom Policies"));
                Assert.Contains(">" + System.Net.WebUtility.HtmlEncode(name) + "</span>", site.Page);

                // open it, change one setting, Save: the policy the plug-in reads back from the ERA server has the change
                Select(site, id, v7);
                site.PostBack("", F("actionBarEditV6", "Edit"));
                site.Get("PolicyEditorERAv6.aspx");
                Assert.Contains("var productParameter = '" + Endpoint + "';", site.Page);
                // The priority list preselects the saved value, which shows the editor reloads the
                // stored row.
                Assert.Contains("<option selected=\"selected\" value=\"42\">", site.Page);
                JObject settings = EditorSettings(site);
                Assert.True((bool)settings["realtime"]);
                settings["realtime"] = false;
                data = (string)Rpc(site, "settingsToPolicyData", new { product = Endpoint, settings })["result"]["data"];
                // -32601 is JSON-RPC's method-not-found code. An unknown method gets an error
                // reply, not a failed request.
                Assert.Equal(-32601, (int)Rpc(site, "noSuchMethod", new { })["error"]["code"]);
                site.PostBack("", F("policyEditPolicyName", name + " b", "policyEditPolicyPriority", "7", "policyEditPolicyProduct", Endpoint,
                    "policyEditPolicyData", data, "policyEditFinishSave", "Save"));
                row = Policy(id);
                // The rename and the new priority go to the same row, found by the same ID.
                Assert.Equal(new object[] { name + " b", 7 }, new[] { row["Name"], row["priority"] });
                Select(site, id, v7);
                site.PostBack("", F("actionBarEditV6", "Edit"));
                site.Get("PolicyEditorERAv6.aspx");
                // Reopening the editor shows the saved change. The compact JSON fixes the key
                // order that comes back: realtime first, then scanProfile.
                Assert.Equal("{\"realtime\":false,\"scanProfile\":\"Smart scan\"}", EditorSettings(site).ToString(Newtonsoft.Json.Formatting.None));

                Select(site, id, v7);
                site.PostBack("", F("actionBarDownload", "Download"));
                Assert.Contains("\"name\":\"" + name + " b\"", site.Page);
                // The downloaded JSON holds the renamed policy and exactly the data column stored
                // in the row.
                Assert.Contains("\"data\":\"" + row["data"] + "\"", site.Page);

                // the second administrator, without the right to delete, submits the delete dialog: the policy stays
                var other = new Site(22222);
                Select(other, id, v7);
                other.PostBack("", F("actionBarDeleteSubmit", "Delete"));
                // A row that is still present shows the rights check happens on the server, not
                // just by hiding the button.
                Assert.NotNull(Policy(id));

                Select(site, id, v7);
                site.PostBack("", F("actionBarDeleteSubmit", "Delete"));
                Assert.Null(Policy(id));
                id = null;
            }
            finally
            {
                // As in the v5 test, the cleanup delete runs only when the test stopped before its
                // own delete.
                if (id != null) { Select(site, id, v7); site.PostBack("", F("actionBarDeleteSubmit", "Delete")); }
            }
        }

        [Theory]
        [InlineData("", "solveren.local.products.endpoint", "bmV3", "You must specify a name for this policy.")]
        [InlineData("Renamed", "", "bmV3", "Unable to read policy data.")]
        [InlineData("Renamed", "solveren.local.products.endpoint", "", "Unable to read policy data.")]
        public void EditorRefusesAPolicyWithoutNameProductOrData(string name, string product, string data, string message)
        {
            var (v7, v5) = Site.EnsureServers();
            string id = PolicyId(v7, "SOLVEREN Workstations");
            var site = new Site();
            Select(site, id, v7);
            site.PostBack("", F("actionBarEditV6", "Edit"));
            // No priority is posted in this test, so each case fails on its missing field alone.
            site.Get("PolicyEditorERAv6.aspx");   // a policy from the server has no priority yet
            Assert.Contains("<h2>Edit Policy</h2>", site.Page);
            site.PostBack("", F("policyEditPolicyName", name, "policyEditPolicyProduct", product, "policyEditPolicyData", data, "policyEditFinishSave", "Save"));
            // Each case leaves exactly one of name, product or data empty and expects that field's
            // own message.
            Assert.Contains("<span id=\"policyEditMessages\">" + message + "</span>", site.Page);
            // A refused save must leave the stored name untouched.
            Assert.Equal("SOLVEREN Workstations", Policy(id)["Name"]);
        }

        [Fact]
        public void DisabledPolicyStaysDisabledAcrossRefreshes()
        {
            var (v7, v5) = Site.EnsureServers();
            string id = PolicyId(v7, "Linux - Balanced");
            var site = new Site();
            try
            {
                Select(site, id, v7);
                site.PostBack("", F("actionBarDisable", "Disable"));
                // The database flag changes as soon as Disable is posted.
                Assert.Equal("0", Policy(id)["enabled"].ToString());
                // A refresh from the servers must not enable the policy again.
                Site.Refresh();
                Assert.Equal("0", Policy(id)["enabled"].ToString());
                Select(site, id, v7);
                // The toolbar follows the flag: Enable is offered and Disable is not.
                Assert.Contains("actionBarEnable", Buttons(site.Page));
                Assert.DoesNotContain("actionBarDisable", Buttons(site.Page));
            }
            finally
            {
                Select(site, id, v7);
                site.PostBack("", F("actionBarEnable", "Enable"));
            }
            // Checked after finally, so it confirms the cleanup re-enabled the policy.
            Assert.Equal("1", Policy(id)["enabled"].ToString());
        }

        [Theory]
        [InlineData("ERA v7", "Antivirus - Balanced", "100000000000000002", "ws-beta.workstations.root", "WS-BETA")]
        [InlineData("ERA v5", "Linux Workstations (1.0.0000)", "100000000000000003", "srv-gamma.servers.root", "SRV-GAMMA")]
        public void PolicyAssignedToAnAgentReachesTheServerOnTheNextRefresh(string server, string policy, string agent, string machine, string client)
        {
            Site.EnsureServers();
            int era = Server(server);
            string id = PolicyId(era, policy);
            var site = new Site();
            try
            {
                Select(site, id, era);
                site.PostBack("", F("actionBarAssignPolicy", "Assign Machines"));
                // Assign Machines must be posted first. The iframe page opened next lists the
                // machines for the selected policy.
                site.Get("PolicyAssignment.aspx");
                string box = CheckBox(site.Page, machine);
                // Ticking a box posts back with the checkbox as the event target, so the choice is
                // held before the main page's Save.
                site.PostBack(box, F(box, "on"));
                Select(site, id, era);
                // Save posts back asynchronously (the tree outside the panel keeps its nodes), and only the properties panel comes back
                Assert.Matches(@"_updateControls\(\[[^\]]*\], \['actionBarAssignPolicySave','actionBarAssignPolicyGroupSave'\]", site.Page);
                // The ScriptManager field names the panel and its trigger, and __ASYNCPOST marks
                // this as a partial postback. The reply is then the delta that contains the panel.
                site.PostBack("", F("ScriptManager1", "upDataProperties|actionBarAssignPolicySave", "__ASYNCPOST", "true", "actionBarAssignPolicySave", "Save"));
                // Only the part of the delta after the properties panel marker is searched.
                Assert.Contains(machine, site.Page.Substring(site.Page.IndexOf("|updatePanel|upDataProperties|")));
                Assert.Equal(machine, Scalar("SELECT MachineID FROM solveren.PolicyMachine WHERE policy_id = '" + id + "'"));
                // Saving only marks the agent as pending. The requested policy on the server stays
                // unchanged until a refresh.
                Assert.Equal("True", Scalar("SELECT pending_policy FROM solveren.ClientMetaData WHERE agentGuid = " + agent));
                Assert.DoesNotContain(policy, Requested(era, client));

                Site.Refresh();
                // The refresh delivers the assignment and clears the pending mark.
                Assert.Contains(policy, Requested(era, client));
                Assert.Equal("False", Scalar("SELECT pending_policy FROM solveren.ClientMetaData WHERE agentGuid = " + agent));
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE policy_id = '" + id + "'");
                // Setting pending back to 1 lets the following refresh push the now empty
                // assignment to the server, which the last assertion checks.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid = " + agent);
                Site.Refresh();
            }
            Assert.DoesNotContain(policy, Requested(era, client));
        }

        [Fact]
        public void SelectAllAndShowAssignedOnlyPickTheAgentsToSave()
        {
            var (v7, v5) = Site.EnsureServers();
            string id = PolicyId(v7, "Linux - Balanced");
            var site = new Site();
            try
            {
                Select(site, id, v7);
                site.PostBack("", F("actionBarAssignPolicy", "Assign Machines"));
                site.Get("PolicyAssignment.aspx");
                const string all = "assignmentSelectorGV$ctl01$selectAllAgents";
                // Select all ticks every agent row. The two row checkboxes are read from the page
                // this returns.
                site.PostBack(all, F(all, "on"));
                string alpha = CheckBox(site.Page, "ws-alpha.workstations.root"), beta = CheckBox(site.Page, "ws-beta.workstations.root");
                // The filter shows only ticked agents, so alpha must still be listed.
                site.PostBack("filterbyAssigned", F("filterbyAssigned", "on", all, "on", alpha, "on", beta, "on"));
                Assert.Contains("ws-alpha.workstations.root", site.Page);
                // unticked while only the assigned are shown: the row goes
                site.PostBack(alpha, F("filterbyAssigned", "on", all, "on", beta, "on"));
                Assert.DoesNotContain("ws-alpha.workstations.root", site.Page);
                Assert.Contains("ws-beta.workstations.root", site.Page);

                Select(site, id, v7);
                site.PostBack("", F("actionBarAssignPolicySave", "Save"));
                // Only beta stayed ticked, so the save must store exactly one machine row.
                Assert.Equal("ws-beta.workstations.root", Scalar("SELECT string_agg(MachineID, ',') FROM solveren.PolicyMachine WHERE policy_id = '" + id + "'"));
            }
            finally
            {
                // nothing was refreshed: the servers still hold what they held
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE policy_id = '" + id + "'");
                // Clears the pending marks the save set on the two agents, without a refresh,
                // since the servers were never sent anything.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 0 WHERE agentGuid IN (100000000000000001, 100000000000000002)");
            }
        }

        [Fact]
        public void PolicyAssignedToAMachineGroupReachesItsAgentsOnTheNextRefresh()
        {
            var (v7, v5) = Site.EnsureServers();
            string id = PolicyId(v7, "Antivirus - Balanced");
            var site = new Site();
            try
            {
                Select(site, id, v7);
                site.PostBack("", F("actionBarAssignPolicyGroup", "Assign Groups"));
                site.Get("PolicyAssignmentGroup.aspx");
                // Same row layout as the machine list, but it matches the group name without
                // escaping.
                string box = Regex.Match(site.Page, "name=\"([^\"]+)\"[^>]*/></td><td class=\"ui-helper-hidden\">[^<]*</td><td>workstations.root</td>").Groups[1].Value;
                site.PostBack(box, F(box, "on"));
                Select(site, id, v7);
                site.PostBack("", F("actionBarAssignPolicyGroupSave", "Save"));
                // GroupName is cast to text for string_agg. A single value proves one group row
                // was stored.
                Assert.Equal("200000000000000002", Scalar("SELECT string_agg(GroupName::text, ',') FROM solveren.PolicyMachineGroup WHERE policy_id = '" + id + "'"));
                Assert.Contains("Groups (1)", site.Page);
                // Save posted again once the dialog's choice is saved: the assignment stays
                Select(site, id, v7);
                site.PostBack("", F("actionBarAssignPolicyGroupSave", "Save"));
                // The repeated Save must not add a second group row.
                Assert.Equal("200000000000000002", Scalar("SELECT string_agg(GroupName::text, ',') FROM solveren.PolicyMachineGroup WHERE policy_id = '" + id + "'"));

                Site.Refresh();
                // After the refresh, every agent in the group has the policy requested.
                Assert.Contains("Antivirus - Balanced", Requested(v7, "WS-ALPHA"));
                Assert.Contains("Antivirus - Balanced", Requested(v7, "WS-BETA"));
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachineGroup WHERE policy_id = '" + id + "'");
                // Marks both agents pending so the following refresh sends them the removed
                // assignment.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid IN (100000000000000001, 100000000000000002)");
                Site.Refresh();
            }
        }

        [Fact]
        public void HandlersRefuseWhatIsNotTheirs()
        {
            // GetFile serves the temp folder only
            string outside = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("../../../../../../etc/passwd"));
            // The file name is passed base64-encoded. A relative path that climbs out of the temp
            // folder must not return the file's contents.
            Assert.DoesNotContain("root:", new Site().Get("GetFile.aspx?fileName=" + outside));
            // the configuration editor's calls need an editor opened in this session
            Assert.Equal("Unable to determine ERA Server ID.", new Site().Send("configEngine/RPC_CALL.ashx", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"getProducts\"}", "application/json"));
        }
    }
}
