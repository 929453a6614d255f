// Stand-in for an ESET ERA server (ESMC 6/7): the ConsoleApi requests that ServerApi forwards (login, keep-alive,
// server version, reports, dynamic groups, client tasks and triggers, policies, computers, licences, config editor,
// peer certificates). State lives in the seed JObject (see seed-v7.json):
//   users[]                       {name, password}
//   datasets{id: rows[]}          report rows keyed by symbol id (Reports.cs)
//   policies{uuid}                {product, dataType, data, builtIn}   data: base64 of a zip holding policy.json
//                                 {"product": ..., "settings": {...}}, read and written by the config editor
//   dynamicGroupTemplates{uuid}   {name, description, filter{filters[], logicOperator}}
//   dynamicGroups{uuid}           {templateUuid, parentUuid, versionGuard}
//   tasks{uuid}                   {name, description, taskType, configuration}
//   licenses{uuid}                {seats, activated[client uuids]}
//   certificationAuthorities{uuid} {passPhrase, der}     peerCertificates{uuid} {pfx}
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Dispatches each console request by its full name: a login request is checked against the seed's
/// users, and it either records the user in the G2Session or marks the session to be closed, while
/// any other request is refused until a user is recorded. Recognised requests then have the shared
/// prefix stripped and go to a handler that reads and changes the seed JObject in place, both in
/// its uuid-keyed sections and in the report rows it handles through Reports. A successful answer
/// wraps its body in a property named after the request, with a trailing "Request" turned into
/// "Response", and failures come back through Program.Error. Creating a trigger runs its task on
/// each target at once and writes the resulting rows straight away.
/// </summary>
class G2Session
{
    public string User;
    public bool Close;      // the server drops the connection after this reply (failed login)
}

static class G2Handler
{
    const string Api = "Era.Common.NetworkMessage.ConsoleApi.";
    const string NotActivated = "Product not activated";

    public static JObject Handle(JObject seed, G2Session session, string name, JObject p)
    {
        if (name == Api + "SessionManagement.RpcAuthLoginRequest")
            return Login(seed, session, p);
        if (session.User == null)
            return Program.Error("RpcAuthRequiredException", "not logged in");
        if (!name.StartsWith(Api))
            return Program.Error("RpcUnknownMessageException", "unknown request " + name);

        switch (name.Substring(Api.Length))
        {
            case "SessionManagement.RpcKeepaliveRequest": return Reply(name, new JObject());
            case "About.RpcGetServerVersionRequest": return Reply(name, new JObject(new JProperty("serverVersion", Program.Version)));
            case "Reports.RpcGenerateReportRequest": return Reports.Generate(seed, p);

            case "DynamicGroups.RpcCreateDynamicGroupTemplateRequest": return CreateTemplate(seed, name, p);
            case "DynamicGroups.RpcGetDynamicGroupTemplateRequest": return GetTemplate(seed, name, p);
            case "DynamicGroups.RpcCreateDynamicGroupRequest": return CreateDynamicGroup(seed, name, p);
            case "DynamicGroups.RpcGetDynamicGroupRequest": return GetDynamicGroup(seed, name, p);
            case "DynamicGroups.RpcRemoveDynamicGroupRequest": return RemoveDynamicGroup(seed, name, p);

            case "TasksTriggers.RpcCreateClientTaskRequest": return CreateTask(seed, name, p);
            case "TasksTriggers.RpcCreateClientTriggerRequest": return CreateTrigger(seed, name, p);

            case "Policies.RpcGetPolicyRequest": return GetPolicy(seed, name, p);
            case "Policies.RpcCreatePolicyRequest": return SavePolicy(seed, name, p["policy"] as JObject, null);
            case "Policies.RpcModifyPolicyRequest": return SavePolicy(seed, name, p["policy"] as JObject, Uuid(p["policy"]?["policyUuid"]));
            case "Policies.RpcRemovePolicyRequest": return RemovePolicy(seed, name, p);
            case "Policies.RpcExportPoliciesRequest": return ExportPolicies(seed, name, p);
            case "Policies.RpcSetComputerPoliciesRequest": return SetComputerPolicies(seed, name, p);

            case "Computers.RpcRemoveComputerRequest": return RemoveComputer(seed, name, p);
            case "Licenses.RpcDeactivateSeatsForComputersRequest": return DeactivateSeats(seed, name, p);
            case "Config.RpcCeCoreRpcRequest": return ConfigEditor(seed, name, p);

            case "Security.RpcCreatePeerCertificateAndPrivateKeyRequest": return CreatePeerCertificate(seed, name, p);
            case "Security.RpcExportPeerCertificateAndPrivateKeyRequest": return ExportPeerCertificate(seed, name, p);
            case "Security.RpcGetCertificateIssuerRequest": return GetCertificateIssuer(seed, name, p);
        }
        return Program.Error("RpcUnknownMessageException", "unknown request " + name);
    }

