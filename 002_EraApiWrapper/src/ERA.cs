/*
 * Builds tabular reports and management calls for a remote management server, and does so in two
 * ways. Report lookups assemble a ReportQuery from numbered columns and fixed filters and return a
 * DataTable. RPC calls build JSON payloads with Newtonsoft JObject, send them through ERARequest
 * and read fields back from the ERAResponse. getSupportingData is the central dispatcher: its
 * shorter overloads only fill in defaults, and each enum case picks the report id, columns and
 * extra filters, then GetData, GetMergedRowData or GetMostRecentByClientID. The nested classes
 * cover dynamic groups and templates, activation tasks, a raw configuration RPC pass-through and
 * certificate handling, and some of their calls depend on a request made just before them.
 */
using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace EraApiWrapper
{
    /// <summary>
    /// Wrappers for database queries and ERA requests to the ESMC server (some request are still made to the database)
    /// </summary>
    public partial class G2_Server
    {
        /// <summary>
        /// With no date, UUID or filters given, default(DateTime) equals DateTime.MinValue, so
        /// MacAddress takes its undated path and mostRecent stays false.
        /// </summary>
        public static DataTable getSupportingData(SupportingData data)
        {
            return getSupportingData(data, default(DateTime), "", false, null);
        }

        /// <summary>
        /// Forwards caller-supplied filters, which get merged into whichever query the chosen case
        /// builds, while the date stays at DateTime.MinValue, the UUID filter is empty and
        /// mostRecent is off.
        /// </summary>
        public static DataTable getSupportingData(SupportingData data, ReportQuery Filters)
        {
            return getSupportingData(data, default(DateTime), "", false, Filters);
        }

        /// <summary>
        /// A real date is not DateTime.MinValue, so passing one switches the MacAddress case from
        /// merged rows to plain GetData and feeds every case that calls AddDateFilter.
        /// </summary>
        public static DataTable getSupportingData(SupportingData data, DateTime filterDate, bool mostRecent = false)
        {
            return getSupportingData(data, filterDate, "", mostRecent, null);
        }

        /// <summary>
        /// Same as the date overload, but also forwards the UUID string used by cases that call
        /// AddUUIDFilter.
        /// </summary>
        public static DataTable getSupportingData(SupportingData data, DateTime filterDate, string UUIDFilter, bool mostRecent = false)
        {
            return getSupportingData(data, filterDate, UUIDFilter, mostRecent, null);
        }

        public static DataTable getSupportingData(SupportingData data, string UUIDFilter = "", bool mostRecent = false)
        {
            // A call with only data binds to the one-argument overload rather than this one,
            // because C# prefers candidates that need no default arguments; both end with the same
            // defaults.
            return getSupportingData(data, default(DateTime), UUIDFilter, mostRecent, null);
        }

        // gets data for common tables, usually done on all clients
        public static DataTable getSupportingData(SupportingData data, DateTime filterDate, string UUIDFilter, bool mostRecent, ReportQuery Filters)
        {
            // Each case builds a fresh query, so no state carries between calls; mostRecent is
            // read only by TaskExecutionDetails and Scans, and filterDate only where AddDateFilter
            // is called or, for MacAddress, where it is compared.
            ReportQuery query;

            switch (data)
            {
                case SupportingData.Clients:
                    {
                        // Each ReportColumn pairs a numeric report column id with the DataTable
                        // column name callers read; in every case that merges caller filters,
                        // MergeFilters runs before the case's own fixed filters are added.
                        query = new ReportQuery(21)
                            {
                                new ReportColumn(115, "client_id"), 
                                new ReportColumn(2707, "product_name"),
                                new ReportColumn(2708, "product_version"),
                                new ReportColumn(644, "client_name"),
                                new ReportColumn(114, "last_connected"),
                                new ReportColumn(379, "os_name"),
                                new ReportColumn(377, "os_platform"),
                                new ReportColumn(381, "hw_platform"),
                            };
                        // Filters is null when reached through the overloads without a
                        // ReportQuery, and it is passed on unchanged.
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.ClientsByConnected:
                    {
                        query = new ReportQuery(22)
                            {
                                new ReportColumn(115, "client_id"), 
                                new ReportColumn(114, "last_connected")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        // The date filter targets column 114, the same id selected as
                        // last_connected.
                        query.AddDateFilter(114, filterDate);
                        return query.GetData();
                    }

                case SupportingData.MacAddress:
                    {
                        // NOTE: When using MAC address and IP columns, the network id (315) MUST be in the filter
                        // otherwise all rows obtained by GetMergedRowData will have empty string values instead of the actual values
                        // in IP and Address

                        query = new ReportQuery(10032, 315, true)
                            {
                                new ReportColumn(657, "client_id"), 
                                new ReportColumn(313, "mac_address"),
                                new ReportColumn(314, "ip"),
                                new ReportColumn(311, "received_date")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        query.AddDateFilter(311, filterDate);
                        // This fixed resource-id filter on 315 is added after the caller's filters
                        // and after the UUID and date filters.
                        query.AddResIDFilter(315, "25769803777");


                        // The overloads without a date pass default(DateTime), which equals
                        // DateTime.MinValue, so getSupportingData(SupportingData.MacAddress)
                        // returns GetMergedRowData while
                        // getSupportingData(SupportingData.MacAddress, someDate) returns GetData;
                        // AddDateFilter receives the same value on both paths.
                        if (filterDate == DateTime.MinValue)
                        {
                            return query.GetMergedRowData();
                        }
                        else
                        {
                            return query.GetData();
                        }
                    }

                // primary endpoint protection
                case SupportingData.ProtectionStatus:
                    {
                        // The client_id column here is 221, while the UUID filter is applied on
                        // column 657, which is not among the selected columns; rows come back
                        // through GetMergedRowData.
                        query = new ReportQuery(10023)
                            {
                                new ReportColumn(221, "client_id"), 
                                new ReportColumn(1792, "protection_status_text"),
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetMergedRowData();
                    }

                // client's domain - NOT FQDN COMPUTER NAME
                case SupportingData.Domain:
                    {
                        // Domain and Hostname query the same report 10026 and read the same column
                        // 275; only the resource id passed to AddResIDFilter on column 274
                        // differs, so that value alone decides which of the two names fills the
                        // column.
                        query = new ReportQuery(10026)
                            {
                                new ReportColumn(657, "client_id"), 
                                new ReportColumn(275, "domain")
                            };
                        query.MergeFilters(Filters);
                        query.AddResIDFilter(274, "508906757892866566");
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetData();
                    }

                // Hostname of the computer
                case SupportingData.Hostname:
                    {
                        // Same report and column as Domain, told apart only by the resource id
                        // filtered on 274.
                        query = new ReportQuery(10026)
                            {
                                new ReportColumn(657, "client_id"), 
                                new ReportColumn(275, "computer_name")
                            };
                        query.MergeFilters(Filters);
                        query.AddResIDFilter(274, "508906757892866565");
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetData();
                    }

                // Virus signatures for SOLVEREN clients
                case SupportingData.VirusDefinition:
                    {
                        query = new ReportQuery(10156)
                            {
                                new ReportColumn(657, "client_id"), 
                                new ReportColumn(1951, "date"),
                                new ReportColumn(1950, "version")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetData();
                    }

                // Latest scan information for all clients that have scalled
                case SupportingData.ScansByClient:
                    {
                        // AddNotNullFilter on 2450 removes rows without a scan date, and
                        // GetMostRecentByClientID is then handed last_scan_date, the name given to
                        // that same column 2450.
                        query = new ReportQuery(38)
                            {
                                new ReportColumn(2448, "client_id"), 
                                new ReportColumn(2450, "last_scan_date"),
                                new ReportColumn(2756, "last_files_scanned"),
                                new ReportColumn(2757, "last_files_infected"),
                                new ReportColumn(2758, "last_files_cleaned")
                            };
                        query.MergeFilters(Filters);
                        query.AddNotNullFilter(2450);
                        query.AddUUIDFilter(2448, UUIDFilter);
                        return query.GetMostRecentByClientID("last_scan_date");
                    }

                case SupportingData.ClientAppliedPolicy:
                    {
                        // ClientAppliedPolicy and ClientRequestedPolicy read the same name and id
                        // columns, 808 and 806, but from different reports, 10206 and 20.
                        query = new ReportQuery(10206)
                            {
                                new ReportColumn(657, "client_id"), 
                                new ReportColumn(808, "actual_policy_name"),
                                new ReportColumn(806, "actual_policy_id")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetMergedRowData();
                    }

                case SupportingData.Policies:
                    {
                        // Policies reuses report 20 with neither the 803 filter nor a UUID filter,
                        // so UUIDFilter, filterDate and mostRecent have no effect here.
                        query = new ReportQuery(20)
                            {
                                new ReportColumn(806, "id"), 
                                new ReportColumn(808, "name"),
                                new ReportColumn(809, "description")
                            };
                        query.MergeFilters(Filters);
                        return query.GetData();
                    }

                case SupportingData.ClientRequestedPolicy:
                    {
                        query = new ReportQuery(20)
                            {
                                new ReportColumn(801, "client_id"), 
                                new ReportColumn(808, "requested_policy_name"),
                                new ReportColumn(806, "requested_policy_id")
                            };
                        query.MergeFilters(Filters);
                        // Requested policies are narrowed by a fixed integer filter on column 803
                        // and filtered by UUID on column 801, the column selected as client_id.
                        query.AddIntFilter(803, "83");
                        query.AddUUIDFilter(801, UUIDFilter);
                        return query.GetMergedRowData();
                    }

                case SupportingData.Groups:
                    {
                        // Static groups come from report 22 and dynamic groups from report 11,
                        // each built with the three-argument constructor naming the group-name
                        // column; the UUID filter is applied to the group id column, so UUIDFilter
                        // selects groups, not clients.
                        query = new ReportQuery(22, 673, true)
                            {
                                new ReportColumn(692, "group_id"), 
                                new ReportColumn(673, "group_name"),
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(692, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.DynamicGroups:
                    {
                        query = new ReportQuery(11, 679, true)
                            {
                                new ReportColumn(698, "group_id"), 
                                new ReportColumn(679, "group_name"),
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(698, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.License:
                    {
                        // Only the caller's Filters apply; the UUID, date and mostRecent arguments
                        // are not used.
                        query = new ReportQuery(32)
                            {
                                new ReportColumn(2237, "licensed_to"), 
                                new ReportColumn(2234, "license_clients"),
                                new ReportColumn(2230, "license_expires"),
                                new ReportColumn(2233, "product_name"),
                                new ReportColumn(2228, "license_id"),
                                new ReportColumn(2229, "license_partnerID")
                            };
                        query.MergeFilters(Filters);
                        return query.GetData();
                    }


                case SupportingData.TaskExecutionDetails:
                    {
                        query = new ReportQuery(10214)
                            {
                                new ReportColumn(2838, "date_received"), 
                                new ReportColumn(611, "task_name"),
                                new ReportColumn(613, "task_description"),
                                new ReportColumn(2846, "instance_id"),
                                new ReportColumn(621, "task_id"),
                                new ReportColumn(2850, "task_status"),
                                new ReportColumn(625, "task_type"),
                                new ReportColumn(644, "computer_name"),
                                new ReportColumn(657, "client_id"),
                                new ReportColumn(2848, "progress"),
                                new ReportColumn(2913, "trace")
                            };
                        query.MergeFilters(Filters);
                        // The date filter applies to the received date column 2838.
                        query.AddDateFilter(2838, filterDate);
                        // Here mostRecent narrows rows by task status through AddIntFilter instead
                        // of choosing one row per client as the Scans case does.
                        if(mostRecent)
                        {
                            query.AddIntFilter(2850, "40,30");      // 40 - completed successfully | 30 - completed with errors
                        }
                        return query.GetData();
                    }

                case SupportingData.TaskTriggerTargets:
                    {
                        // Neither trigger case calls MergeFilters or any Add*Filter, so Filters,
                        // UUIDFilter, filterDate and mostRecent are all ignored and the query
                        // carries no filters.
                        query = new ReportQuery(9)
                            {
                                new ReportColumn(621, "task_id"), 
                                new ReportColumn(796, "target_id"),
                                new ReportColumn(798, "target_type"),
                                new ReportColumn(611, "task_name"),
                                new ReportColumn(613, "task_description"),
                                new ReportColumn(625, "task_type"),
                                new ReportColumn(617, "trigger_id"),
                                new ReportColumn(626, "trigger_type"),
                                new ReportColumn(799, "trigger_target"),
                                new ReportColumn(800, "trigger_target_description")
                            };
                        return query.GetData();
                    }

                case SupportingData.TaskTriggerGroups:
                    {
                        // Columns 3062 and 3064 to 3068 keep their numeric ids as DataTable column
                        // names, so callers address them as "3062" and so on.
                        query = new ReportQuery(51)
                            {
                                new ReportColumn(621, "task_id"), 
                                new ReportColumn(611, "name"),
                                new ReportColumn(613, "description"),
                                new ReportColumn(625, "type"),
                                new ReportColumn(3062, "3062"),
                                new ReportColumn(3064, "3064"),
                                new ReportColumn(3065, "3065"),
                                new ReportColumn(3066, "3066"),
                                new ReportColumn(3067, "3067"),
                                new ReportColumn(3068, "3068"),
                                new ReportColumn(3070, "group_creation_date"),
                                new ReportColumn(3072, "group_modification_date"),
                                new ReportColumn(3063, "trigger_group_id")
                            };
                        return query.GetData();
                    }

                case SupportingData.AgentCertificates:
                    {
                        // AgentCertificates and Certificates share report 10 and the same columns
                        // except serial; only this case adds AddStringFilter on the product column
                        // 603 with "Agent".
                        query = new ReportQuery(10)
                            {
                                new ReportColumn(587, "description"), 
                                new ReportColumn(593, "uuid"),
                                new ReportColumn(596, "valid_from"),
                                new ReportColumn(598, "valid_till"),
                                new ReportColumn(603, "product"),
                                new ReportColumn(599, "issuer"),
                                new ReportColumn(592, "issuer_uuid"),
                                new ReportColumn(601, "serial")
                            };
                        query.MergeFilters(Filters);
                        query.AddStringFilter(603, "Agent");
                        query.AddUUIDFilter(593, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.Certificates:
                    {
                        query = new ReportQuery(10)
                            {
                                new ReportColumn(587, "description"), 
                                new ReportColumn(593, "uuid"),
                                new ReportColumn(596, "valid_from"),
                                new ReportColumn(598, "valid_till"),
                                new ReportColumn(603, "product"),
                                new ReportColumn(599, "issuer"),
                                new ReportColumn(592, "issuer_uuid"),
                            };
                        query.MergeFilters(Filters);
                        // The UUID filter uses column 593, the column selected as uuid, so
                        // UUIDFilter picks certificates by their own uuid.
                        query.AddUUIDFilter(593, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.SysloggerCerts:
                    {
                        query = new ReportQuery(10006)
                            {
                                new ReportColumn(657, "client_id"), 
                                new ReportColumn(91, "serial"),
                                new ReportColumn(89, "subject")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.Threats:
                    {
                        // AddBoolFilter(2425, false) sits between the caller's filters and the
                        // UUID and date filters.
                        query = new ReportQuery(10140)
                            {
                                new ReportColumn(2361, "threat_id"), 
                                new ReportColumn(657, "client_id"),
                                new ReportColumn(1671, "date_occurred"),
                                new ReportColumn(1670, "level"),
                                new ReportColumn(1675, "threat"),
                                new ReportColumn(1677, "scanner"),
                                new ReportColumn(1680, "object"),
                                new ReportColumn(1681, "name"),
                                new ReportColumn(1682, "action"),
                                new ReportColumn(1686, "user"),
                                new ReportColumn(1688, "information")
                            };
                        query.MergeFilters(Filters);
                        query.AddBoolFilter(2425, false);
                        query.AddUUIDFilter(657, UUIDFilter);
                        query.AddDateFilter(1671, filterDate);
                        return query.GetData();
                    }

                case SupportingData.GroupRelations:
                    {
                        query = new ReportQuery(2)
                            {
                                new ReportColumn(814, "id"), 
                                new ReportColumn(818, "parent"),
                                new ReportColumn(816, "name"),
                            };
                        query.MergeFilters(Filters);
                        return query.GetData();
                    }

                case SupportingData.Scans:
                    {
                        // Both the date filter and the most-recent selection use date_occurred,
                        // column 1692.
                        query = new ReportQuery(10142)
                            {
                                new ReportColumn(2362, "scan_id"), 
                                new ReportColumn(657, "client_id"),
                                new ReportColumn(1692, "date_occurred"),
                                new ReportColumn(1695, "scanned_targets"),
                                new ReportColumn(1696, "scanned"),
                                new ReportColumn(1697, "infected"),
                                new ReportColumn(1698, "cleaned"),
                                new ReportColumn(1699, "status"),
                                new ReportColumn(1701, "scanner"),
                                new ReportColumn(1705, "user")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        query.AddDateFilter(1692, filterDate);
                        if (mostRecent)
                        {
                            // With mostRecent, GetMostRecentByClientID is handed date_occurred;
                            // otherwise every matching scan row comes back through GetData.
                            return query.GetMostRecentByClientID("date_occurred");
                        }
                        else
                        {
                            return query.GetData();
                        }
                    }

                case SupportingData.Tasks:
                    {
                        // The UUID filter applies to the task id column 621, so UUIDFilter selects
                        // tasks here, not clients.
                        query = new ReportQuery(47)
                            {
                                new ReportColumn(621, "task_id"), 
                                new ReportColumn(611, "name"),
                                new ReportColumn(613, "description"),
                                new ReportColumn(625, "type"),
                                new ReportColumn(2860, "creation_date")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(621, UUIDFilter);
                        return query.GetData();
                    }

                case SupportingData.Quarantine:
                    {
                        // Quarantine applies the caller's filters and a date filter on
                        // date_received (534) but never calls AddUUIDFilter, so UUIDFilter and
                        // mostRecent are not used.
                        query = new ReportQuery(10186)
                            {
                                new ReportColumn(644, "computer_name"),
                                new ReportColumn(657, "client_name"),
                                new ReportColumn(542, "occurred_first"),
                                new ReportColumn(534, "date_received"),
                                new ReportColumn(538, "hash"),
                                new ReportColumn(543, "hits"),
                                new ReportColumn(536, "object_name"),
                                new ReportColumn(2442, "path"),
                                new ReportColumn(2443, "password"),
                                new ReportColumn(2532, "restorable"),
                                new ReportColumn(1939, "threat_flags"),
                                new ReportColumn(1938, "threat_name"),
                                new ReportColumn(1937, "threat_type"),
                                new ReportColumn(1940, "user_reason")
                            };
                        query.MergeFilters(Filters);
                        query.AddDateFilter(534, filterDate);
                        return query.GetData();
                    }

                case SupportingData.StoredConfiguration:
                    {
                        // The three-argument constructor passes false here, unlike MacAddress,
                        // Groups and DynamicGroups, and names the log date column 1889 as its
                        // second argument.
                        query = new ReportQuery(10150, 1889, false)
                            {
                                new ReportColumn(657, "client_id"),
                                new ReportColumn(644, "client_name"),
                                new ReportColumn(673, "static_group"),
                                new ReportColumn(1891, "product_type"),
                                new ReportColumn(1889, "log_date"),
                                new ReportColumn(2350, "csn")
                            };
                        query.MergeFilters(Filters);
                        query.AddIntFilter(1891, "25769803779");       // 25769803779 = Endpoint 
                        return query.GetData();
                    }


                case SupportingData.Tester:
                    {
                        // Same report and columns as Threats, but without the AddBoolFilter(2425,
                        // false) step.
                        query = new ReportQuery(10140)
                            {
                                new ReportColumn(2361, "threat_id"), 
                                new ReportColumn(657, "client_id"),
                                new ReportColumn(1671, "date_occurred"),
                                new ReportColumn(1670, "level"),
                                new ReportColumn(1675, "threat"),
                                new ReportColumn(1677, "scanner"),
                                new ReportColumn(1680, "object"),
                                new ReportColumn(1681, "name"),
                                new ReportColumn(1682, "action"),
                                new ReportColumn(1686, "user"),
                                new ReportColumn(1688, "information")
                            };
                        query.MergeFilters(Filters);
                        query.AddUUIDFilter(657, UUIDFilter);
                        query.AddDateFilter(1671, filterDate);
                        return query.GetData();
                    }
            }
            // Reached for any SupportingData value that has no case above, so callers must handle
            // a null table.
            return null;
        }

        public static DataTable GetRowCount(SupportingData data, DateTime filterDate, string UUIDFilter = "")
        {
            switch (data)
            {
                case SupportingData.Clients:
                    {
                        return null;
                    }

                default:
                    return null;
            }
        }

        public class DynamicGroup
        {
            /// <summary>
            /// Passed as logicOperator in createDynamicGroupTemplate to join the template's
            /// filters; AND is the default there.
            /// </summary>
            public enum TemplateLogicOperator
            {
                AND,
                OR,
                NAND,
                NOR
            }
            // gets all clients in a dynamic group using the dynamic group uuid
            public static DataTable getClientsInGroup(string groupUuid)
            {
                // Clients are matched by the dynamic group uuid on column 698 using the
                // AddUUIDFilter overload that takes an extra argument, here 0.
                ReportQuery query = new ReportQuery(22)
                    {
                        new ReportColumn(115, "client_id"),
                        new ReportColumn(644, "client_name")
                    };
                query.AddUUIDFilter(698, groupUuid, 0);
                return query.GetData();
            }

            // get group id/uuid from ERA server by group name
            // group id is required to perform actions in the dynamic group, such as adding and removing clients
            public static string getGroupIdByName(string groupName)
            {
                // Every dynamic group is fetched and the name is searched locally; the constructor
                // and columns match the DynamicGroups case of getSupportingData.
                ReportQuery query = new ReportQuery(11, 679, true)
                    {
                        new ReportColumn(698, "group_id"),
                        new ReportColumn(679, "group_name")
                    };
                DataTable allGroups = query.GetData();

                if (allGroups != null && allGroups.Rows.Count > 0)
                {
                    // The match is exact, case-sensitive string equality; with duplicate names the
                    // first row in table order wins, and no match gives null from FirstOrDefault.
                    string groupID = allGroups.AsEnumerable()
                        .Where(myRow => myRow.Field<string>("group_name") == groupName)
                        .Select(myRow => myRow.Field<string>("group_id")).FirstOrDefault();

                    // Null and empty ids both become "", the same value returned when the report
                    // gives null or no rows, so callers test for "" rather than null.
                    if (String.IsNullOrEmpty(groupID))
                    {
                        return "";
                    }
                    return groupID;
                }
                return "";
            }

            // creates a new dynamic group on the ERA server using a new template (1:1 relationship between templates and groups
            // it is not possible to remove a template that is in use by the group
            public static string addGroup(string groupName, string templateUuid, string groupDescription = "", string parentUuid = "00000000-0000-0000-7001-000000000001")
            {
                // The request is disposed by using after Process returns; the result is the whole
                // response text, not just the new group uuid.
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.DynamicGroups.RpcCreateDynamicGroupRequest"))
                {
                    JObject staticObjectData = new JObject();
                    staticObjectData.Add(new JProperty("name", groupName));
                    staticObjectData.Add(new JProperty("description", groupDescription));

                    // Uuids are sent wrapped as {"uuid": value} objects, the shape used for every
                    // uuid reference built in this file.
                    eraRequest.AddProperty("parentGroupUuid", new JObject(new JProperty("uuid", parentUuid)));
                    eraRequest.AddProperty("groupTemplateUuid", new JObject(new JProperty("uuid", templateUuid)));
                    eraRequest.AddProperty("staticObjectData", staticObjectData);

                    return eraRequest.Process().ToString();
                }
            }

            // deletes a dynamic group using group uuid - template is not deleted, see removeTemplate function
            public static string deleteGroup(string groupUuid)
            {
                // The version guard comes from a separate RpcGetDynamicGroupRequest made before
                // the remove request is built, so each delete costs two server round trips.
                int versionGuard = getGroupVersionGuard(groupUuid);

                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.DynamicGroups.RpcRemoveDynamicGroupRequest"))
                {
                    JObject staticObjectIdentification = new JObject();
                    // The identification nests the wrapped group uuid under "uuid", next to the
                    // versionGuard just read.
                    staticObjectIdentification.Add(new JProperty("uuid", new JObject(new JProperty("uuid", groupUuid))));
                    staticObjectIdentification.Add(new JProperty("versionGuard", versionGuard));
                    
                    eraRequest.AddProperty("staticObjectIdentification", staticObjectIdentification);

                    // Returns the full response text of the removal.
                    return eraRequest.Process().ToString();
                }
            }

            // gets the latest version guard (from ERA) for a dynamic group using the group's uuid
            // used to perform actions throug the API on a dynamic group
            private static int getGroupVersionGuard(string groupUuid)
            {
                using (ERARequest request = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.DynamicGroups.RpcGetDynamicGroupRequest"))
                {
                    request.AddProperty("groupUuid", new JObject(new JProperty("uuid", groupUuid)));
                    ERAResponse response = request.Process();

                    // FindPropertyValue is called twice: once to see whether its string form is
                    // empty, which yields 0, and once to cast the token to int, so a response
                    // carrying versionGuard 7 returns 7.
                    return String.IsNullOrEmpty(response.FindPropertyValue("versionGuard", false).ToString()) ? 0 : (int) response.FindPropertyValue("versionGuard", false);
                }
            }


            // gets a dynamic group template by its uuid
            public static string getDynamicGroupTemplate(string templateUuid)
            { 
                using (ERARequest request = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.DynamicGroups.RpcGetDynamicGroupTemplateRequest"))
                {
                    request.AddProperty("templateUuid", new JObject(new JProperty("uuid", templateUuid)));
                    // Returns the full response text rather than a single property.
                    return request.Process().ToString();
                }
            }

            // creates a new dynamic group template based on criteria filters and a logical operator to join the filters
            public static string createDynamicGroupTemplate(string Name, ReportQuery queryFilters, string Description = "", TemplateLogicOperator Operator = TemplateLogicOperator.AND)
            {
                using (ERARequest request = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.DynamicGroups.RpcCreateDynamicGroupTemplateRequest"))
                {
                    // The template's criteria are the Filters collection of the given ReportQuery,
                    // so filters prepared as report filters are reused here and joined by
                    // Operator.
                    request.AddProperty("filter", new JObject { new JProperty("filters", queryFilters.Filters), new JProperty("logicOperator", Operator) });
                    request.AddProperty("staticObjectData", new JObject { new JProperty("name", Name), new JProperty("description", Description) });
                    // Only the uuid found in the response is returned, the value addGroup takes as
                    // templateUuid.
                    return request.Process().FindPropertyValue("uuid", true).ToString();
                }
            }
        }

        public class Activation
        {
            // creates an activation task on ERA
            // assigns the task to the device on the same API request
            public static string createActivationTask(string[] clientIDs, string licenseUuid)
            {
                // Each call gets a unique task name from a new GUID plus a fixed description; null
                // clientIDs creates the task without assigning it.
                return createActivationTask(clientIDs, "Activation Task " + Guid.NewGuid().ToString(), "Product activation created by SOLVEREN Plugin", licenseUuid);
            }

            public static string createActivationTask(string[] clientIDs, string taskName, string taskDescription, string licenseUuid)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.TasksTriggers.RpcCreateClientTaskRequest"))
                {
                    // Builds the nested activation settings: the license key object holds
                    // license_uuid, which holds the wrapped {"uuid": licenseUuid}.
                    JObject eslicense = new JObject();
                    JObject licUuid = new JObject();

                    licUuid.Add(new JProperty("uuid", licenseUuid));
                    eslicense.Add("license_uuid", licUuid);
                    
                    JObject solveren_license = new JObject();
                    solveren_license.Add("solveren_license", eslicense);

                    JObject clientTaskConfiguration = new JObject();
                    // The task type is sent as the fixed number 18, alongside the activation
                    // settings.
                    clientTaskConfiguration.Add(new JProperty("taskType", 18));
                    clientTaskConfiguration.Add(new JProperty("taskProductActivation", solveren_license));

                    eraRequest.AddProperty("staticObjectData", new JObject(new JProperty("name", taskName), new JProperty("description", taskDescription)));
                    eraRequest.AddProperty("clientTaskConfiguration", clientTaskConfiguration);

                    // The task is created first; the same response object is then passed to
                    // assignTaskToClients and read again for the returned uuid.
                    ERAResponse rpc = eraRequest.Process();

                    // only assign task to clients if a non-null array is given, otherwise create the task and return the UUID
                    // this allows generalized task creation
                    if (clientIDs != null)
                    {
                        G2_Server.Task.assignTaskToClients(clientIDs, rpc);
                    }

                    // Returns the created task's uuid whether or not clients were assigned.
                    return rpc.FindPropertyValue("uuid", true).ToString();
                }
            }

            // deactives a client using their client IDs
            // DOES NOT uninstall any applications
            public static string deactivateClients(string[] clientIDs)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Licenses.RpcDeactivateSeatsForComputersRequest"))
                {
                    // Each id gets its own {"uuid": id} object; an empty array sends an empty
                    // list, and a null array throws in the foreach before any request is sent.
                    JArray client_array = new JArray();

                    foreach (String client in clientIDs)
                    {
                        JObject cur_client = new JObject(new JProperty("uuid", client));
                        client_array.Add(cur_client);
                    }

                    eraRequest.AddProperty("computerUuids", client_array);

                    // Returns the whole response text.
                    return eraRequest.Process().ToString();
                }
            }
        }
        
        public class ConfigEditor
        {
            public static string RPCRequest(string request)
            {
                // Null or empty input is replaced by "{}", so the request property is never empty.
                if (string.IsNullOrEmpty(request))
                {
                    request = "{}";
                }
                ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Config.RpcCeCoreRpcRequest");
                eraRequest.AddProperty("request", request);
                ERAResponse responseObj = eraRequest.Process();
                // This is a substring test on the full response text; when it matches, only the
                // value of the response property is returned, otherwise the whole response text.
                if (responseObj.ToString().Contains("response"))
                {
                    return responseObj.FindPropertyValue("response").ToString();
                }
                return responseObj.ToString();
            }
        }

        public partial class Deployment
        {

            public static DataTable getCertificates()
            {
                // Reads the "certificates" table through queryDatabaseTable with an empty second
                // argument; a null result and an empty table both return null, so null means
                // nothing was found.
                DataTable certificates = queryDatabaseTable("certificates", "");
                if (certificates != null && certificates.Rows.Count > 0)
                {
                    return certificates;
                }
                return null;
            }
            public static DataTable getAgentCertificates()
            {
                // Same pattern as getCertificates, for the "agentCertificates" table.
                DataTable certificates = queryDatabaseTable("agentCertificates", "");
                if (certificates != null && certificates.Rows.Count > 0)
                {
                    return certificates;
                }
                return null;
            }
            public static DataTable getCACertificates()
            {
                // Unlike the Certificates case of getSupportingData, which reads columns 587 and
                // 593 of report 10, this selects 586, 592 and 606 and adds no filters.
                ReportQuery query = new ReportQuery(10)
                    {
                        new ReportColumn(586, "description"), 
                        new ReportColumn(592, "uuid"),
                        new ReportColumn(606, "subject")
                    };
                return query.GetData();
            }

            public static string createPeerCertificate(PeerCertificateDetails certDetails)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Security.RpcCreatePeerCertificateAndPrivateKeyRequest"))
                {

                    // Subject fields are copied one to one from certDetails.
                    JObject certificateAttributes = new JObject();
                    certificateAttributes.Add(new JProperty("commonName" , certDetails.commonName));
                    certificateAttributes.Add(new JProperty("countryName", certDetails.countryName));
                    certificateAttributes.Add(new JProperty("localityName", certDetails.localityName));
                    certificateAttributes.Add(new JProperty("organizationName", certDetails.organizationName));
                    certificateAttributes.Add(new JProperty("organizationalUnitName", certDetails.organizationalUnitName));
                    certificateAttributes.Add(new JProperty("stateOrProvinceName", certDetails.stateOrProvinceName));
                    // Day, month and year of validFrom come from certDetails, but hour and minute
                    // come from the current UTC time plus five minutes, so a current UTC time of
                    // 14:58 gives hour 15 and minute 3.
                    JObject validFrom = new JObject { new JProperty("day", certDetails.validFrom.Day), new JProperty("month", certDetails.validFrom.Month), new JProperty("year", certDetails.validFrom.Year),
                                                     new JProperty("hour", DateTime.UtcNow.AddMinutes(5).Hour), new JProperty("minute", DateTime.UtcNow.AddMinutes(5).Minute) };
                    certificateAttributes.Add(new JProperty("validFrom", validFrom));

                    // validTo carries only day, month and year, with no time fields.
                    JObject validTo = new JObject { new JProperty("day", certDetails.validTo.Day), new JProperty("month", certDetails.validTo.Month), new JProperty("year", certDetails.validTo.Year) };
                    certificateAttributes.Add(new JProperty("validTo", validTo));

                    JObject peerCertificateCreationAttributes = new JObject();
                    // The CA pass phrase goes into the creation attributes, while the new
                    // certificate's own pass phrase is added at the top level as passPhrase.
                    peerCertificateCreationAttributes.Add(new JProperty("certificationAuthorityPassPhrase", certDetails.certificationAuthorityPassPhrase));
                    peerCertificateCreationAttributes.Add(new JProperty("certificationAuthorityUuid", new JObject(new JProperty("uuid", certDetails.certificationAuthorityUuid))));
                    peerCertificateCreationAttributes.Add(new JProperty("host", certDetails.host));
                    peerCertificateCreationAttributes.Add(new JProperty("product", certDetails.product));

                    eraRequest.AddProperty("description", certDetails.Description);
                    eraRequest.AddProperty("passPhrase", certDetails.Passphrase);
                    eraRequest.AddProperty("certificateAttributes", certificateAttributes);
                    eraRequest.AddProperty("peerCertificateCreationAttributes", peerCertificateCreationAttributes);

                    // Returns only the new certificate's uuid, which exportPeerCertificate takes
                    // to fetch the PFX blob.
                    return eraRequest.Process().FindPropertyValue("uuid", true).ToString();
                }
            }
            public static string exportPeerCertificate(string uuid)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Security.RpcExportPeerCertificateAndPrivateKeyRequest"))
                {
                    JObject peerCertificateUuid = new JObject();
                    peerCertificateUuid.Add(new JProperty("uuid", uuid));

                    eraRequest.AddProperty("peerCertificateUuid", peerCertificateUuid);
                    // Returns the string form of the peerCertificatePfxBlob property rather than
                    // the whole response.
                    return eraRequest.Process().FindPropertyValue("peerCertificatePfxBlob", false).ToString();
                }
            }
            public static string exportCAPublicKey(string uuid)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Security.RpcGetCertificateIssuerRequest"))
                {
                    JObject uuid_prop = new JObject();
                    uuid_prop.Add(new JProperty("uuid", uuid));

                    eraRequest.AddProperty("uuid", uuid_prop);
                    // The issuer is looked up by the wrapped uuid, and only the
                    // certificateIssuerDerBlob property value is returned.
                    return eraRequest.Process().FindPropertyValue("certificateIssuerDerBlob", false).ToString();
                }
            }
        }
    }
}
