// Stand-in for an ESET ERA 5 server: answers the calls of the eraapi.dll stand-in (stubs/Era/native/eraapi.c), one
// request {"G1.<eraapi function>": {...}} per line, reply {"error": <code>, "message": "...", ...}; codes as eraapi.c
// (0 success, 2003 wrong user or password, 2004 invalid parameter, 2005 no such object, 2007 invalid licence file).
// State (seed-v5.json): "users", "server_name", "password_key", "tables" (client, threat, scan, task_details: "columns"
// and "rows", a row an object keyed by column, absent cells are ""), "policies" (parent_id 0 = root, 1 = the Default
// Upper Server Policy), "groups", "licenses". Queries filter, sort, skip and limit the rows; policies, assignments,
// deleted clients, tasks (one task_details row per target client) and added licences change the state.
// Licence files: <ESETLicense><CustomerName/><ProductName/><ProductId/><UserCount/><ExpirationDate>yyyy-MM-dd
// </ExpirationDate><LicenseId/><DistributorGuid/></ESETLicense>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// Handle strips an optional "G1." prefix, picks the handler for the call and passes it the seed
/// object. Every handler reads that object, and the policy, client, licence and task calls change
/// it in place, so later calls see the changes of earlier ones. A handler refuses a call by
/// throwing G1Exception, which Handle turns into an error reply carrying that code and message.
/// Query replies go through Select, which checks every named column against the table, and then
/// TableReply, which writes each row as an array of strings in the order of the requested columns.
/// </summary>
static class G1Handler
{
    const int Success = 0, LoginFailed = 2003, InvalidParameter = 2004, NotFound = 2005, InvalidLicense = 2007;
    const int UpperServerPolicy = 1;
    static readonly string[] PolicyColumns = { "id", "name", "parent_policy", "primary_server", "from_server", "description", "flags", "clients", "rules", "override_any_child", "down_replicable" };
    static readonly string[] GroupColumns = { "id", "name", "description", "parent_id", "parent_name", "type", "clients" };

    class G1Exception : Exception
    {
        public readonly int Code;
        public G1Exception(int code, string message) : base(message) { Code = code; }
    }

    public static JObject Handle(JObject seed, string name, JObject props)
    {
        try
        {
            switch (name.StartsWith("G1.") ? name.Substring(3) : name)
            {
                case "era_Connect": return Connect(seed, props);
                case "era_GetCount": return Ok(new JProperty("count", Select(seed, props, out _).Count));
                case "era_OpenQuery": return OpenQuery(seed, props);
                case "era_GetColumnsInfo": return ColumnsInfo(seed, props);
                case "era_OpenGroupQuery": return Groups(seed, props);
                case "era_OpenPolicyQuery": return Policies(seed, props);
                case "era_Policy_create": return CreatePolicy(seed, props);
                case "era_Policy_update": return UpdatePolicy(seed, props);
                case "era_Policy_delete": return DeletePolicy(seed, props);
                case "era_Policy_assign": return AssignPolicy(seed, props);
                case "era_Client_delete": return DeleteClients(seed, props);
                case "era_GetData": return GetData(seed, props);
                case "era_GetLicenseInfo": return LicenseInfo(seed);
                case "era_AddLicense": return AddLicense(seed, props);
                case "era_EncryptPassword": return EncryptPassword(seed, props);
                case "era_Task_scan": return CreateTask(seed, props, "on_demand_scan", ScanDetails(props));
                case "era_Task_update": return CreateTask(seed, props, "update_now", UpdateDetails(props));
                default: throw new G1Exception(InvalidParameter, "Unknown call " + name + ".");
            }
        }
        catch (G1Exception ex)
        {
            return new JObject(new JProperty("error", ex.Code), new JProperty("message", ex.Message));
        }
    }

    static JObject Ok(params JProperty[] properties)
    {
        var reply = new JObject(new JProperty("error", Success));
        foreach (var p in properties)
            reply.Add(p);
        return reply;
    }

    static string Text(JToken token) => token == null || token.Type == JTokenType.Null ? "" : token.ToString();

    static string ServerName(JObject seed) => Text(seed["server_name"]);

