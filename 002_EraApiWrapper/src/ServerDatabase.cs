/*
 * Builds a DataTable for a requested table name from getSupportingData results. Simple names
 * return the fetched table directly. The threat, scan and task names copy fetched rows into a
 * fixed set of output columns, and any output column that is not mapped stays DBNull. The client
 * and client_alt names leave the switch for a shared block after it, which fetches up to nine
 * tables and left-joins them on client_id into one wide row per match. The syslogger names join
 * certificate data onto a client listing, and any other name throws.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Serialization;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        /// <summary>
        /// filterDate is passed only to the threat, scan, task, quarantine, client-list and MAC
        /// address fetches. UUIDFilter is passed only in the client block.
        /// </summary>
        public static DataTable queryDatabaseTable(string tablename, DateTime filterDate, string UUIDFilter = null)
        {
            // Starts empty and without columns. The branches that stop on a null fetch return it
            // unchanged, so those branches never return null.
            DataTable resultTable = new DataTable();
            switch (tablename)
            {
                case "client":
                case "client_alt":
                    break; // These will be handled

                case "allPolicies":
                    return getSupportingData(SupportingData.Policies);

                case "allPoliciesExt":
                    // The null-conditional column adds let a null fetch pass through: the loop
                    // below is then skipped and null is returned.
                    resultTable = getSupportingData(SupportingData.Policies);

                    resultTable?.Columns.Add("product");
                    resultTable?.Columns.Add("data");

                    if(resultTable != null && resultTable.Rows.Count > 0)
                    {
                        foreach(DataRow row in resultTable.Rows)
                        {
                            // Each policy id is looked up one at a time. Only a two-element result
                            // is used, with element 0 going to product and element 1 decoded into
                            // data; every other row keeps DBNull in both added columns.
                            var productAndData = Policy.GetPolicyDataProduct(row["id"].ToString());
                            if(productAndData != null && productAndData.Length == 2)
                            {
                                row["product"] = productAndData[0];
                                row["data"] = Policy.decodePolicyData(productAndData[1]);
                            }
                        }
                    }
                    return resultTable;

                case "allGroups":
                    return getSupportingData(SupportingData.Groups);

                case "allDynamicGroups":
                    return getSupportingData(SupportingData.DynamicGroups);

                case "license":
                    return getSupportingData(SupportingData.License);

                case "certificates":
                    return getSupportingData(SupportingData.Certificates);

                case "agentCertificates":
                    return getSupportingData(SupportingData.AgentCertificates);

                case "threat":

                    // The using block disposes the fetched table when the rebuilt table is
                    // returned. The output rows hold the string values copied out of it, not its
                    // rows.
                    using (var threatTable = getSupportingData(SupportingData.Threats, filterDate, false))
                    {
                        if (threatTable == null)
                            return resultTable;

                        resultTable = new DataTable();
                        // The output schema is fixed. computer_name, mac_address, primary_server
                        // and client_requested_policy_id are declared but never set in this
                        // branch, so they are DBNull in every row.
                        foreach (var column in new string[] {"threat_id", "client_name", "computer_name", "mac_address", "primary_server", "date_received", "date_occurred", "level", "scanner", "object", "name", "threat", "action", "user", "information", "client_requested_policy_id" })
                            resultTable.Columns.Add(column);

                        // Each source row is wrapped in an anonymous object, and the null check
                        // below tests the wrapped row. A row is added even if that check fails,
                        // and it then carries only DBNull values.
                        foreach (var threatrow in threatTable.AsEnumerable().Select(threats => new { threats }))
                        {
                            var resultRow = resultTable.NewRow();

                            if (threatrow.threats != null)
                            {
                                resultRow["threat_id"] = threatrow.threats.Field<string>("threat_id");
                                // client_name receives the source client_id, not a name. Both date
                                // columns are read from date_occurred, so date_received always
                                // equals date_occurred.
                                resultRow["client_name"] = threatrow.threats.Field<string>("client_id");
                                resultRow["date_received"] = threatrow.threats.Field<string>("date_occurred");
                                resultRow["date_occurred"] = threatrow.threats.Field<string>("date_occurred");
                                // level defaults to empty text, and only codes "3" and "5" are
                                // translated. For example, "3" becomes "warning", while "1", "2"
                                // or any other value leaves the empty string.
                                resultRow["level"] = "";

                                switch (threatrow.threats.Field<string>("level"))
                                {
                                    case "3":
                                        resultRow["level"] = "warning";
                                        break;
                                    case "5":
                                        resultRow["level"] = "error";
                                        break;
                                    case "1":
                                        break;
                                    case "2":
                                        break;
                                    default:
                                        break;
                                }

                                resultRow["scanner"] = threatrow.threats.Field<string>("scanner");
                                resultRow["object"] = threatrow.threats.Field<string>("object");
                                resultRow["name"] = threatrow.threats.Field<string>("name");
                                resultRow["threat"] = threatrow.threats.Field<string>("threat");
                                resultRow["action"] = threatrow.threats.Field<string>("action");
                                resultRow["user"] = threatrow.threats.Field<string>("user");
                                resultRow["information"] = threatrow.threats.Field<string>("information");
                            }

                            resultTable.Rows.Add(resultRow);
                        }
                        return resultTable;
                    }



                case "scan":
                    using (var scansTable = getSupportingData(SupportingData.Scans, filterDate, false))
                    {
                        if (scansTable == null)
                            return resultTable;

                        // As with threats, computer_name, mac_address, primary_server, type,
                        // details and client_requested_policy_id are declared but never filled
                        // here, so they remain DBNull.
                        foreach (var column in new string[] {"scan_id", "client_name", "computer_name", "mac_address", "primary_server", "date_received", "date_occurred", "scanned_targets", "scanned", "infected", "cleaned", "status", "user", "type", "scanner", "details", "client_requested_policy_id" })
                            resultTable.Columns.Add(column);

                        foreach (var scansrow in scansTable.AsEnumerable().Select(scans => new { scans }))
                        {
                            var resultRow = resultTable.NewRow();

                            if (scansrow.scans != null)
                            {
                                resultRow["scan_id"] = scansrow.scans.Field<string>("scan_id");
                                // client_name again holds the client_id, and date_received repeats
                                // date_occurred.
                                resultRow["client_name"] = scansrow.scans.Field<string>("client_id");
                                resultRow["date_occurred"] = scansrow.scans.Field<string>("date_occurred");
                                resultRow["date_received"] = scansrow.scans.Field<string>("date_occurred");
                                resultRow["scanned_targets"] = scansrow.scans.Field<string>("scanned_targets");
                                resultRow["scanned"] = scansrow.scans.Field<string>("scanned");
                                resultRow["infected"] = scansrow.scans.Field<string>("infected");
                                resultRow["cleaned"] = scansrow.scans.Field<string>("cleaned");
                                resultRow["status"] = scansrow.scans.Field<string>("status");
                                resultRow["scanner"] = scansrow.scans.Field<string>("scanner");
                                resultRow["user"] = scansrow.scans.Field<string>("user");
                            }

                            resultTable.Rows.Add(resultRow);

                        }
                        return resultTable;
                    }

                case "task":
                    // This fetch uses the overload that takes the date, an empty string and true,
                    // unlike the threat and scan fetches, which pass false.
                    using (var recenttasksTable = getSupportingData(SupportingData.TaskExecutionDetails, filterDate, "", true))
                    {
                        if (recenttasksTable == null)
                            return resultTable;

                        // date_to_deploy, created_by, primary_server, creation_date,
                        // client_mac_address, client_primary_server, client_state_text and
                        // client_requested_policy_id are never written in this branch.
                        foreach (var column in new string[] {"task_id", "state", "type", "name", "description", "date_to_deploy", "date_received", "details", "comment", "created_by", "primary_server", "creation_date", "client_name", "client_computer_name", "client_mac_address", "client_primary_server", "client_state_date", "client_state", "client_state_text", "client_requested_policy_id" })
                            resultTable.Columns.Add(column);

                        // Source values are read by column name and converted with ToString, so a
                        // DBNull value becomes an empty string. A source column that does not
                        // exist makes the indexer throw ArgumentException.
                        foreach (DataRow recenttasksrow in recenttasksTable.Rows)
                        {
                            DataRow row = resultTable.NewRow();
                            // Several fields are renamed on the way: trace goes to details,
                            // instance_id to comment, progress to client_state and task_status to
                            // state. date_received fills both date_received and client_state_date.
                            row["task_id"] = recenttasksrow["task_id"].ToString();
                            row["type"] = recenttasksrow["task_type"].ToString();
                            row["name"] = recenttasksrow["task_name"].ToString();
                            row["description"] = recenttasksrow["task_description"].ToString();
                            row["date_received"] = recenttasksrow["date_received"].ToString();
                            row["details"] = recenttasksrow["trace"].ToString();
                            row["client_computer_name"] = recenttasksrow["computer_name"].ToString();
                            row["client_name"] = recenttasksrow["client_id"].ToString();
                            row["client_state"] = recenttasksrow["progress"].ToString();
                            row["client_state_date"] = recenttasksrow["date_received"].ToString();
                            row["comment"] = recenttasksrow["instance_id"].ToString();
                            row["state"] = recenttasksrow["task_status"].ToString();
                            resultTable.Rows.Add(row);
                        }
                        return resultTable;
                    }

                case "quarantine":
                    // Returned without reshaping, so its columns are whatever that fetch produces.
                    return getSupportingData(SupportingData.Quarantine, filterDate, false);

                case "sysloggerClient":
                case "syslogger_client":
                    {
                        var sysloggerTable = new DataTable();

                        foreach (var column in new string[] {"id", "computer_name", "client_name", "ip", "domain", "mac_address", "cert_subject", "cert_serial", "cert_description"})
                            sysloggerTable.Columns.Add(column);

                        // The client listing is requested under the name "client". Its id column
                        // is the join key, matched against client_id in the syslogger certificate
                        // rows.
                        var clientsTable = queryDatabaseTable("client", "", null);
                        var sysloggerCertsTable = getSupportingData(SupportingData.SysloggerCerts);
                        var agentCertificatesTable = getSupportingData(SupportingData.AgentCertificates);

                        // This is a left outer join. A client with no syslogger certificate yields
                        // one row with sysCerts null and its cert columns DBNull. A client with
                        // two certificates yields two rows, one per certificate.
                        foreach (var item in
                                (from clients in clientsTable.AsEnumerable()
                                 join sysCerts in sysloggerCertsTable.AsEnumerable() on (string)clients["id"] equals (string)sysCerts["client_id"] into joined1
                                 from sysCerts in joined1.DefaultIfEmpty()
                                 select new { clients, sysCerts }
                                ))
                        {
                            DataRow row = sysloggerTable.NewRow();

                            if (item.clients != null)
                            {
                                row["id"] = item.clients.Field<string>("id");
                                row["computer_name"] = item.clients.Field<string>("computer_name");
                                row["client_name"] = item.clients.Field<string>("client_name");
                                row["ip"] = item.clients.Field<string>("ip");
                                row["domain"] = item.clients.Field<string>("domain");
                                row["mac_address"] = item.clients.Field<string>("mac_address");
                            }

                            if (item.sysCerts != null)
                            {
                                row["cert_subject"] = item.sysCerts.Field<string>("subject");
                                row["cert_serial"] = item.sysCerts.Field<string>("serial");

                                // The description comes from the first agent certificate whose
                                // serial equals the joined serial. Select() without a filter
                                // returns every row, so the whole agent table is scanned once for
                                // each joined row. If nothing matches, cert_description stays
                                // DBNull.
                                var filteredDescription = from o in agentCertificatesTable.Select()
                                                          where o.Field<string>("serial") == row["cert_serial"].ToString()
                                                          select o;
                                if (filteredDescription.Any())
                                {
                                    row["cert_description"] = filteredDescription.First().Field<string>("description");
                                }
                            }

                            sysloggerTable.Rows.Add(row);
                        }

                        return sysloggerTable;
                    }
                default:
                    // Any name not listed above, including null, reaches this default and throws a
                    // plain Exception.
                    throw new Exception("Exception: tablename not valid!");
            }

            // client_alt starts from the domain data, while client starts from the client list.
            // Both fetches receive filterDate and UUIDFilter.
            using (DataTable clientlistTable = getSupportingData(tablename == "client_alt" ? SupportingData.Domain : SupportingData.Clients, filterDate, UUIDFilter, false))
            {
                if (clientlistTable == null)
                    return resultTable;

                // Distinct client ids are joined with commas; for example, rows with client_id
                // "a", "b", "a" give "a,b". Only the client_alt path passes this string on.
                string clientIds = string.Join(",", clientlistTable.AsEnumerable().Select(row => row.Field<string>("client_id")).Distinct().ToArray());

                // Many of these columns are never written below and stay DBNull, for example
                // primary_server, rollback, restart_request and custom_info_1 to custom_info_3.
                foreach (var column in new string[] {"id", "client_name", "computer_name", "mac_address", "primary_server", "domain", "ip", "product_name", "product_version", "requested_policy_name", "requested_policy_id",
                    "actual_policy_name", "last_connected", "protection_status_text", "virus_signature_db", "last_threat_alert",
                    "last_threat_alert_date", "last_firewall_alert", "last_event_warning", "last_files_scanned", "last_files_infected", "last_files_cleaned", "last_scan_date", "rollback", "rollback_active_until", "restart_request",
                    "restart_request_date", "product_last_started", "product_install_date", "roaming_user", "new_client", "os_name", "os_platform", "hw_platform", "configuration", "configuration_date", "protection_status",
                    "protection_status_date", "protection_features", "protection_features_date", "system_information", "system_information_date", "sys_inspector", "sys_inspector_date", "custom_info_1", "custom_info_2", "custom_info_3", "comment" })
                    resultTable.Columns.Add(column);

                // For client_alt, full client rows are fetched using the id list. For client, the
                // list table already holds the client rows and is used directly.
                DataTable clientsTable = tablename == "client_alt" ? getSupportingData(SupportingData.Clients, clientIds, false) : clientlistTable;
                DataTable virusdefTable = getSupportingData(SupportingData.VirusDefinition, UUIDFilter, false);
                DataTable domainTable = getSupportingData(SupportingData.Domain, UUIDFilter, false);
                DataTable hostnameTable = getSupportingData(SupportingData.Hostname, UUIDFilter, false);
                DataTable scansbyclientTable = getSupportingData(SupportingData.ScansByClient, UUIDFilter, false);
                // Protection status is the only per-client table here fetched without UUIDFilter.
                // The join below still keeps only the rows whose client_id appears in
                // clientsTable.
                DataTable protectionstatusTable = getSupportingData(SupportingData.ProtectionStatus);
                // These start as empty tables and are replaced only for the client name. For
                // client_alt the joins on them find nothing, so the requested policy, applied
                // policy, MAC and IP columns stay DBNull.
                DataTable clientrequestedpolicyTable = new DataTable();
                DataTable clientappliedpolicyTable = new DataTable();
                DataTable macaddressTable = new DataTable();

                if (tablename != "client_alt")
                {
                    clientrequestedpolicyTable = getSupportingData(SupportingData.ClientRequestedPolicy, UUIDFilter, false);
                    clientappliedpolicyTable = getSupportingData(SupportingData.ClientAppliedPolicy, UUIDFilter, false);
                    macaddressTable = getSupportingData(SupportingData.MacAddress, filterDate, UUIDFilter, false);
                }

                // This is a chain of left outer joins on client_id, where each DefaultIfEmpty
                // keeps an unmatched client and gives it a null partner. Matches multiply: a
                // client with two MAC rows and two domain rows produces four output rows.
                foreach (var item in
                    (from clients in clientsTable.AsEnumerable()
                     join macaddress in macaddressTable.AsEnumerable() on (string)clients["client_id"] equals (string)macaddress["client_id"] into joined1
                     from macaddress in joined1.DefaultIfEmpty()
                     join domain in domainTable.AsEnumerable() on (string)clients["client_id"] equals (string)domain["client_id"]  into joined3
                     from domain in joined3.DefaultIfEmpty()
                     join virusdefs in virusdefTable.AsEnumerable() on (string)clients["client_id"] equals (string)virusdefs["client_id"] into joined4
                     from virusdefs in joined4.DefaultIfEmpty()
                     join scans in scansbyclientTable.AsEnumerable() on (string)clients["client_id"] equals (string)scans["client_id"] into joined5
                     from scans in joined5.DefaultIfEmpty()
                     join protection in protectionstatusTable.AsEnumerable() on (string)clients["client_id"] equals (string)protection["client_id"] into joined6
                     from protection in joined6.DefaultIfEmpty()
                     join policy in clientrequestedpolicyTable.AsEnumerable() on (string)clients["client_id"] equals (string)policy["client_id"] into joined7
                     from policy in joined7.DefaultIfEmpty()
                     join appliedpolicy in clientappliedpolicyTable.AsEnumerable() on (string)clients["client_id"] equals (string)appliedpolicy["client_id"] into joined8
                     from appliedpolicy in joined8.DefaultIfEmpty()
                     join hostname in hostnameTable.AsEnumerable() on (string)clients["client_id"] equals (string)hostname["client_id"] into joined9
                     from hostname in joined9.DefaultIfEmpty()
                     select new { clients, macaddress, domain, hostname, virusdefs, scans, protection, policy, appliedpolicy }
                    ))
                {
                    DataRow resultRow = resultTable.NewRow();

                    if (item.clients != null)
                    {
                        // id is filled from the source client_id, so output ids and client_id keys
                        // are the same values.
                        resultRow["id"] = item.clients.Field<string>("client_id");
                        resultRow["client_name"] = item.clients.Field<string>("client_name");
                        resultRow["product_name"] = item.clients.Field<string>("product_name");
                        resultRow["product_version"] = item.clients.Field<string>("product_version");
                        resultRow["os_name"] = item.clients.Field<string>("os_name");
                        resultRow["os_platform"] = item.clients.Field<string>("os_platform");
                        resultRow["hw_platform"] = item.clients.Field<string>("hw_platform");
                        resultRow["last_connected"] = item.clients.Field<string>("last_connected");
                    }

                    if (item.domain != null)
                    {
                        resultRow["domain"] = item.domain.Field<string>("domain");
                    }

                    if (item.hostname != null)
                    {
                        resultRow["computer_name"] = item.hostname.Field<string>("computer_name");
                    }

                    if (item.protection != null)
                    {
                        resultRow["protection_status_text"] = item.protection.Field<string>("protection_status_text");
                    }

                    if (item.virusdefs != null)
                    {
                        resultRow["virus_signature_db"] = item.virusdefs.Field<string>("version");
                    }

                    if (item.appliedpolicy != null)
                    {
                        resultRow["actual_policy_name"] = item.appliedpolicy.Field<string>("actual_policy_name");
                    }

                    if (item.macaddress != null)
                    {
                        // The MAC text is normalised by removing dashes and lowering the case, so
                        // "00-1A-2B-3C-4D-5E" becomes "001a2b3c4d5e". ip is taken from the same
                        // MAC row, so it is only set when a MAC row matched.
                        resultRow["mac_address"] = item.macaddress.Field<string>("mac_address").Replace("-", "").ToLower();
                        resultRow["ip"] = item.macaddress.Field<string>("ip");
                    }

                    if (item.scans != null)
                    {
                        resultRow["last_files_scanned"] = item.scans.Field<string>("last_files_scanned");
                        resultRow["last_files_infected"] = item.scans.Field<string>("last_files_infected");
                        resultRow["last_files_cleaned"] = item.scans.Field<string>("last_files_cleaned");
                        resultRow["last_scan_date"] = item.scans.Field<string>("last_scan_date");
                    }

                    if (item.policy != null)
                    {
                        resultRow["requested_policy_name"] = item.policy.Field<string>("requested_policy_name");
                        resultRow["requested_policy_id"] = item.policy.Field<string>("requested_policy_id");
                    }

                    resultTable.Rows.Add(resultRow);
                }
                // The using block disposes clientlistTable on return. For the client name that is
                // the same object as clientsTable, which has been fully read by this point.
                return resultTable;
            }
        }
    }
}
