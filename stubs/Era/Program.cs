// Stand-in for an ESET ERA server (ERA 5 / ESMC 6-7), one process per server.
// mono EraServer.exe --port 2223 --version 7.2.0 --seed seed-v7.json
// Listens on 127.0.0.1:port. Each connection carries newline-delimited JSON: one request line {"<name>": {<properties>}},
// one reply line. Names starting with "G1." are ERA 5 calls of the eraapi shim (G1Handler); all others are ServerApi
// (ERA 6/7) requests (G2Handler). The state is the seed JObject, kept in memory and changed under one lock.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Program
{
    public static string Version = "7.2.0";
    static readonly object Gate = new object();
    static JObject seed = new JObject();

    static int Main(string[] args)
    {
        int port = 2223;
        string seedFile = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--version": Version = args[i + 1]; break;
                case "--seed": seedFile = args[i + 1]; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        if (seedFile != null)
            seed = LoadSeed(File.ReadAllText(seedFile));

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("EraServer {0} listening on 127.0.0.1:{1}", Version, port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    // "now", "now-2h", "now+30d" (s, m, h, d) anywhere in the seed become UTC "yyyy-MM-dd HH:mm:ss"
    public static JObject LoadSeed(string text)
    {
        var root = JObject.Parse(text);
        var rx = new Regex(@"^now(?:([+-])(\d+)([smhd]))?$");
        foreach (var v in root.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
        {
            var m = rx.Match((string)v.Value);
            if (!m.Success) continue;
            DateTime t = DateTime.UtcNow;
            if (m.Groups[1].Success)
            {
                double n = double.Parse(m.Groups[2].Value) * (m.Groups[1].Value == "-" ? -1 : 1);
                switch (m.Groups[3].Value)
                {
                    case "s": t = t.AddSeconds(n); break;
                    case "m": t = t.AddMinutes(n); break;
                    case "h": t = t.AddHours(n); break;
                    default: t = t.AddDays(n); break;
                }
            }
            v.Value = Stamp(t);
        }
        return root;
    }

    public static string Stamp(DateTime utc)
    {
        return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static JObject Error(string type, string message)
    {
        return new JObject(new JProperty("Error", new JObject(new JProperty("message", message), new JProperty("type", type))));
    }

    static void Serve(TcpClient client)
    {
        var session = new G2Session();
        try
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    JObject reply;
                    try
                    {
                        var request = JObject.Parse(line);
                        var first = request.Properties().FirstOrDefault();
                        if (first == null || request.Count != 1)
                        {
                            reply = Error("RpcMessageException", "request must have exactly one top-level name");
                        }
                        else
                        {
                            var props = first.Value as JObject ?? new JObject();
                            lock (Gate)
                            {
                                reply = first.Name.StartsWith("G1.")
                                    ? G1Handler.Handle(seed, first.Name, props)
                                    : G2Handler.Handle(seed, session, first.Name, props);
                            }
                        }
                    }
                    catch (JsonException ex)
                    {
                        reply = Error("RpcMessageException", "malformed JSON: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        reply = Error(ex.GetType().Name, ex.Message);
                    }
                    writer.WriteLine((reply ?? new JObject()).ToString(Formatting.None));
                    if (session.Close)
                        break;
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
}
