using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Xunit;

// every test class shares the one site, database and ERA stand-ins: run them one after the other
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // a browser on the running site (start.sh, SOLVEREN_SITE) signed in as a seeded Kaseya session
    // (11111 = master administrator, 22222 = second administrator): GET a page, then post it back with its ViewState.
    public class Site
    {
        /// <summary>
        /// The trailing slash is trimmed because Send appends "/SOLVEREN/".
        /// </summary>
        public static readonly string Url = (Environment.GetEnvironmentVariable("SOLVEREN_SITE") ?? "http://127.0.0.1:8080").TrimEnd('/');

        static Site()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KASEYA_DB")))
                Environment.SetEnvironmentVariable("KASEYA_DB", "Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=ksubscribers;Password=ksubscribers");
        }

        /// <summary>
        /// A value that is not a number makes int.Parse throw.
        /// </summary>
        public static readonly int Era7Port = int.Parse(Environment.GetEnvironmentVariable("ERA7_PORT") ?? "2223");
        public static readonly int Era5Port = int.Parse(Environment.GetEnvironmentVariable("ERA5_PORT") ?? "2226");

        // the repository's root, the folder of Security.sln
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // With no Security.sln above, GetDirectoryName eventually returns null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "Security.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return root;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick one. The listener is stopped before returning, so the
            // port is free only until something else takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // an ERA stand-in of the test's own (EraServer.exe --version, seed-v5.json for 5.x, else seed-v7.json) on a free loopback port, once it listens
        public static Process StartEra(string version, out int port)
        {
            port = FreePort();
            string exe = Environment.GetEnvironmentVariable("ERA_SERVER_EXE") ?? Path.Combine(Root, "stubs", "Era", "bin", "Debug", "net48", "EraServer.exe");
            // Any version starting with "5" gets the v5 seed.
            string seed = Path.Combine(Root, "stubs", "Era", version.StartsWith("5") ? "seed-v5.json" : "seed-v7.json");
            var server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --port {port} --version {version} --seed \"{seed}\"") { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                // A successful connect ends the loop. After 300 failed tries, about 30 s, the
                // SocketException is thrown to the caller.
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 300) { Thread.Sleep(100); }
            }
            return server;
        }

        // the two ERA stand-ins of the site as servers of partition 1 ("ERA v7", "ERA v5"), refreshed once: returns their ids
        public static (int v7, int v5) EnsureServers()
        {
            int v7 = ServerId("ERA v7", Era7Port, 7), v5 = ServerId("ERA v5", Era5Port, 5);
            // The refresh runs only while ClientData is empty for all servers.
            if (ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.ClientData") == "0")
                Refresh();
            return (v7, v5);
        }

        static int ServerId(string name, int port, int version)
        {
            string id = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.ERAServer WHERE Name = '" + name + "'");
            if (id == null)
            {
                ADOGateway.Execute("INSERT INTO solveren.ERAServer (Name, Address, Port, Username, Password, Version, RefreshInterval, PartitionID) VALUES ('"
                    + name + "', '127.0.0.1', " + port + ", 'Administrator', '" + Crypto.encryptString("Secret-1", "XXXXXXXX") + "', " + version + ", 60, '1')");
                id = ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.ERAServer WHERE Name = '" + name + "'");
            }
            return int.Parse(id);
        }

        // a data refresh of every server, as Kaseya's scheduler runs it, once a refresh still running has ended
        // (its lock is cleared after 30 s: a refresh cut off by a restart of the site leaves it behind)
        public static void Refresh()
        {
            // This waits at most 60 × 500 ms = 30 s for a running refresh. It then clears the lock
            // and LastRefresh on every server regardless, so a lock left behind cannot block the
            // refresh.
            for (int i = 0; i < 60 && ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.ERAServer WHERE RefreshInProgress = 1") != "0"; i++)
                Thread.Sleep(500);
            ADOGateway.Execute("UPDATE solveren.ERAServer SET LastRefresh = NULL, RefreshInProgress = NULL");
            new Site().Get("services/SVC_RefreshData.ashx");
        }

        readonly CookieContainer cookies = new CookieContainer();
        public string Page { get; private set; }
        string path;

        public Site(int sessionId = 11111)
        {
            // Path "/" sends the session with every request to the site's host.
            cookies.Add(new Cookie("sessionId", sessionId.ToString(), "/", new Uri(Url).Host));
        }

        public HttpStatusCode Status { get; private set; }

        // form fields from name, value pairs: F("name1", "value1", "name2", "value2")
        public static Dictionary<string, string> F(params string[] kv)
        {
            var d = new Dictionary<string, string>();
            // Duplicate names keep the last value, and an odd count throws at the missing value.
            for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d;
        }

        // GET /SOLVEREN/<path>
        public string Get(string path)
        {
            this.path = path;
            return Page = Send(path, null, null);
        }

        // posts the current page back: its hidden and given fields, with eventTarget as __EVENTTARGET (or a button name=value in fields)
        public string PostBack(string eventTarget = "", IDictionary<string, string> fields = null, string eventArgument = "")
        {
            var form = new Dictionary<string, string>();
            // Only hidden inputs written with type before name and in double quotes are picked up.
            // Their values are HTML-decoded here and URL-encoded again when sent.
            foreach (Match m in Regex.Matches(Page, "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*?value=\"([^\"]*)\""))
                form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            // These are set after the hidden fields so they replace the page's own values, and the
            // given fields come last and win over both.
            form["__EVENTTARGET"] = eventTarget;
            form["__EVENTARGUMENT"] = eventArgument;
            if (fields != null)
                foreach (var f in fields) form[f.Key] = f.Value;
            // A null value is sent as empty.
            string body = string.Join("&", form.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value ?? "")));
            return Page = Send(path, body, "application/x-www-form-urlencoded");
        }

        // raw request, e.g. a page method (application/json) or a handler
        public string Send(string path, string body, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + "/SOLVEREN/" + path);
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = true;
            // 300000 ms is five minutes, enough for the refresh handler.
            request.Timeout = 300000;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.Method = "POST";
                request.ContentType = contentType;
                using (var s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            // An error status still returns its body and sets Status. A WebException without a
            // response, such as a refused connection or a timeout, is thrown.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Status changes only here, so a request that throws leaves the previous value.
                Status = response.StatusCode;
                return reader.ReadToEnd();
            }
        }
    }
}