    static JObject Connect(JObject seed, JObject props)
    {
        bool known = (seed["users"] as JArray ?? new JArray()).Any(u => Text(u["name"]).Equals(Text(props["user"]), StringComparison.OrdinalIgnoreCase)
            && Text(u["password"]) == Text(props["password"]));
        if (!known)
            throw new G1Exception(LoginFailed, "Invalid user name or password.");
        return Ok(new JProperty("server_name", ServerName(seed)), new JProperty("version", Program.Version));
    }

    // ---- tables ----

    static JObject Table(JObject seed, string name)
    {
        return seed["tables"]?[name ?? ""] as JObject ?? throw new G1Exception(InvalidParameter, "Unknown table '" + name + "'.");
    }

    static List<string> Columns(JObject table) => table["columns"].Select(c => (string)c).ToList();

    static JArray Rows(JObject seed, string name) => (JArray)Table(seed, name)["rows"];

    static IEnumerable<JObject> Clients(JObject seed) => Rows(seed, "client").OfType<JObject>();

    // a row as the server shows it: every column a string; a client's policy names follow its policy id
    static Dictionary<string, string> View(JObject seed, string table, List<string> columns, JObject row)
    {
        var cells = columns.ToDictionary(c => c, c => Text(row[c]));
        if (table == "client")
        {
            var policy = FindPolicy(seed, Text(row["requested_policy_id"]));
            if (cells.ContainsKey("requested_policy_name")) cells["requested_policy_name"] = policy == null ? "" : VersionedName(policy);
            if (cells.ContainsKey("actual_policy_name")) cells["actual_policy_name"] = policy == null ? "" : VersionedName(policy);
        }
        return cells;
    }

