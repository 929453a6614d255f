/*
 * Opens each listed page and handler of the plug-in on the running site through Site, then drives
 * the debug log grid through postbacks. The grid test adds its own log rows and access entry and
 * removes them afterwards.
 */
using System.Net;
using Kaseya.DataAccess.ADO;
using Xunit;

namespace Security.Tests
{
    // the plug-in's markup on the running site, as the seeded master administrator: every page and handler opens,
    // and a page posts back through its ViewState to its handler.
    public class SiteTests
    {
        [Theory]
        [InlineData("AuditLog.aspx"), InlineData("ConfigurationUploader.aspx"), InlineData("Dashboard.aspx"), InlineData("DebugLog.aspx")]
        [InlineData("DeploymentPackage.aspx"), InlineData("ERAS.aspx"), InlineData("Endpoint.aspx")]
        [InlineData("Notification.aspx"), InlineData("NotificationAssignment.aspx"), InlineData("NotificationEditor.aspx")]
        [InlineData("PluginOptions.aspx"), InlineData("Policy.aspx"), InlineData("PolicyAssignment.aspx"), InlineData("PolicyAssignmentGroup.aspx")]
        [InlineData("PolicyEditorERAv6.aspx"), InlineData("PolicyEditorERAv6_iframe.aspx"), InlineData("PutFile.aspx")]
        [InlineData("Scan.aspx"), InlineData("Task.aspx"), InlineData("Threat.aspx")]
        [InlineData("configEngine/RPC_CALL.ashx"), InlineData("services/SVC_RefreshData.ashx")]
        public void PageOpensWithoutServerError(string path)
        {
            var site = new Site();
            string body = site.Get(path);

            // On failure the message gives the status code and up to the first 2000 characters of
            // the body.
            Assert.True(site.Status == HttpStatusCode.OK, path + " answered " + (int)site.Status + ": " + body.Substring(0, System.Math.Min(body.Length, 2000)));
            // Pages must render a form and the configuration handler must give its fixed answer;
            // the refresh handler only needs the 200 status.
            if (path.EndsWith(".aspx"))
                Assert.Contains("<form", body);
            else if (path.StartsWith("configEngine"))
                Assert.Equal("Unable to determine ERA Server ID.", body); // no policy editor in this session
        }

        [Fact]
        public void DebugLogPagesThroughItsViewState()
        {
            // 60 newest entries: page 1 shows the 50 newest, the grid's page 2 (a postback) the 10 older ones
            ADOGateway.Execute("INSERT INTO solveren.PluginLog (Date, Message) SELECT timezone('utc', now()) + interval '1 day' + g * interval '1 second', "
                + "'site-test ' || lpad(g::text, 2, '0') FROM generate_series(0, 59) g");
            // The finally block removes the added log rows and the access entry even when an
            // assertion fails, so later runs start without them.
            try
            {
                var site = new Site();
                // The rows are dated a day ahead, so they are the newest; zero-padded numbers put
                // 59 down to 10 on the first page of fifty.
                string first = site.Get("DebugLog.aspx");
                Assert.Contains("<td>site-test 59</td>", first);
                Assert.Contains("<td>site-test 10</td>", first);
                Assert.DoesNotContain("<td>site-test 09</td>", first);

                // Posts the page's hidden fields back with the grid as event target and 'Page$2'
                // as argument, which shows entries 09 down to 00.
                string second = site.PostBack("pluginLog", null, "Page$2");
                Assert.Equal(HttpStatusCode.OK, site.Status);
                Assert.Contains("<td>site-test 09</td>", second);
                Assert.Contains("<td>site-test 00</td>", second);
                Assert.DoesNotContain("<td>site-test 10</td>", second);

                // without the right (1380305) the grid turns to no other page
                ADOGateway.Execute("INSERT INTO dbo.funcaccess (id, admingroupid) VALUES (1380305, 2)");
                // With the access row for id 1380305 and group 2 present, the postback returns the
                // denial text in place of the grid.
                string denied = site.PostBack("pluginLog", null, "Page$1");
                Assert.StartsWith("Access Deined", denied);
                Assert.DoesNotContain("<td>site-test 59</td>", denied);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM dbo.funcaccess WHERE id = 1380305 AND admingroupid = 2");
                ADOGateway.Execute("DELETE FROM solveren.PluginLog WHERE Message LIKE 'site-test %'");
            }
        }
    }
}
