// Stand-in for an ESET ERA server: the report engine behind RpcGenerateReportRequest (ERA 6/7).
// State: seed["datasets"]["<dataset id>"] = rows, each an object keyed by symbol id (string values). A query projects the
// requested columns, keeps the rows that pass every filter (IN, EQUAL, NOT_EQUAL, GREATER[_EQUAL], LESS[_EQUAL] on dates,
// numbers or text, NOT_NULL, IS_NULL), and groups identical result rows into one, as ERA's report engine groups on the
// selected columns (datasets are joins, e.g. policies x assignments, certificates x their authority).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

static class Reports
{
    public const string ResponseName = "Era.Common.NetworkMessage.ConsoleApi.Reports.RpcGenerateReportResponse";
    public static readonly string[] ClientSymbols = { "115", "657", "221", "2448", "801" };

    public static JObject Generate(JObject seed, JObject props)
    {
        var report = props["report"] as JObject ?? props;
        string id = (string)report["datasetId"];
        var rows = Dataset(seed, id, false);
        if (rows == null)
            return Program.Error("RpcGenerateReportException", "unknown dataset " + id);
        var columns = (report["columns"] as JArray ?? new JArray()).Select(c => (string)c["symbolId"]).ToList();
        var filters = (report["filters"] as JArray ?? new JArray()).OfType<JObject>().ToList();

        var result = new JArray();
        var seen = new HashSet<string>();
        foreach (var row in rows.OfType<JObject>())
        {
            if (!filters.All(f => Matches(row, f)))
                continue;
            var cells = new JArray(columns.Select(c => Cell(row, c)));
            if (seen.Add(cells.ToString(Formatting.None)))
                result.Add(cells);
        }
        return new JObject(new JProperty(ResponseName, new JObject(
            new JProperty("columns", new JArray(columns.Select(c => long.Parse(c)))),
            new JProperty("rows", result))));
    }

    public static JArray Dataset(JObject seed, string id, bool create = true)
    {
        var all = seed["datasets"] as JObject;
        if (all == null)
            seed["datasets"] = all = new JObject();
        var rows = all[id] as JArray;
        if (rows == null && create)
            all[id] = rows = new JArray();
        return rows;
    }

    public static string Value(JObject row, string symbol)
    {
        var v = row[symbol];
        return v == null || v.Type == JTokenType.Null ? null : (string)v;
    }

    static JToken Cell(JObject row, string symbol)
    {
        string v = Value(row, symbol);
        return v == null ? JValue.CreateNull() : new JValue(v);
    }

    public static bool Matches(JObject row, JObject filter)
    {
        string symbol = (string)filter["symbolId"];
        string op = ((string)filter["operator"] ?? "EQUAL").ToUpperInvariant();
        var values = (filter["values"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
        string v = Value(row, symbol);
        switch (op)
        {
            case "NOT_NULL": return !string.IsNullOrEmpty(v);
            case "IS_NULL": return string.IsNullOrEmpty(v);
            case "EQUAL":
            case "IN": return v != null && values.Any(x => Same(v, x));
            case "NOT_EQUAL":
            case "NOT_IN": return v == null || !values.Any(x => Same(v, x));
            case "GREATER": return v != null && values.Count > 0 && Compare(v, values[0]) > 0;
            case "GREATER_EQUAL": return v != null && values.Count > 0 && Compare(v, values[0]) >= 0;
            case "LESS": return v != null && values.Count > 0 && Compare(v, values[0]) < 0;
            case "LESS_EQUAL": return v != null && values.Count > 0 && Compare(v, values[0]) <= 0;
            case "LIKE":
            case "CONTAINS": return v != null && values.Count > 0 && v.IndexOf(values[0].Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0;
            default: throw new ArgumentException("unsupported filter operator " + op);
        }
    }

    static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ" };

    static int Compare(string a, string b)
    {
        DateTime da, db;
        const DateTimeStyles utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
        if (DateTime.TryParseExact(a, DateFormats, CultureInfo.InvariantCulture, utc, out da)
            && DateTime.TryParseExact(b, DateFormats, CultureInfo.InvariantCulture, utc, out db))
            return da.CompareTo(db);
        decimal na, nb;
        if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out na)
            && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out nb))
            return na.CompareTo(nb);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // rows of every dataset whose client symbol is one of the given client uuids
    public static int RemoveClientRows(JObject seed, ICollection<string> clientUuids)
    {
        int removed = 0;
        foreach (var ds in (seed["datasets"] as JObject ?? new JObject()).Properties())
        {
            foreach (var row in ((JArray)ds.Value).OfType<JObject>().ToList())
            {
                if (ClientSymbols.Any(s => { var v = Value(row, s); return v != null && clientUuids.Contains(v.ToLowerInvariant()); }))
                {
                    row.Remove();
                    removed++;
                }
            }
        }
        return removed;
    }

    public static IEnumerable<JObject> Rows(JObject seed, string dataset)
    {
        return Dataset(seed, dataset).OfType<JObject>();
    }

    public static JObject Row(params string[] symbolValues)
    {
        var row = new JObject();
        for (int i = 0; i + 1 < symbolValues.Length; i += 2)
            if (symbolValues[i + 1] != null)
                row[symbolValues[i]] = symbolValues[i + 1];
        return row;
    }
}