    // ---- helpers

    static JObject Reply(string requestName, JObject body)
    {
        string response = requestName.EndsWith("Request") ? requestName.Substring(0, requestName.Length - 7) + "Response" : requestName + "Response";
        return new JObject(new JProperty(response, body));
    }

    static JObject Created(string requestName, string uuid, JObject extra = null)
    {
        var body = new JObject(new JProperty("uuid", new JObject(new JProperty("uuid", uuid))));
        if (extra != null) body.Merge(extra);
        return Reply(requestName, body);
    }

    static JObject NotFound(string what, string uuid)
    {
        return Program.Error("RpcNotFoundException", what + " not found: " + uuid);
    }

    // {"uuid": "x"} / {"uuid": {"uuid": "x"}} / "x" -> "x" (lower case)
    static string Uuid(JToken t)
    {
        while (t is JObject o && o["uuid"] != null) t = o["uuid"];
        return t != null && t.Type == JTokenType.String ? ((string)t).ToLowerInvariant() : null;
    }

    static string NewUuid() { return Guid.NewGuid().ToString(); }
    static string Now() { return Program.Stamp(DateTime.UtcNow); }

    static JObject Section(JObject seed, string name)
    {
        var o = seed[name] as JObject;
        if (o == null) seed[name] = o = new JObject();
        return o;
    }

    static JObject Find(JObject section, string uuid)
    {
        return uuid == null ? null : section.Properties().Where(x => x.Name.ToLowerInvariant() == uuid).Select(x => x.Value as JObject).FirstOrDefault();
    }

    static List<string> Clients(JObject seed)
    {
        return Reports.Rows(seed, "21").Select(r => Reports.Value(r, "657") ?? Reports.Value(r, "115")).Where(x => x != null).Select(x => x.ToLowerInvariant()).Distinct().ToList();
    }

    static JObject ClientRow(JObject seed, string uuid)
    {
        return Reports.Rows(seed, "21").FirstOrDefault(r => (Reports.Value(r, "115") ?? "").ToLowerInvariant() == uuid);
    }

    // ---- login

    static JObject Login(JObject seed, G2Session session, JObject p)
    {
        string user = (string)p["username"], password = (string)p["password"];
        var match = (seed["users"] as JArray ?? new JArray()).OfType<JObject>()
            .FirstOrDefault(u => string.Equals((string)u["name"], user, StringComparison.OrdinalIgnoreCase) && (string)u["password"] == password);
        if (match == null)
        {
            session.User = null;
            session.Close = true;
            return Program.Error("Era.Common.NetworkMessage.ConsoleApi.SessionManagement.RpcAuthLoginException", "Login failed: wrong user name or password");
        }
        session.User = (string)match["name"];
        return Reply(Api + "SessionManagement.RpcAuthLoginRequest", new JObject(
            new JProperty("userName", session.User), new JProperty("sessionId", NewUuid()), new JProperty("locale", (string)p["locale"] ?? "en-US")));
    }

    // ---- dynamic groups

    static JObject CreateTemplate(JObject seed, string name, JObject p)
    {
        string uuid = NewUuid();
        var data = p["staticObjectData"] as JObject ?? new JObject();
        var filter = p["filter"] as JObject ?? new JObject();
        Section(seed, "dynamicGroupTemplates")[uuid] = new JObject(
            new JProperty("name", (string)data["name"]), new JProperty("description", (string)data["description"] ?? ""),
            new JProperty("filter", new JObject(new JProperty("filters", filter["filters"] as JArray ?? new JArray()),
                                                new JProperty("logicOperator", filter["logicOperator"] ?? 0))));
        return Created(name, uuid);
    }

