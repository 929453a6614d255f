// Stand-in for Kaseya VSA's host API: the connection to Kaseya's database (ksubscribers), here PostgreSQL through
// Npgsql. The connection string comes from the site's web.config (connectionStrings, name "ksubscribers") or, outside
// a web site (tests), from the environment variable KASEYA_DB.
using System;
using System.Configuration;
using System.Data;
using System.Web.Configuration;
using System.Web.Hosting;
using Npgsql;

namespace Kaseya.DataAccess
{
    internal static class Database
    {
        public static string ConnectionString
        {
            get
            {
                if (!HostingEnvironment.IsHosted)
                    return Environment.GetEnvironmentVariable("KASEYA_DB");
                ConnectionStringSettings setting = WebConfigurationManager.ConnectionStrings["ksubscribers"];
                return setting != null ? setting.ConnectionString : Environment.GetEnvironmentVariable("KASEYA_DB");
            }
        }

        public static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public static DataTable Fill(NpgsqlCommand command)
        {
            var table = new DataTable();
            using (var adapter = new NpgsqlDataAdapter(command))
                adapter.Fill(table);
            return table;
        }

        public static DataTable Query(string sql)
        {
            using (NpgsqlConnection connection = Open())
            using (var command = new NpgsqlCommand(TSqlRewriter.Rewrite(sql), connection))
                return Fill(command);
        }

        public static object Scalar(string sql)
        {
            using (NpgsqlConnection connection = Open())
            using (var command = new NpgsqlCommand(TSqlRewriter.Rewrite(sql), connection))
                return command.ExecuteScalar();
        }

        public static int NonQuery(string sql)
        {
            using (NpgsqlConnection connection = Open())
            using (var command = new NpgsqlCommand(TSqlRewriter.Rewrite(sql), connection))
                return command.ExecuteNonQuery();
        }
    }
}
