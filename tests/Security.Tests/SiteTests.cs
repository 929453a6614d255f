using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Kaseya.DataAccess.ADO;
using Xunit;

namespace Security.Tests
{
    // the running site (start.sh, SOLVEREN_SITE) as the seeded master administrator (Kaseya session 11111):
    // every page and handler of the plug-in opens, and a page posts back through its ViewState to its handler.
    public class SiteTests
    {
        static readonly string Site = (Environment.GetEnvironmentVariable("SOLVEREN_SITE") ?? "http://127.0.0.1:8080").TrimEnd('/');

        static SiteTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KASEYA_DB")))
                Environment.SetEnvironmentVariable("KASEYA_DB", "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=ksubscribers;Password=ksubscribers");
        }

        readonly CookieContainer cookies = new CookieContainer();

        public SiteTests()
        {
            cookies.Add(new Cookie("sessionId", "11111", "/", new Uri(Site).Host));
        }

        HttpStatusCode Send(string path, string form, out string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Site + "/SOLVEREN/" + path);
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = false;
            if (form != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (var s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                body = reader.ReadToEnd();
                return response.StatusCode;
            }
        }

        [Theory]
        [InlineData("AuditLog.aspx"), InlineData("ConfigurationUploader.aspx"), InlineData("Dashboard.aspx"), InlineData("DebugLog.aspx")]
        [InlineData("DeploymentPackage.aspx"), InlineData("ERAS.aspx"), InlineData("Endpoint.aspx"), InlineData("GetFile.aspx")]
        [InlineData("Notification.aspx"), InlineData("NotificationAssignment.aspx"), InlineData("NotificationEditor.aspx")]
        [InlineData("PluginOptions.aspx"), InlineData("Policy.aspx"), InlineData("PolicyAssignment.aspx"), InlineData("PolicyAssignmentGroup.aspx")]
        [InlineData("PolicyEditorERAv6.aspx"), InlineData("PolicyEditorERAv6_iframe.aspx"), InlineData("PutFile.aspx")]
        [InlineData("Scan.aspx"), InlineData("Task.aspx"), InlineData("Threat.aspx")]
        [InlineData("configEngine/RPC_CALL.ashx"), InlineData("services/SVC_RefreshData.ashx")]
        public void PageOpensWithoutServerError(string path)
        {
            string body;
            HttpStatusCode status = Send(path, null, out body);

            Assert.True(status == HttpStatusCode.OK, path + " answered " + (int)status + ": " + body.Substring(0, Math.Min(body.Length, 2000)));
            if (path.EndsWith(".aspx"))
                Assert.Contains("<form", body);
            else if (path.StartsWith("configEngine"))
                Assert.Equal("Unable to determine ERA Server ID.", body); // no policy editor session
        }

        [Fact]
        public void DashboardPostBackCreatesDashboard()
        {
            string name = "site-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string page;
            Assert.Equal(HttpStatusCode.OK, Send("Dashboard.aspx", null, out page));
            Assert.DoesNotContain(name, page);

            string form = "__VIEWSTATE=" + Uri.EscapeDataString(Field(page, "__VIEWSTATE"))
                + "&__EVENTVALIDATION=" + Uri.EscapeDataString(Field(page, "__EVENTVALIDATION"))
                + "&modalDashboardName=" + name + "&actionBarDashboardNew=Create";
            try
            {
                Assert.Equal(HttpStatusCode.OK, Send("Dashboard.aspx", form, out page));
                // the new dashboard is the selected item of the dashboard list, its four positions show
                Assert.Matches("<option selected=\"selected\" value=\"\\d+\">" + name + "</option>", page);
                Assert.Contains("dashPartAdd4", page);
            }
            finally
            {
                ADOGateway.Execute("DELETE FROM solveren.Dashboard WHERE Name = '" + name + "'");
            }
        }

        static string Field(string page, string name)
        {
            Match m = Regex.Match(page, "id=\"" + name + "\" value=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
        }
    }
}