    static JObject GetTemplate(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["templateUuid"]);
        var t = Find(Section(seed, "dynamicGroupTemplates"), uuid);
        if (t == null) return NotFound("dynamic group template", uuid);
        return Reply(name, new JObject(new JProperty("template", new JObject(
            new JProperty("uuid", new JObject(new JProperty("uuid", uuid))), new JProperty("name", t["name"]),
            new JProperty("description", t["description"]), new JProperty("filter", t["filter"])))));
    }

    static JObject CreateDynamicGroup(JObject seed, string name, JObject p)
    {
        string templateUuid = Uuid(p["groupTemplateUuid"]), parentUuid = Uuid(p["parentGroupUuid"]);
        var template = Find(Section(seed, "dynamicGroupTemplates"), templateUuid);
        if (template == null) return NotFound("dynamic group template", templateUuid);
        var data = p["staticObjectData"] as JObject ?? new JObject();
        string groupName = (string)data["name"];
        if (Reports.Rows(seed, "11").Any(r => Reports.Value(r, "679") == groupName))
            return Program.Error("RpcAlreadyExistsException", "a dynamic group named " + groupName + " exists");

        string uuid = NewUuid();
        Section(seed, "dynamicGroups")[uuid] = new JObject(new JProperty("templateUuid", templateUuid), new JProperty("parentUuid", parentUuid),
            new JProperty("description", (string)data["description"] ?? ""), new JProperty("versionGuard", 1));
        Reports.Dataset(seed, "11").Add(Reports.Row("698", uuid, "679", groupName));
        Reports.Dataset(seed, "2").Add(Reports.Row("814", uuid, "818", parentUuid, "816", groupName));

        // membership: every computer whose attributes (dataset 22 row + dataset 21 row) pass the template's filters
        var filters = (template["filter"]?["filters"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        int op = LogicOperator(template["filter"]?["logicOperator"]);
        var members = Reports.Dataset(seed, "22");
        foreach (var row in members.OfType<JObject>().Where(r => r["698"] == null).ToList())
        {
            var attributes = (JObject)row.DeepClone();
            var client = ClientRow(seed, (Reports.Value(row, "115") ?? "").ToLowerInvariant());
            if (client != null)
                foreach (var a in client.Properties().Where(a => attributes[a.Name] == null))
                    attributes[a.Name] = a.Value;
            var results = filters.Select(f => Reports.Matches(attributes, f)).ToList();
            bool pass = op == 0 ? results.All(x => x) : op == 1 ? results.Any(x => x) : op == 2 ? !results.All(x => x) : !results.Any(x => x);
            if (pass && members.OfType<JObject>().All(r => !(Reports.Value(r, "115") == Reports.Value(row, "115") && Reports.Value(r, "698") == uuid)))
            {
                var member = (JObject)row.DeepClone();
                member["698"] = uuid;
                members.Add(member);
            }
        }
        return Created(name, uuid);
    }

    static int LogicOperator(JToken t)
    {
        if (t == null) return 0;
        if (t.Type == JTokenType.Integer) return (int)t;
        switch (((string)t).ToUpperInvariant()) { case "OR": return 1; case "NAND": return 2; case "NOR": return 3; default: return 0; }
    }

    static JObject GetDynamicGroup(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["groupUuid"]);
        var g = Find(Section(seed, "dynamicGroups"), uuid);
        var row = Reports.Rows(seed, "11").FirstOrDefault(r => Reports.Value(r, "698") == uuid);
        if (g == null || row == null) return NotFound("dynamic group", uuid);
        return Reply(name, new JObject(new JProperty("group", new JObject(
            new JProperty("staticObjectIdentification", new JObject(new JProperty("uuid", new JObject(new JProperty("uuid", uuid))), new JProperty("versionGuard", g["versionGuard"]))),
            new JProperty("name", Reports.Value(row, "679")), new JProperty("description", g["description"]),
            new JProperty("groupTemplateUuid", new JObject(new JProperty("uuid", g["templateUuid"]))),
            new JProperty("parentGroupUuid", new JObject(new JProperty("uuid", g["parentUuid"])))))));
    }

    static JObject RemoveDynamicGroup(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["staticObjectIdentification"]?["uuid"]);
        var groups = Section(seed, "dynamicGroups");
        var g = Find(groups, uuid);
        if (g == null) return NotFound("dynamic group", uuid);
        // the server's concurrency check: the versionGuard sent must be the group's current one
        if ((int?)p["staticObjectIdentification"]?["versionGuard"] != (int?)g["versionGuard"])
            return Program.Error("RpcInvalidArgumentException", "versionGuard of dynamic group " + uuid + " is " + g["versionGuard"]);
        groups.Properties().First(x => x.Name.ToLowerInvariant() == uuid).Remove();
        foreach (var ds in new[] { "11", "22" })
            foreach (var r in Reports.Rows(seed, ds).Where(r => Reports.Value(r, "698") == uuid).ToList()) r.Remove();
        foreach (var r in Reports.Rows(seed, "2").Where(r => Reports.Value(r, "814") == uuid).ToList()) r.Remove();
        return Reply(name, new JObject());
    }

    // ---- client tasks and triggers

    static readonly Dictionary<int, string> TaskTypes = new Dictionary<int, string>
    {
        { 1, "On-Demand Scan" }, { 2, "Modules Update" }, { 18, "Product Activation" }
    };

    static JObject CreateTask(JObject seed, string name, JObject p)
    {
        var data = p["staticObjectData"] as JObject ?? new JObject();
        var config = p["clientTaskConfiguration"] as JObject;
        if (config == null || config["taskType"] == null) return Program.Error("RpcInvalidArgumentException", "clientTaskConfiguration.taskType missing");
        int type = (int)config["taskType"];
        if (!TaskTypes.ContainsKey(type)) return Program.Error("RpcInvalidArgumentException", "unsupported task type " + type);
        if (type == 18)
        {
            string license = Uuid(config["taskProductActivation"]?["solveren_license"]?["license_uuid"]);
            if (Find(Section(seed, "licenses"), license) == null) return NotFound("license", license);
        }

        string uuid = NewUuid();
        Section(seed, "tasks")[uuid] = new JObject(new JProperty("name", (string)data["name"]), new JProperty("description", (string)data["description"] ?? ""),
            new JProperty("taskType", type), new JProperty("configuration", config));
        Reports.Dataset(seed, "47").Add(Reports.Row("621", uuid, "611", (string)data["name"], "613", (string)data["description"] ?? "", "625", TaskTypes[type], "2860", Now()));
        return Created(name, uuid);
    }

    // an ASAP trigger: the stand-in plays the agents and runs the task on each target at once
    static JObject CreateTrigger(JObject seed, string name, JObject p)
    {
        var trigger = p["clientTrigger"] as JObject ?? new JObject();
        string taskUuid = Uuid(trigger["clientTaskUuid"]);
        var task = Find(Section(seed, "tasks"), taskUuid);
        if (task == null) return NotFound("client task", taskUuid);
        var targets = (trigger["targets"]?["computers"] as JArray ?? new JArray()).Select(Uuid).Where(x => x != null).ToList();
        var known = Clients(seed);
        var unknown = targets.FirstOrDefault(t => !known.Contains(t));
        if (unknown != null) return NotFound("computer", unknown);

        string triggerUuid = NewUuid(), now = Now(), taskName = (string)task["name"], description = (string)task["description"];
        int type = (int)task["taskType"];
        var data = p["staticObjectData"] as JObject ?? new JObject();
        string triggerType = (string)trigger["triggerType"] ?? "ASAP";
        Reports.Dataset(seed, "51").Add(Reports.Row("621", taskUuid, "611", taskName, "613", description, "625", TaskTypes[type],
            "3062", (string)data["name"] ?? "", "3064", triggerType, "3065", "1", "3066", "0", "3067", "0", "3068", "1",
            "3070", now, "3072", now, "3063", triggerUuid));
        foreach (var client in targets)
        {
            string computer = Reports.Value(ClientRow(seed, client), "644");
            Reports.Dataset(seed, "9").Add(Reports.Row("621", taskUuid, "796", client, "798", "Computer", "611", taskName, "613", description,
                "625", TaskTypes[type], "617", triggerUuid, "626", triggerType, "799", computer, "800", (string)data["name"] ?? ""));
            string trace = Run(seed, client, type, task["configuration"] as JObject);
            Reports.Dataset(seed, "10214").Add(Reports.Row("2838", now, "611", taskName, "613", description, "2846", NewUuid(), "621", taskUuid,
                "2850", trace == null ? "40" : "30", "625", TaskTypes[type], "644", computer, "657", client, "2848", "100", "2913", trace ?? "Task finished successfully"));
        }
        return Created(name, triggerUuid);
    }

    // the agent's part; returns null on success, else the error trace
    static string Run(JObject seed, string client, int type, JObject config)
    {
        string now = Now();
        switch (type)
        {
            case 18:
                {
                    string licenseUuid = Uuid(config?["taskProductActivation"]?["solveren_license"]?["license_uuid"]);
                    var license = Find(Section(seed, "licenses"), licenseUuid);
                    if (license == null) return "License not found: " + licenseUuid;
                    var activated = license["activated"] as JArray;
                    if (activated == null) license["activated"] = activated = new JArray();
                    if (!activated.Any(a => (string)a == client))
                    {
                        if (activated.Count >= (int)license["seats"]) return "No free seat on license " + licenseUuid;
                        activated.Add(client);
                    }
                    SetProtection(seed, client, true);
                    return null;
                }
            case 1:
                {
                    var scan = config?["taskOnDemandScan"] as JObject ?? new JObject();
                    var targets = (scan["scanTargets"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
                    string scanned = targets.Count == 0 ? "Local drives" : string.Join(", ", targets);
                    Reports.Dataset(seed, "10142").Add(Reports.Row("2362", NewUuid(), "657", client, "1692", now, "1695", scanned,
                        "1696", "0", "1697", "0", "1698", "0", "1699", "Completed", "1701", (string)scan["scanProfile"] ?? "On-demand scanner", "1705", "SYSTEM"));
                    Reports.Dataset(seed, "38").Add(Reports.Row("2448", client, "2450", now, "2756", "0", "2757", "0", "2758", "0"));
                    return null;
                }
            case 2:
                foreach (var r in Reports.Rows(seed, "10156").Where(r => Reports.Value(r, "657") == client))
                    r["1951"] = now;
                return null;
        }
        return null;
    }

    // ProtectionStatus (10023) rows of a client are its protection issues: "Product not activated" while no licence seat is held
    static void SetProtection(JObject seed, string client, bool activated)
    {
        var rows = Reports.Dataset(seed, "10023");
        foreach (var r in rows.OfType<JObject>().Where(r => Reports.Value(r, "221") == client && Reports.Value(r, "1792") == NotActivated).ToList())
            r.Remove();
        if (!activated)
            rows.Add(Reports.Row("221", client, "657", client, "1792", NotActivated));
    }

    static JObject DeactivateSeats(JObject seed, string name, JObject p)
    {
        var computers = (p["computerUuids"] as JArray ?? new JArray()).Select(Uuid).Where(x => x != null).ToList();
        var known = Clients(seed);
        var unknown = computers.FirstOrDefault(c => !known.Contains(c));
        if (unknown != null) return NotFound("computer", unknown);
        int seats = 0;
        foreach (var license in Section(seed, "licenses").Properties().Select(x => (JObject)x.Value))
            foreach (var a in (license["activated"] as JArray ?? new JArray()).Where(a => computers.Contains((string)a)).ToList())
            {
                a.Remove();
                seats++;
            }
        foreach (var c in computers) SetProtection(seed, c, false);
        return Reply(name, new JObject(new JProperty("deactivatedSeats", seats)));
    }

    // ---- policies (dataset 20: policy rows 806/808/809, plus assignment rows with 801 = computer, 803 = 83; 10206 = applied)

    static JObject GetPolicy(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["policyUuid"]);
        var policy = Find(Section(seed, "policies"), uuid);
        var row = Reports.Rows(seed, "20").FirstOrDefault(r => Reports.Value(r, "806") == uuid);
        if (policy == null || row == null) return NotFound("policy", uuid);
        return Reply(name, new JObject(new JProperty("policy", new JObject(
            new JProperty("policyUuid", new JObject(new JProperty("uuid", uuid))), new JProperty("name", Reports.Value(row, "808")),
            new JProperty("description", Reports.Value(row, "809")), new JProperty("product", policy["product"]),
            new JProperty("policyData", new JObject(new JProperty("dataType", policy["dataType"] ?? "Zip"), new JProperty("data", policy["data"])))))));
    }

    static JObject SavePolicy(JObject seed, string name, JObject policy, string uuid)
    {
        if (policy == null || string.IsNullOrEmpty((string)policy["name"])) return Program.Error("RpcInvalidArgumentException", "policy name missing");
        var policies = Section(seed, "policies");
        string policyName = (string)policy["name"], description = (string)policy["description"] ?? "";
        JObject state;
        if (uuid == null)
        {
            uuid = NewUuid();
            policies[uuid] = state = new JObject();
            Reports.Dataset(seed, "20").Add(Reports.Row("806", uuid, "808", policyName, "809", description));
        }
        else
        {
            state = Find(policies, uuid);
            if (state == null) return NotFound("policy", uuid);
            if ((bool?)state["builtIn"] == true) return Program.Error("RpcAccessDeniedException", "built-in policy " + uuid + " cannot be modified");
            foreach (var r in Reports.Rows(seed, "20").Where(r => Reports.Value(r, "806") == uuid))
            {
                r["808"] = policyName;
                r["809"] = description;
            }
            foreach (var r in Reports.Rows(seed, "10206").Where(r => Reports.Value(r, "806") == uuid))
                r["808"] = policyName;
        }
        state["product"] = (string)policy["product"];
        state["dataType"] = (string)policy["policyData"]?["dataType"] ?? "Zip";
        state["data"] = (string)policy["policyData"]?["data"];
        return Created(name, uuid);
    }

    static JObject RemovePolicy(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["policyUuid"]);
        var policies = Section(seed, "policies");
        var state = Find(policies, uuid);
        if (state == null) return NotFound("policy", uuid);
        if ((bool?)state["builtIn"] == true) return Program.Error("RpcAccessDeniedException", "built-in policy " + uuid + " cannot be removed");
        policies.Properties().First(x => x.Name.ToLowerInvariant() == uuid).Remove();
        foreach (var r in Reports.Rows(seed, "20").Concat(Reports.Rows(seed, "10206")).Where(r => Reports.Value(r, "806") == uuid).ToList())
            r.Remove();
        return Reply(name, new JObject());
    }

    static JObject ExportPolicies(JObject seed, string name, JObject p)
    {
        var exported = new JArray();
        foreach (var uuid in (p["policyUuids"] as JArray ?? new JArray()).Select(Uuid))
        {
            var state = Find(Section(seed, "policies"), uuid);
            var row = Reports.Rows(seed, "20").FirstOrDefault(r => Reports.Value(r, "806") == uuid);
            if (state == null || row == null) return NotFound("policy", uuid);
            exported.Add(new JObject(new JProperty("uuid", uuid), new JProperty("name", Reports.Value(row, "808")), new JProperty("description", Reports.Value(row, "809")),
                new JProperty("product", state["product"]), new JProperty("policyData", new JObject(new JProperty("dataType", state["dataType"]), new JProperty("data", state["data"])))));
        }
        string text = new JObject(new JProperty("exportedBy", "ERA " + Program.Version), new JProperty("policies", exported)).ToString(Formatting.None);
        return Reply(name, new JObject(new JProperty("exportedPolicies", text)));
    }

    static JObject SetComputerPolicies(JObject seed, string name, JObject p)
    {
        string computer = Uuid(p["computerUuid"]);
        if (!Clients(seed).Contains(computer)) return NotFound("computer", computer);
        var ids = (p["policyUuids"] as JArray ?? new JArray()).Select(Uuid).ToList();
        var rows = new List<JObject>();
        foreach (var id in ids)
        {
            var row = Reports.Rows(seed, "20").FirstOrDefault(r => Reports.Value(r, "806") == id);
            if (row == null || Find(Section(seed, "policies"), id) == null) return NotFound("policy", id);
            rows.Add(row);
        }
        foreach (var ds in new[] { "20", "10206" })
            foreach (var r in Reports.Rows(seed, ds).Where(r => Reports.Value(r, ds == "20" ? "801" : "657") == computer).ToList())
                r.Remove();
        foreach (var row in rows)
        {
            string id = Reports.Value(row, "806"), policyName = Reports.Value(row, "808");
            Reports.Dataset(seed, "20").Add(Reports.Row("806", id, "808", policyName, "809", Reports.Value(row, "809"), "801", computer, "803", "83"));
            Reports.Dataset(seed, "10206").Add(Reports.Row("657", computer, "806", id, "808", policyName));
        }
        return Reply(name, new JObject());
    }

    // ---- computers

    static JObject RemoveComputer(JObject seed, string name, JObject p)
    {
        string computer = Uuid(p["computerUuid"]);
        if (!Clients(seed).Contains(computer)) return NotFound("computer", computer);
        Reports.RemoveClientRows(seed, new[] { computer });
        foreach (var r in Reports.Rows(seed, "9").Where(r => Reports.Value(r, "796") == computer).ToList()) r.Remove();
        foreach (var license in Section(seed, "licenses").Properties().Select(x => (JObject)x.Value))
            foreach (var a in (license["activated"] as JArray ?? new JArray()).Where(a => (string)a == computer).ToList()) a.Remove();
        return Reply(name, new JObject());
    }

    // ---- config editor: a JSON-RPC 2.0 request carried as a string, answered as a string

    static JObject ConfigEditor(JObject seed, string name, JObject p)
    {
        JObject rpc;
        JToken id = JValue.CreateNull();
        JObject answer;
        try
        {
            rpc = JObject.Parse((string)p["request"] ?? "{}");
            id = rpc["id"] ?? JValue.CreateNull();
            string method = (string)rpc["method"];
            if (string.IsNullOrEmpty(method))
                answer = RpcError(-32600, "Invalid Request");
            else if (method == "getProducts")
                answer = new JObject(new JProperty("result", new JArray(Section(seed, "policies").Properties()
                    .Select(x => (string)x.Value["product"]).Where(x => x != null).Distinct().OrderBy(x => x))));
            else if (method == "getPolicy")
            {
                string uuid = Uuid(rpc["params"]?["policyUuid"] ?? rpc["params"]?["uuid"]);
                var state = Find(Section(seed, "policies"), uuid);
                answer = state == null ? RpcError(-32602, "policy not found: " + uuid)
                    : new JObject(new JProperty("result", new JObject(new JProperty("product", state["product"]), new JProperty("data", state["data"]))));
            }
            else if (method == "getServerVersion")
                answer = new JObject(new JProperty("result", Program.Version));
            else if (method == "policyDataToSettings")      // params {data}: the settings of the policy data (none for no data)
            {
                string data = (string)rpc["params"]?["data"];
                answer = new JObject(new JProperty("result", new JObject(new JProperty("settings", string.IsNullOrEmpty(data) ? new JObject() : PolicySettings(data)))));
            }
            else if (method == "settingsToPolicyData")      // params {product, settings}: the policy data holding them
            {
                var settings = rpc["params"]?["settings"] as JObject;
                string product = (string)rpc["params"]?["product"];
                answer = settings == null || string.IsNullOrEmpty(product) ? RpcError(-32602, "Invalid params: product and settings object expected")
                    : new JObject(new JProperty("result", new JObject(new JProperty("data", PolicyData(product, settings)))));
            }
            else
                answer = RpcError(-32601, "Method not found");
        }
        catch (JsonException ex)
        {
            answer = RpcError(-32700, "Parse error: " + ex.Message);
        }
        catch (Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is ArgumentException)
        {
            answer = RpcError(-32602, "Invalid params: no policy data (" + ex.Message + ")");
        }
        var reply = new JObject(new JProperty("jsonrpc", "2.0"), new JProperty("id", id));
        reply.Merge(answer);
        return Reply(name, new JObject(new JProperty("response", reply.ToString(Formatting.None))));
    }

    // policy data (base64 of a zip with policy.json) -> its settings object
    static JObject PolicySettings(string data)
    {
        using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(data)), ZipArchiveMode.Read))
        {
            var entry = zip.GetEntry("policy.json") ?? throw new InvalidDataException("policy.json missing");
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                return JObject.Parse(reader.ReadToEnd())["settings"] as JObject ?? new JObject();
        }
    }

    static string PolicyData(string product, JObject settings)
    {
        var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("policy.json").Open(), new UTF8Encoding(false)))
            writer.Write(new JObject(new JProperty("product", product), new JProperty("settings", settings)).ToString(Formatting.None));
        return Convert.ToBase64String(buffer.ToArray());
    }

    static JObject RpcError(int code, string message)
    {
        return new JObject(new JProperty("error", new JObject(new JProperty("code", code), new JProperty("message", message))));
    }

    // ---- certificates (dataset 10: peer certificates joined with their authority: 586/592/606 = CA description/uuid/subject)

    static JObject CreatePeerCertificate(JObject seed, string name, JObject p)
    {
        var creation = p["peerCertificateCreationAttributes"] as JObject ?? new JObject();
        var attributes = p["certificateAttributes"] as JObject ?? new JObject();
        string caUuid = Uuid(creation["certificationAuthorityUuid"]);
        var ca = Find(Section(seed, "certificationAuthorities"), caUuid);
        var caRow = Reports.Rows(seed, "10").FirstOrDefault(r => Reports.Value(r, "592") == caUuid);
        if (ca == null || caRow == null) return NotFound("certification authority", caUuid);
        if ((string)ca["passPhrase"] != ((string)creation["certificationAuthorityPassPhrase"] ?? ""))
            return Program.Error("RpcCertificateException", "wrong certification authority pass phrase");
        if (string.IsNullOrEmpty((string)attributes["commonName"]))
            return Program.Error("RpcInvalidArgumentException", "certificate commonName missing");

        string uuid = NewUuid(), serial = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        string validFrom = Date(attributes["validFrom"]), validTo = Date(attributes["validTo"]);
        var parts = new[] { "CN:commonName", "OU:organizationalUnitName", "O:organizationName", "L:localityName", "S:stateOrProvinceName", "C:countryName" };
        string subject = string.Join(", ", parts.Select(x => x.Split(':')).Where(x => !string.IsNullOrEmpty((string)attributes[x[1]])).Select(x => x[0] + "=" + (string)attributes[x[1]]));
        string product = Product(creation["product"]);
        Reports.Dataset(seed, "10").Add(Reports.Row("587", (string)p["description"] ?? "", "593", uuid, "596", validFrom, "598", validTo, "603", product,
            "599", Reports.Value(caRow, "606"), "592", caUuid, "601", serial, "586", Reports.Value(caRow, "586"), "606", Reports.Value(caRow, "606"), "604", subject, "605", (string)creation["host"] ?? "*"));
        // the PKCS#12 container is not built: the blob carries the certificate's content, protected by nothing but base64
        string pfx = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JObject(new JProperty("subject", subject), new JProperty("serial", serial),
            new JProperty("issuer", Reports.Value(caRow, "606")), new JProperty("validFrom", validFrom), new JProperty("validTo", validTo),
            new JProperty("host", (string)creation["host"] ?? "*"), new JProperty("product", product)).ToString(Formatting.None)));
        Section(seed, "peerCertificates")[uuid] = new JObject(new JProperty("pfx", pfx), new JProperty("passPhrase", (string)p["passPhrase"] ?? ""));
        return Created(name, uuid);
    }

    static string Date(JToken t)
    {
        if (!(t is JObject d) || d["year"] == null) return null;
        var date = new DateTime((int)d["year"], (int)d["month"], (int)d["day"], (int?)d["hour"] ?? 0, (int?)d["minute"] ?? 0, 0, DateTimeKind.Utc);
        return Program.Stamp(date);
    }

    static string Product(JToken t)
    {
        if (t == null) return "Agent";
        if (t.Type == JTokenType.Integer)
            switch ((int)t) { case 1: return "Agent"; case 2: return "Server"; case 3: return "Proxy"; case 4: return "Rogue Detection Sensor"; default: return "Product " + (int)t; }
        return (string)t;
    }

    static JObject ExportPeerCertificate(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["peerCertificateUuid"]);
        var cert = Find(Section(seed, "peerCertificates"), uuid);
        if (cert == null) return NotFound("peer certificate", uuid);
        return Reply(name, new JObject(new JProperty("peerCertificatePfxBlob", cert["pfx"])));
    }

    // uuid of an authority, or of a peer certificate (its issuer is answered)
    static JObject GetCertificateIssuer(JObject seed, string name, JObject p)
    {
        string uuid = Uuid(p["uuid"]);
        var cas = Section(seed, "certificationAuthorities");
        var ca = Find(cas, uuid);
        if (ca == null)
        {
            var row = Reports.Rows(seed, "10").FirstOrDefault(r => Reports.Value(r, "593") == uuid);
            if (row != null) ca = Find(cas, Reports.Value(row, "592"));
        }
        if (ca == null) return NotFound("certificate", uuid);
        return Reply(name, new JObject(new JProperty("certificateIssuerDerBlob", ca["der"])));
    }
}
