// Stand-in for Kaseya VSA's host API: Kaseya.Commons.DataAccess.ADO.ADOGateway, the stored-procedure gateway.
// A procedure "schema.proc" is the PostgreSQL function of that name, called as SELECT * FROM schema.proc("a" => v, ...)
// with the input and input-output parameters (name without @, lower case). Its one row holds a column per output and
// input-output parameter (OUT/INOUT, copied back into the DbParameters) and return_value (returned by
// ExecuteScalarIntSProc, 0 if absent). Values are converted to
// the parameter's DbType and handed over untyped, so PostgreSQL converts them to the function's argument types as
// SQL Server does; a System.Data.SqlClient.SqlParameter holding a DataTable (table-valued parameter) arrives as a json
// array of row objects keyed by the DataTable's column names.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace Kaseya.Commons.DataAccess.ADO
{
    public static class ADOGateway
    {
        public static DbParameter CreateParameter(string name, DbType type, ParameterDirection direction, object value)
        {
            return new SqlParameter { ParameterName = name, DbType = type, Direction = direction, Value = value };
        }

        public static DbParameter CreateParameter(string name, DbType type, int size, ParameterDirection direction, object value)
        {
            return new SqlParameter { ParameterName = name, DbType = type, Size = size, Direction = direction, Value = value };
        }

        public static void ExecuteNonQuerySProc(string proc, DbParameter[] p)
        {
            Call(proc, p);
        }

        public static int ExecuteScalarIntSProc(string proc, params DbParameter[] p)
        {
            DataTable result = Call(proc, p);
            if (result.Rows.Count == 0 || !result.Columns.Contains("return_value") || result.Rows[0]["return_value"] is DBNull)
                return 0;
            return Convert.ToInt32(result.Rows[0]["return_value"], CultureInfo.InvariantCulture);
        }

        private static DataTable Call(string proc, DbParameter[] p)
        {
            p = p ?? new DbParameter[0];
            using (NpgsqlConnection connection = Kaseya.DataAccess.Database.Open())
            using (var command = new NpgsqlCommand())
            {
                command.Connection = connection;
                var sql = new StringBuilder("SELECT * FROM " + proc + "(");
                for (int i = 0; i < p.Length; i++)
                {
                    // Output and return-value parameters are left out of the call, because
                    // PostgreSQL gives OUT arguments back in the result row, not as call
                    // arguments.
                    if (p[i].Direction == ParameterDirection.Output || p[i].Direction == ParameterDirection.ReturnValue)
                        continue;
                    if (command.Parameters.Count > 0) sql.Append(", ");
                    sql.Append('"').Append(Name(p[i])).Append("\" => @p").Append(i);
                    command.Parameters.Add(new NpgsqlParameter("p" + i, NpgsqlDbType.Unknown) { Value = Text(p[i]) });
                }
                command.CommandText = sql.Append(")").ToString();
                DataTable result = Kaseya.DataAccess.Database.Fill(command);

                foreach (DbParameter parameter in p)
                {
                    if (parameter.Direction == ParameterDirection.Input || result.Rows.Count == 0)
                        continue;
                    string column = parameter.Direction == ParameterDirection.ReturnValue ? "return_value" : Name(parameter);
                    if (result.Columns.Contains(column))
                        parameter.Value = FromDb(result.Rows[0][column], parameter.DbType);
                }
                return result;
            }
        }

        private static string Name(DbParameter p)
        {
            return p.ParameterName.TrimStart('@').ToLowerInvariant();
        }

        private static Type ClrType(DbType type)
        {
            switch (type)
            {
                case DbType.Byte: return typeof(byte);
                case DbType.Int16: return typeof(short);
                case DbType.Int32: return typeof(int);
                case DbType.Int64: return typeof(long);
                case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: return typeof(decimal);
                case DbType.Double: return typeof(double);
                case DbType.Single: return typeof(float);
                case DbType.Boolean: return typeof(bool);
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: return typeof(DateTime);
                case DbType.Guid: return typeof(Guid);
                default: return typeof(string);
            }
        }

        private static object FromDb(object value, DbType type)
        {
            if (value is DBNull)
                return DBNull.Value;
            if (ClrType(type) == typeof(Guid))
                return new Guid(value.ToString());
            return System.Convert.ChangeType(value, ClrType(type), CultureInfo.InvariantCulture);
        }

        // the parameter's value, converted to its DbType, as text (DBNull for null)
        private static object Text(DbParameter p)
        {
            // Size is never read, so a string is sent in full; SqlClient sends at most Size
            // characters of an input value.
            object value = p.Value;
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (p is SqlParameter && value is DataTable)
                return Json((DataTable)value);
            if (ClrType(p.DbType) != typeof(string) && ClrType(p.DbType) != typeof(Guid))
                value = System.Convert.ChangeType(value, ClrType(p.DbType), CultureInfo.InvariantCulture);
            return Format(value);
        }

        private static string Format(object value)
        {
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            if (value is double)
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float)
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Json(DataTable table)
        {
            var sb = new StringBuilder("[");
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                    continue;
                if (sb.Length > 1) sb.Append(',');
                sb.Append('{');
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    if (c > 0) sb.Append(',');
                    JsonString(sb, table.Columns[c].ColumnName);
                    sb.Append(':');
                    object value = row[c];
                    if (value is DBNull || value == null)
                        sb.Append("null");
                    else if (value is bool)
                        sb.Append((bool)value ? "true" : "false");
                    else if (value is byte || value is short || value is int || value is long || value is decimal || value is double || value is float
                        || value is sbyte || value is ushort || value is uint || value is ulong)
                        sb.Append(Format(value));
                    else
                        JsonString(sb, value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) : Format(value));
                }
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        private static void JsonString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