    static List<Dictionary<string, string>> Select(JObject seed, JObject query, out List<string> columns)
    {
        string name = Text(query["table"]);
        var table = Table(seed, name);
        var all = Columns(table);
        columns = query["all_columns"]?.Type == JTokenType.Boolean && (bool)query["all_columns"]
            ? all : (query["columns"] as JArray ?? new JArray()).Select(c => (string)c).ToList();
        var conditions = (query["conditions"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        var alternatives = (query["alternative_conditions"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        var orderBy = (query["order_by"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        foreach (var c in columns.Concat(conditions.Concat(alternatives).Concat(orderBy).Select(c => Text(c["column"]))))
            if (!all.Contains(c))
                throw new G1Exception(InvalidParameter, "Unknown column '" + c + "' in table '" + name + "'.");

        var rows = ((JArray)table["rows"]).OfType<JObject>().Select(r => View(seed, name, all, r))
            .Where(r => conditions.All(c => Matches(r, c)) && (alternatives.Count == 0 || alternatives.Any(c => Matches(r, c))));
        IOrderedEnumerable<Dictionary<string, string>> ordered = null;
        foreach (var o in orderBy)
        {
            string column = Text(o["column"]);
            bool descending = o["descending"]?.Type == JTokenType.Boolean && (bool)o["descending"];
            Func<Dictionary<string, string>, string> key = r => r[column];
            ordered = ordered == null
                ? (descending ? rows.OrderByDescending(key, CellComparer.Instance) : rows.OrderBy(key, CellComparer.Instance))
                : (descending ? ordered.ThenByDescending(key, CellComparer.Instance) : ordered.ThenBy(key, CellComparer.Instance));
        }
        rows = ordered ?? rows;
        long skip = query["skip"]?.Value<long>() ?? -1, limit = query["limit"]?.Value<long>() ?? -1;
        if (skip > 0) rows = rows.Skip((int)skip);
        if (limit > 0) rows = rows.Take((int)limit);
        return rows.ToList();
    }

    static bool Matches(Dictionary<string, string> row, JObject condition)
    {
        string cell = row[Text(condition["column"])], value = Text(condition["value"]);
        switch (Text(condition["sign"]))
        {
            case "EQUALS": return CellComparer.Instance.Compare(cell, value) == 0;
            case "NOT_EQUALS": return CellComparer.Instance.Compare(cell, value) != 0;
            case "GREATER": return CellComparer.Instance.Compare(cell, value) > 0;
            case "LESS": return CellComparer.Instance.Compare(cell, value) < 0;
            case "GREATER_EQUAL": return CellComparer.Instance.Compare(cell, value) >= 0;
            case "LESS_EQUAL": return CellComparer.Instance.Compare(cell, value) <= 0;
            case "LIKE": return Like(cell, value);
            case "NOTLIKE": return !Like(cell, value);
            default: throw new G1Exception(InvalidParameter, "Unknown condition sign '" + Text(condition["sign"]) + "'.");
        }
    }

    static bool Like(string cell, string pattern)
    {
        string rx = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
        return Regex.IsMatch(cell, rx, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    // numbers as numbers, dates as dates, all else as text (case-insensitive)
    class CellComparer : IComparer<string>
    {
        public static readonly CellComparer Instance = new CellComparer();

        public int Compare(string a, string b)
        {
            if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
                return d.CompareTo(e);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    static JObject TableReply(List<string> columns, IEnumerable<Dictionary<string, string>> rows, params JProperty[] more)
    {
        var props = new List<JProperty>
        {
            new JProperty("columns", new JArray(columns)),
            new JProperty("rows", new JArray(rows.Select(r => new JArray(columns.Select(c => r.TryGetValue(c, out var v) ? v : "")))))
        };
        return Ok(props.Concat(more).ToArray());
    }

    static JObject OpenQuery(JObject seed, JObject props)
    {
        var rows = Select(seed, props, out var columns);
        return TableReply(columns, rows);
    }

    static JObject ColumnsInfo(JObject seed, JObject props)
    {
        var columns = Columns(Table(seed, Text(props["table"])));
        return Ok(new JProperty("columns", new JArray(columns.Select(c => new JObject(
            new JProperty("header", c),
            new JProperty("header_pretty", CultureInfo.InvariantCulture.TextInfo.ToTitleCase(c.Replace('_', ' '))),
            new JProperty("type", c.EndsWith("_date") || c.StartsWith("date_") || c == "last_connected" ? "DATETIME"
                : c == "id" || c.EndsWith("_id") ? "NUMBER" : c == "mac_address" ? "MAC_ADDRESS" : c == "ip" ? "IP_ADDRESS" : "TEXT"))))));
    }

    // ---- groups ----

    static JObject Groups(JObject seed, JObject props)
    {
        var groups = (seed["groups"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        var ids = new HashSet<string>(Clients(seed).Select(c => Text(c["id"])));
        Func<JObject, Dictionary<string, string>> view = g => new Dictionary<string, string>
        {
            ["id"] = Text(g["id"]),
            ["name"] = Text(g["name"]),
            ["description"] = Text(g["description"]),
            ["parent_id"] = Text(g["parent_id"]),
            ["parent_name"] = Text(groups.FirstOrDefault(p => Text(p["id"]) == Text(g["parent_id"]))?["name"]),
            ["type"] = Text(g["type"]),
            ["clients"] = (g["clients"] as JArray ?? new JArray()).Count(c => ids.Contains(Text(c))).ToString(CultureInfo.InvariantCulture)
        };
        var ordered = Text(props["display_type"]) == "TREE" ? Tree(groups, "0") : groups.OrderBy(g => (long)g["id"]);
        return TableReply(GroupColumns.ToList(), ordered.Select(view));
    }

    // depth first, parents before their children
    static IEnumerable<JObject> Tree(List<JObject> items, params string[] parents)
    {
        foreach (var item in items.Where(i => parents.Contains(Text(i["parent_id"]))).OrderBy(i => Text(i["name"])))
        {
            yield return item;
            foreach (var child in Tree(items, Text(item["id"])))
                yield return child;
        }
    }

    // ---- policies ----

    static JArray PolicyList(JObject seed) => seed["policies"] as JArray ?? (JArray)(seed["policies"] = new JArray());

    static JObject FindPolicy(JObject seed, string id) => PolicyList(seed).OfType<JObject>().FirstOrDefault(p => Text(p["id"]) == id && id != "");

    static JObject Policy(JObject seed, long id) => FindPolicy(seed, id.ToString(CultureInfo.InvariantCulture)) ?? throw new G1Exception(NotFound, "Policy " + id + " does not exist.");

    static JObject DefaultClientsPolicy(JObject seed) => PolicyList(seed).OfType<JObject>().FirstOrDefault(p => p["default_for_clients"]?.Type == JTokenType.Boolean && (bool)p["default_for_clients"]);

    static string Flag(JObject policy, string name) => policy[name]?.Type == JTokenType.Boolean && (bool)policy[name] ? "1" : "0";

    // the server names a policy with its version in brackets, e.g. "Server Policy (1.0.0000)" (G1_Server.getPolicyIdByName
    // strips it); the stand-in keeps no policy versions: every policy is at 1.0.0000
    static string VersionedName(JObject policy) => Text(policy["name"]) + " (1.0.0000)";

    static JObject Policies(JObject seed, JObject props)
    {
        var policies = PolicyList(seed).OfType<JObject>().ToList();
        string server = ServerName(seed);
        Func<JObject, Dictionary<string, string>> view = p =>
        {
            string parent = Text(p["parent_id"]);
            var parentPolicy = FindPolicy(seed, parent);
            return new Dictionary<string, string>
            {
                ["id"] = Text(p["id"]),
                ["name"] = VersionedName(p),
                ["parent_policy"] = parent == "1" ? "Default Upper Server Policy" : parentPolicy != null ? VersionedName(parentPolicy) + "(" + server + ")" : "N/A",
                ["primary_server"] = server,
                ["from_server"] = p["from_server"] != null ? Text(p["from_server"]) : server,
                ["description"] = Text(p["description"]),
                ["flags"] = Flag(p, "default_for_clients") == "1" ? "Default Clients Policy" : "",
                ["clients"] = Clients(seed).Count(c => Text(c["requested_policy_id"]) == Text(p["id"])).ToString(CultureInfo.InvariantCulture),
                ["rules"] = "0",
                ["override_any_child"] = Flag(p, "override_any_child"),
                ["down_replicable"] = Flag(p, "down_replicable")
            };
        };
        var ordered = Text(props["display_type"]) == "TREE" ? Tree(policies, "1", "0") : policies.OrderBy(p => (long)p["id"]);
        return TableReply(PolicyColumns.ToList(), ordered.Select(view), new JProperty("server_name", server));
    }

    // name, description, config_xml, parent_id, default_for_clients (SET / UNSET / NOCHANGE) as far as given
    static void ApplyPolicyParams(JObject seed, JObject policy, JObject p)
    {
        if (p["name"] != null)
        {
            string name = Text(p["name"]).Trim();
            if (name == "")
                throw new G1Exception(InvalidParameter, "The policy name is empty.");
            if (PolicyList(seed).Any(o => o != policy && Text(o["name"]).Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new G1Exception(InvalidParameter, "A policy named '" + name + "' already exists.");
            policy["name"] = name;
        }
        if (p["description"] != null)
            policy["description"] = Text(p["description"]);
        if (p["config_xml"] != null)
        {
            try { XDocument.Parse(Text(p["config_xml"])); }
            catch (Exception ex) { throw new G1Exception(InvalidParameter, "The policy configuration is not valid XML: " + ex.Message); }
            policy["config"] = Text(p["config_xml"]);
        }
        if (p["parent_id"] != null)
        {
            long parent = (long)p["parent_id"];
            if (parent > UpperServerPolicy)
                for (var ancestor = Policy(seed, parent); ancestor != null; ancestor = FindPolicy(seed, Text(ancestor["parent_id"])))
                    if (ancestor == policy)
                        throw new G1Exception(InvalidParameter, "A policy cannot be its own parent.");
            policy["parent_id"] = parent;
        }
        switch (Text(p["default_for_clients"]))
        {
            case "SET":
                foreach (var other in PolicyList(seed).OfType<JObject>())
                    other["default_for_clients"] = false;
                policy["default_for_clients"] = true;
                break;
            case "UNSET":
                policy["default_for_clients"] = false;
                break;
        }
    }

    static JObject CreatePolicy(JObject seed, JObject props)
    {
        var p = props["params"] as JObject ?? new JObject();
        if (p["name"] == null)
            throw new G1Exception(InvalidParameter, "The policy name is missing.");
        long id = Math.Max(UpperServerPolicy, PolicyList(seed).Select(o => (long)o["id"]).DefaultIfEmpty(0).Max()) + 1;
        var policy = new JObject(new JProperty("id", id), new JProperty("name", ""), new JProperty("parent_id", 0L), new JProperty("description", ""),
            new JProperty("default_for_clients", false), new JProperty("override_any_child", false), new JProperty("down_replicable", false), new JProperty("config", ""));
        PolicyList(seed).Add(policy);
        try { ApplyPolicyParams(seed, policy, p); }
        catch { PolicyList(seed).Remove(policy); throw; }
        return Ok(new JProperty("policy_id", id));
    }

    static JObject UpdatePolicy(JObject seed, JObject props)
    {
        ApplyPolicyParams(seed, Policy(seed, (long)props["policy_id"]), props["params"] as JObject ?? new JObject());
        return Ok();
    }

    // the policy a replacement names: null = none
    static string Replacement(JObject seed, JToken replacement, string fallback, HashSet<string> deleted)
    {
        switch (Text(replacement?["selection"]))
        {
            case "DEFAULT_CLIENTS_POLICY":
                var d = DefaultClientsPolicy(seed);
                return d == null || deleted.Contains(Text(d["id"])) ? null : Text(d["id"]);
            case "DEFAULT_UPPER_SERVER_POLICY":
                return "1";
            case "POLICY_ID":
                string id = Text(replacement["policy_id"]);
                if (FindPolicy(seed, id) == null || deleted.Contains(id))
                    throw new G1Exception(InvalidParameter, "Replacement policy " + id + " does not exist.");
                return id;
            case "NOT_AVAILABLE":
                return null;
            default:
                return fallback;
        }
    }

    static JObject DeletePolicy(JObject seed, JObject props)
    {
        var policy = Policy(seed, (long)props["policy_id"]);
        var all = PolicyList(seed).OfType<JObject>().ToList();
        bool branch = props["delete_whole_branch"]?.Type == JTokenType.Boolean && (bool)props["delete_whole_branch"];
        var deleted = new HashSet<string> { Text(policy["id"]) };
        if (branch)
            foreach (var p in Tree(all, Text(policy["id"])))
                deleted.Add(Text(p["id"]));

        bool wasDefault = all.Any(p => deleted.Contains(Text(p["id"])) && Flag(p, "default_for_clients") == "1");
        string newDefault = wasDefault ? Replacement(seed, props["default_for_primary_clients"], null, deleted) : null;
        string newParent = Replacement(seed, props["parent_for_children"], Text(policy["parent_id"]), deleted) ?? Text(policy["parent_id"]);
        if (wasDefault)
            foreach (var p in all)
                p["default_for_clients"] = Text(p["id"]) == newDefault;
        string forClients = Replacement(seed, props["primary_clients"], null, deleted);

        foreach (var p in all.Where(p => deleted.Contains(Text(p["id"]))))
            PolicyList(seed).Remove(p);
        foreach (var p in all.Where(p => !deleted.Contains(Text(p["id"])) && deleted.Contains(Text(p["parent_id"]))))
            p["parent_id"] = long.Parse(newParent, CultureInfo.InvariantCulture);
        foreach (var c in Clients(seed).Where(c => deleted.Contains(Text(c["requested_policy_id"]))))
            c["requested_policy_id"] = forClients ?? "";
        return Ok();
    }

    // clients of a request: {"all": bool, "ids": [...]}; unknown ids are refused
    static List<JObject> TargetClients(JObject seed, JObject props)
    {
        var clients = props["clients"] as JObject ?? new JObject();
        var all = Clients(seed).ToList();
        if (clients["all"]?.Type == JTokenType.Boolean && (bool)clients["all"])
            return all;
        var result = new List<JObject>();
        foreach (var id in (clients["ids"] as JArray ?? new JArray()).Select(Text))
            result.Add(all.FirstOrDefault(c => Text(c["id"]) == id) ?? throw new G1Exception(NotFound, "Client " + id + " does not exist."));
        if (result.Count == 0)
            throw new G1Exception(InvalidParameter, "No clients given.");
        return result;
    }

    static JObject AssignPolicy(JObject seed, JObject props)
    {
        long id = (long)props["policy_id"];
        var policy = id == 0 ? DefaultClientsPolicy(seed) : Policy(seed, id);
        foreach (var c in TargetClients(seed, props))
            c["requested_policy_id"] = policy == null ? "" : Text(policy["id"]);
        return Ok();
    }

    static JObject DeleteClients(JObject seed, JObject props)
    {
        var clients = TargetClients(seed, props);
        var rows = Rows(seed, "client");
        var ids = new HashSet<string>(clients.Select(c => Text(c["id"])));
        foreach (var c in clients)
            rows.Remove(c);
        foreach (var g in (seed["groups"] as JArray ?? new JArray()).OfType<JObject>())
            if (g["clients"] is JArray members)
                foreach (var m in members.Where(m => ids.Contains(Text(m))).ToList())
                    members.Remove(m);
        return Ok();
    }

    // ERA_DATA_POLICY (0x20) and its merged/override/non-override forms: the policy's configuration XML
    static JObject GetData(JObject seed, JObject props)
    {
        long type = (long)props["data_type"], id = (long)props["data_id"];
        if (type != 0x20 && type != 0x40 && type != 0x80 && type != 0x9C)
            throw new G1Exception(NotFound, "No data of type " + type + " for " + id + ".");
        return Ok(new JProperty("data", Text(Policy(seed, id)["config"])));
    }

    // ---- licences ----

    static JArray Licenses(JObject seed) => seed["licenses"] as JArray ?? (JArray)(seed["licenses"] = new JArray());

    static long UnixTime(string stamp)
    {
        var t = DateTime.ParseExact(stamp, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        return (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    static JObject LicenseInfo(JObject seed)
    {
        var list = Licenses(seed).OfType<JObject>().ToList();
        long now = UnixTime(Program.Stamp(DateTime.UtcNow));
        var expirations = list.Select(l => UnixTime(Text(l["expiration"]))).ToList();
        return Ok(
            new JProperty("customer_name", list.Count > 0 ? Text(list[0]["customer_name"]) : ""),
            new JProperty("total_count", list.Sum(l => (long)l["user_count"])),
            new JProperty("expiration_time", expirations.DefaultIfEmpty(0).Min()),
            new JProperty("license_expired", expirations.Any(e => e < now) ? 1 : 0),
            new JProperty("eval_version", 0),
            new JProperty("licenses", new JArray(list.Select((l, i) => new JObject(
                new JProperty("customer_name", Text(l["customer_name"])),
                new JProperty("user_count", (long)l["user_count"]),
                new JProperty("expiration_time", expirations[i]),
                new JProperty("product_name", Text(l["product_name"])),
                new JProperty("id", (long)l["id"]),
                new JProperty("product_id", (long)l["product_id"]),
                new JProperty("dist_guid", Text(l["dist_guid"])))))));
    }

    static JObject AddLicense(JObject seed, JObject props)
    {
        var added = new List<JObject>();
        foreach (var file in (props["files"] as JArray ?? new JArray()).Select(Text))
        {
            try
            {
                var x = XDocument.Parse(file).Root;
                if (x.Name.LocalName != "ESETLicense")
                    throw new FormatException("root element " + x.Name.LocalName);
                Func<string, string> field = n => (string)x.Element(n) ?? throw new FormatException(n + " missing");
                var license = new JObject(
                    new JProperty("id", long.Parse(field("LicenseId"), CultureInfo.InvariantCulture)),
                    new JProperty("customer_name", field("CustomerName")),
                    new JProperty("user_count", long.Parse(field("UserCount"), CultureInfo.InvariantCulture)),
                    new JProperty("expiration", field("ExpirationDate")),
                    new JProperty("product_name", field("ProductName")),
                    new JProperty("product_id", long.Parse(field("ProductId"), CultureInfo.InvariantCulture)),
                    new JProperty("dist_guid", field("DistributorGuid")));
                UnixTime(Text(license["expiration"]));
                added.Add(license);
            }
            catch (Exception ex) when (!(ex is G1Exception))
            {
                throw new G1Exception(InvalidLicense, "The license file is not valid (" + ex.Message + ").");
            }
        }
        if (added.Count == 0)
            throw new G1Exception(InvalidParameter, "No license files given.");
        if (props["replace"]?.Type == JTokenType.Boolean && (bool)props["replace"])
            Licenses(seed).RemoveAll();
        foreach (var l in added)
        {
            foreach (var old in Licenses(seed).Where(o => Text(o["id"]) == Text(l["id"])).ToList())
                old.Remove();
            Licenses(seed).Add(l);
        }
        return Ok();
    }

    // ---- passwords: UTF-8 bytes XOR a SHA-256 key stream (server key, or the common key for OTHER), Base64 ----

    static JObject EncryptPassword(JObject seed, JObject props)
    {
        string key = Text(props["encryption_type"]) == "SERVER" ? Text(seed["password_key"]) : "ERA";
        var data = Encoding.UTF8.GetBytes(Text(props["password"]));
        using (var sha = SHA256.Create())
        {
            var stream = new List<byte>();
            for (int block = 0; stream.Count < data.Length; block++)
                stream.AddRange(sha.ComputeHash(Encoding.UTF8.GetBytes(key + ":" + block)));
            return Ok(new JProperty("encrypted_password", Convert.ToBase64String(data.Select((b, i) => (byte)(b ^ stream[i])).ToArray())));
        }
    }

    // ---- tasks ----

    static string ScanDetails(JObject props)
    {
        var parts = new List<string>();
        foreach (var platform in new[] { "windows", "linux3", "linux", "mobile" })
        {
            if (!(props[platform] is JObject p))
                continue;
            var targets = (p["targets"] as JArray ?? new JArray()).Select(Text).Concat((p["paths"] as JArray ?? new JArray()).Select(Text)).ToList();
            string profile = p["profile"]?.Type == JTokenType.String ? Text(p["profile"]) : Text(p["profile_name"]);
            parts.Add(platform + ": " + (profile == "" ? "" : "profile " + profile + ", ") + "targets " + (targets.Count == 0 ? "default" : string.Join(", ", targets))
                + (p["no_cleaning"]?.Type == JTokenType.Boolean && (bool)p["no_cleaning"] ? ", no cleaning" : ""));
        }
        if (parts.Count == 0)
            throw new G1Exception(InvalidParameter, "No scan parameters given.");
        return string.Join("; ", parts);
    }

    static string UpdateDetails(JObject props)
    {
        var platforms = new[] { "windows", "linux3", "linux", "mobile" }.Where(p => props[p]?.Type == JTokenType.Boolean && (bool)props[p]).ToList();
        if (platforms.Count == 0)
            throw new G1Exception(InvalidParameter, "Access denied: no update module selected.");
        return "update: " + string.Join(", ", platforms) + (Text(props["windows_profile_name"]) == "" ? "" : ", profile " + Text(props["windows_profile_name"]));
    }

    static JObject CreateTask(JObject seed, JObject props, string type, string details)
    {
        var clients = TargetClients(seed, props);
        var rows = Rows(seed, "task_details");
        long id = rows.Select(r => long.Parse(Text(r["task_id"]), CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max() + 1;
        string now = Program.Stamp(DateTime.UtcNow), server = ServerName(seed);
        long delay = props["random_delay_max_seconds"]?.Value<long>() ?? 0;
        foreach (var c in clients)
            rows.Add(new JObject(
                new JProperty("task_id", id.ToString(CultureInfo.InvariantCulture)),
                new JProperty("state", "Active"),
                new JProperty("type", type),
                new JProperty("name", Text(props["name"])),
                new JProperty("description", Text(props["description"])),
                new JProperty("date_to_deploy", Program.Stamp(DateTime.UtcNow.AddSeconds(delay))),
                new JProperty("details", details),
                new JProperty("created_by", Text((seed["users"] as JArray)?.FirstOrDefault()?["name"])),
                new JProperty("primary_server", server),
                new JProperty("creation_date", now),
                new JProperty("client_id", Text(c["id"])),
                new JProperty("client_name", Text(c["client_name"])),
                new JProperty("client_computer_name", Text(c["computer_name"])),
                new JProperty("client_mac_address", Text(c["mac_address"])),
                new JProperty("client_primary_server", Text(c["primary_server"])),
                new JProperty("client_state_date", now),
                new JProperty("client_state", "10"),
                new JProperty("client_state_text", "Waiting"),
                new JProperty("client_requested_policy_id", Text(c["requested_policy_id"]))));
        return Ok(new JProperty("task_id", id));
    }
}
