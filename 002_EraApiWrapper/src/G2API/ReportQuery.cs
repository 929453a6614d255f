using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    /// <summary>
    /// A report over one ERA dataset: the columns (symbol ids) to return and the filters on symbols.
    /// Request (sent as one ERARequest):
    /// {"Era.Common.NetworkMessage.ConsoleApi.Reports.RpcGenerateReportRequest": {
    ///    "report": {
    ///      "datasetId": 21,                               ctor reportId
    ///      "resIdSymbolId": 315, "distinct": true,        only from the ctor (int, int, bool)
    ///      "columns": [ {"symbolId": 115, "header": "client_id"}, ... ],     in ReportColumn order
    ///      "filters": [ {"symbolId": 657, "operator": "IN", "values": ["uuid1", "uuid2"]}, ... ] }}}  = Filters
    /// Filters (each Add...Filter appends one; "" / null UUID list and DateTime.MinValue add nothing):
    ///   AddUUIDFilter, AddIntFilter: "IN" with the comma-separated values; AddResIDFilter, AddStringFilter, AddBoolFilter:
    ///   "EQUAL" with the one value ("true"/"false"); AddDateFilter: "GREATER_EQUAL" with "yyyy-MM-dd HH:mm:ss" (UTC);
    ///   AddNotNullFilter: "NOT_NULL" with no values; MergeFilters: appends the filters of another query.
    /// Reply:
    /// {"Era.Common.NetworkMessage.ConsoleApi.Reports.RpcGenerateReportResponse": {
    ///    "columns": [115, 2707, ...],                     symbol ids in request order
    ///    "rows": [ ["cell", "cell", ...], ... ] }}       every cell a string (or null)
    /// The rows become a DataTable with one string column per ReportColumn (named as it); any other reply (an error) gives null.
    /// </summary>
    public class ReportQuery : IEnumerable<ReportColumn>
    {
        private int reportId;
        private int resIdSymbolId;
        private bool distinct;
        private bool hasResIdSymbol = false;
        private List<ReportColumn> columns = new List<ReportColumn>();

        public JArray Filters { get; private set; } = new JArray();

        public ReportQuery(int reportId)
        {
            this.reportId = reportId;
        }

        public ReportQuery(int reportId, int resIdSymbolId, bool distinct) : this(reportId)
        {
            this.resIdSymbolId = resIdSymbolId;
            this.distinct = distinct;
            // The flag is needed because 0 and false cannot mark the values as absent.
            hasResIdSymbol = true;
        }

        public void Add(ReportColumn column)
        {
            columns.Add(column);
        }

        public IEnumerator<ReportColumn> GetEnumerator()
        {
            return columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void MergeFilters(ReportQuery query)
        {
            if (query == null)
                return;
            foreach (JToken filter in query.Filters)
                Filters.Add(filter.DeepClone());
        }

        public void AddUUIDFilter(int columnId, string uuids)
        {
            if (String.IsNullOrEmpty(uuids))
                return;
            // A string of only commas still adds an "IN" filter with an empty value list.
            addFilter(columnId, "IN", uuids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // level (0 at the one caller) is not part of the report request
        public void AddUUIDFilter(int columnId, string uuid, int level)
        {
            AddUUIDFilter(columnId, uuid);
        }

        public void AddDateFilter(int columnId, DateTime date)
        {
            if (date == DateTime.MinValue)
                return;
            // The date's Kind is ignored; the value is written as it stands, with no zone.
            addFilter(columnId, "GREATER_EQUAL", new string[] { date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) });
        }

        public void AddResIDFilter(int columnId, string resId)
        {
            addFilter(columnId, "EQUAL", new string[] { resId });
        }

        public void AddIntFilter(int columnId, string values)
        {
            // values must not be null, and an empty string adds an "IN" filter with no values.
            addFilter(columnId, "IN", values.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void AddStringFilter(int columnId, string value)
        {
            addFilter(columnId, "EQUAL", new string[] { value });
        }

        public void AddBoolFilter(int columnId, bool value)
        {
            addFilter(columnId, "EQUAL", new string[] { value ? "true" : "false" });
        }

        public void AddNotNullFilter(int columnId)
        {
            addFilter(columnId, "NOT_NULL", new string[] { });
        }

        private void addFilter(int columnId, string op, string[] values)
        {
            Filters.Add(new JObject(new JProperty("symbolId", columnId), new JProperty("operator", op), new JProperty("values", new JArray(values))));
        }

        // all rows of the report, null if the server did not answer with rows
        public DataTable GetData()
        {
            JObject report = new JObject();
            report.Add(new JProperty("datasetId", reportId));
            if (hasResIdSymbol)
            {
                report.Add(new JProperty("resIdSymbolId", resIdSymbolId));
                report.Add(new JProperty("distinct", distinct));
            }
            report.Add(new JProperty("columns", new JArray(columns.Select(c => new JObject(new JProperty("symbolId", c.ColumnId), new JProperty("header", c.Name))))));
            report.Add(new JProperty("filters", Filters));

            JToken rows;
            using (G2_Server.ERARequest eraRequest = new G2_Server.ERARequest("Era.Common.NetworkMessage.ConsoleApi.Reports.RpcGenerateReportRequest", false))
            {
                eraRequest.AddProperty("report", report);
                rows = eraRequest.Process().FindPropertyValue("rows");
            }
            // A reply with no "rows" array, such as an error reply, yields null rather than an
            // empty table.
            if (rows.Type != JTokenType.Array)
                return null;

            DataTable table = new DataTable();
            // Column names must be unique ignoring case, or DataTable throws.
            foreach (ReportColumn column in columns)
                table.Columns.Add(column.Name, typeof(string));

            foreach (JToken row in rows)
            {
                DataRow tableRow = table.NewRow();
                int i = 0;
                foreach (JToken cell in row)
                {
                    // Cells are matched to ReportColumns by position, so the reply must list them
                    // in request order. Extra cells are dropped, and null or missing cells stay
                    // DBNull.
                    if (i < columns.Count && cell.Type != JTokenType.Null)
                        tableRow[i] = (string)cell;
                    i++;
                }
                table.Rows.Add(tableRow);
            }
            return table;
        }

        // one row per value of the first column; every other column holds the distinct non-empty values joined by "|"
        public DataTable GetMergedRowData()
        {
            DataTable data = GetData();
            if (data == null)
                return null;

            // Clone copies only the schema, not the rows.
            DataTable merged = data.Clone();
            // Rows whose first cell is empty (DBNull) all fall into one group with a null key.
            foreach (var group in data.AsEnumerable().GroupBy(row => row.Field<string>(0)))
            {
                DataRow mergedRow = merged.NewRow();
                mergedRow[0] = group.Key;
                for (int i = 1; i < data.Columns.Count; i++)
                    mergedRow[i] = string.Join("|", group.Select(row => row.Field<string>(i)).Where(value => !string.IsNullOrEmpty(value)).Distinct());
                merged.Rows.Add(mergedRow);
            }
            return merged;
        }

        // one row per client_id: the one with the latest date in dateColumnName
        public DataTable GetMostRecentByClientID(string dateColumnName)
        {
            DataTable data = GetData();
            if (data == null)
                return null;

            DataTable recent = data.Clone();
            foreach (var group in data.AsEnumerable().GroupBy(row => row.Field<string>("client_id")))
                recent.ImportRow(group.OrderByDescending(row => parseDate(row.Field<string>(dateColumnName))).First());
            return recent;
        }

        private static DateTime parseDate(string value)
        {
            DateTime date;
            // When parsing fails, DateTime.MinValue is returned, so that row sorts as the oldest.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
        }
    }
}
