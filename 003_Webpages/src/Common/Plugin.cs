/*
 * Copies data from ERA servers into the plug-in's solveren SQL tables, and also tests server
 * connections, writes plug-in and audit logs, sends usage stats and checks function access.
 * refreshData drives the sync. It repairs the scheduled refresh entry, aligns ClientMetaData with
 * dbo.users and prunes old logs. Then, for each server that is due, it sets a RefreshInProgress
 * lock, opens an eraServer and runs the policy, pending-operation, client, threat, scan, task,
 * license and certificate steps. Each refresh method uses the per-instance G1_Server API for
 * version "5" and the static G2_Server API for "6" and "7", then passes the resulting DataTable as
 * @dt with @ERAServerID to a solveren stored procedure. After the server loop it pairs unmatched
 * clients with agents by MAC address, runs notifications and clears all locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using System.Data;
using Kaseya.DataAccess.ADO;
using EraApiWrapper;
using System.Diagnostics;
using System.Web.Configuration;
using CommonsADOGateway = Kaseya.Commons.DataAccess.ADO.ADOGateway;
using System.Data.Common;
using System.Reflection;
using System.Globalization;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    /// <summary>
    /// Every member is static, so callers use the class as a set of helpers and never create an
    /// instance.
    /// </summary>
    public class Plugin
    {
        /// <summary>
        /// Returns true when the agent's row in solveren.vClients points to an ERAServer row with
        /// Version = 5. Single quotes in the guid are doubled so it stays one SQL literal, and a
        /// null guid is sent as an empty string.
        /// </summary>
        public static bool isV5Client(string agentGuid){
            //check against solveren.vClients table to determine if this client is connected to an v5 era server
            if (ADOGateway.InvokeSimpleQuery("SELECT ID FROM solveren.ERAServer WHERE Version = 5 AND ID IN (SELECT ERAServerID FROM solveren.vClients WHERE agentGuid = '" + (agentGuid ?? "").Replace("'", "''") + "')").Rows.Count > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns "OK" on success and a readable message otherwise. Each version branch catches
        /// its own exceptions, logs them with forceLog and turns them into a message, so a failed
        /// connection comes back as text rather than an exception.
        /// </summary>
        public static string testConnection(string host, string port, string username, string password, string version)
        {
            ushort era_port;

            // The port must fit in 0–65535. For example, "2223" parses, while "70000" or "abc"
            // goes straight to the invalid-port message without any connection attempt.
            if (ushort.TryParse(port, out era_port))
            {
                switch (version)
                {
                    // For version 5, constructing G1_Server is the connection attempt itself.
                    // Reaching the next lines without an exception counts as success.
                    case "5":
                        try
                        {
                            G1_Server testServer;
                            if (username.Contains('\\'))
                            { 
                                testServer = new G1_Server(host, era_port, username, password, true,false);                           
                            }
                            else
                            { 
                                testServer = new G1_Server(host, era_port, username, password, false,false);
                            }
                            // The server object only proves that the credentials work, so it is
                            // disconnected at once and not kept.
                            testServer.Disconnect();

                            return "OK";
                        }
                        catch (Exception ex)
                        {
                            Plugin.writeLog(ex.Message, true);
                            return "An error occurred while connecting. (" + ex.Message + ")";
                        } 
                    // For version 6, G2_Server.Connect reports ordinary failures as a Connection
                    // status instead of throwing. Any exception still lands in the catch below.
                    case "6":
                        try
                        {
                            G2_Server.Connection result = G2_Server.Connection.FailedToConnect;

                            if (username.Contains('\\'))
                            {
                                result = G2_Server.Connect(host, era_port, username, password, true);
                            }
                            else
                            {
                                result = G2_Server.Connect(host, era_port, username, password, false);
                            }
                            
                            if (result == G2_Server.Connection.Connected)
                            {
                                // The ERA version is read while the static G2 connection is still
                                // open, before Disconnect closes it.
                                string eraversion = G2_Server.Misc.getEraVersion();

                                G2_Server.Disconnect();

                                // Only versions beginning with "6.5" match the "6" choice. For
                                // example, "6.5.2118" returns OK, while "7.0.553" returns the
                                // mismatch text even though the login worked.
                                if (eraversion.StartsWith("6.5"))
                                {
                                    return "OK";
                                }
                                else
                                {
                                    return "Connection test successful. However, ERA Version " + eraversion + " was detected which does not match the selected server version. Please verify the specified server version in the dropdown.";
                                }
                            }
                            else
                            {
                                // Maps each failed status to its own message. Any status not
                                // listed here falls to the generic unknown-error text.
                                switch (result)
                                {
                                    case G2_Server.Connection.InvalidUsernamePassword:
                                        return "Invalid username or password.";
                                    case G2_Server.Connection.FailedToConnect:
                                        return "Failed to connect to server.";
                                    case G2_Server.Connection.FailedToLoadAPI:
                                        return "Failed to load API. Please ensure that Windows is up to date.";
                                    default:
                                        return "An unknown error occurred while attempting connection.";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Disconnecting here means an exception thrown after Connect does not
                            // leave the static G2 connection open. An open connection would make
                            // refreshData skip v6 and v7 servers while isConnectionAlive reports
                            // it.
                            G2_Server.Disconnect();
                            Plugin.writeLog(ex.Message, true);
                            return "An error occurred while connecting. (" + ex.Message + ")";
                        } 
                    // Same flow as version 6, but any ERA version that starts with "7.", such as
                    // "7.2.1266", is accepted as matching.
                    case "7":
                        try
                        {
                            G2_Server.Connection result = G2_Server.Connection.FailedToConnect;

                            if (username.Contains('\\'))
                            {
                                result = G2_Server.Connect(host, era_port, username, password, true);
                            }
                            else
                            {
                                result = G2_Server.Connect(host, era_port, username, password, false);
                            }

                            if (result == G2_Server.Connection.Connected)
                            {
                                string eraversion = G2_Server.Misc.getEraVersion();

                                G2_Server.Disconnect();

                                if (eraversion.StartsWith("7."))
                                {
                                    return "OK";
                                }
                                else
                                {
                                    return "Connection test successful. However, ERA Version " + eraversion + " was detected. Please verify the specified server version in the dropdown.";
                                }
                            }
                            else
                            {
                                switch (result)
                                {
                                    case G2_Server.Connection.InvalidUsernamePassword:
                                        return "Invalid username or password.";
                                    case G2_Server.Connection.FailedToConnect:
                                        return "Failed to connect to server.";
                                    case G2_Server.Connection.FailedToLoadAPI:
                                        return "Failed to load API. Please ensure that Windows is up to date.";
                                    default:
                                        return "An unknown error occurred while attempting connection.";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            G2_Server.Disconnect();
                            Plugin.writeLog(ex.Message, true);
                            return "An error occurred while connecting. (" + ex.Message + ")";
                        }
                    // Any other version string, including null, ends here without a connection
                    // attempt.
                    default:
                        return "Invalid version detected.";
                }
            }
            else
            {
                return "Invalid port specification.";
            }
        }

        /// <summary>
        /// With onDemand true, every unlocked server is refreshed; with false (the scheduled run),
        /// only servers whose RefreshInterval has passed are. The order inside matters: stale
        /// ClientIDs are cleared after all server data is stored, matching then uses the fresh
        /// ClientData, and notifications run last on the updated tables.
        /// </summary>
        public static void refreshData(bool onDemand = true)
        {
            // An empty result means the scheduled entry for this scriptId is gone from
            // dbo.scriptAssignment and has to be recreated below.
            DataTable scriptAssignment = ADOGateway.InvokeSimpleQuery("SELECT * FROM dbo.scriptAssignment WHERE scriptId = 1380000001");
            if (scriptAssignment == null || scriptAssignment.Rows.Count < 1)
            {
                //update sql script assignments in case kaseya updates wiped them out
                Plugin.writeLog("Refresh service not found. Replacing missing database values.",false);
                // Recreates the assignment row with the literal values shown, then replaces the
                // done-action row. Deleting before inserting leaves exactly one scriptDoneAction
                // row for this scriptId, and that row points at SVC_RefreshData.ashx.
                string repairQuery = "INSERT INTO scriptAssignment (scriptName,scriptId,agentGuid,runCount,loglevel,execPeriod) VALUES ('SOLVEREN Refresh Data',1380000001,123456789,-1,0,60)";
                ADOGateway.Execute(repairQuery);
                repairQuery = "DELETE FROM scriptDoneAction WHERE scriptId=1380000001";
                ADOGateway.Execute(repairQuery);
                repairQuery = "INSERT INTO scriptDoneAction (scriptId,execCondition,localWebPage) VALUES (1380000001,3,'/SOLVEREN/services/SVC_RefreshData.ashx')";
                ADOGateway.Execute(repairQuery);
            }

            //sync agentGuids from dbo.users to solveren.client
            string syncQuery = "INSERT solveren.ClientMetaData ([agentGuid]) SELECT [agentGuid] FROM dbo.users WHERE agentGuid NOT IN (SELECT agentGuid FROM solveren.ClientMetaData)";
            // Adds a metadata row for each agent that is new in dbo.users. It runs before
            // refreshClientMetaData at the end of this method, so new agents can be matched in the
            // same run.
            ADOGateway.Execute(syncQuery);

            //sync agentGuids in solveren.client that don't exist in dbo.users
            syncQuery = "DELETE FROM solveren.ClientMetaData WHERE agentGuid NOT IN (SELECT agentGuid FROM dbo.users)";
            // Removes metadata rows for agents that are no longer in dbo.users, so matching and
            // pending operations ignore them.
            ADOGateway.Execute(syncQuery);

            //clean-up old logs
            syncQuery = "DELETE FROM solveren.PluginLog WHERE Date < DATEADD(day,-30,GETUTCDATE())";
            // Keeps 30 days of PluginLog rows, measured against UTC time.
            ADOGateway.Execute(syncQuery);
            
            //clean-up historical data
            if (WebConfigurationManager.AppSettings["SOLVERENCleanupData"] != null)
            {
                int daysToKeepHistoryData = 0;
                // Cleanup runs only when the setting parses to a positive integer. For example,
                // "90" passes @Days = 90 to spCleanupData, while "0", "-5" or "abc" skip it.
                if (Int32.TryParse(WebConfigurationManager.AppSettings["SOLVERENCleanupData"],out daysToKeepHistoryData) && daysToKeepHistoryData > 0)
                {
                    DbParameter[] spParams = new DbParameter[]{
                        CommonsADOGateway.CreateParameter("@Days",DbType.Int32,ParameterDirection.Input,daysToKeepHistoryData)
                    };

                    CommonsADOGateway.ExecuteNonQuerySProc("solveren.spCleanupData", spParams);
                }
            }


            // On-demand mode takes every server that is not locked; a NULL RefreshInProgress
            // counts as unlocked.
            string query = "SELECT ID, Version FROM solveren.ERAServer WHERE RefreshInProgress != 1  or RefreshInProgress IS NULL";
            if (!onDemand)
            {
                // A server is due when LastRefresh plus RefreshInterval minutes is earlier than
                // now in UTC. For example, with interval 60 and LastRefresh 10:00, it is due at
                // 11:05 but not at 10:30. A server that has never been refreshed is always due.
                query = "SELECT ID, Version FROM solveren.ERAServer WHERE ((DATEADD(minute,RefreshInterval,LastRefresh) < GETUTCDATE()) OR (LastRefresh IS NULL)) AND (RefreshInProgress != 1  OR RefreshInProgress IS NULL) ";
            }
            DataTable servers = ADOGateway.InvokeSimpleQuery(query);


            // Returning here also skips client matching, notifications and the final lock reset,
            // because those run only after the server loop.
            if (servers == null || servers.Rows.Count == 0)
            {
                Plugin.writeLog("Nothing to refresh", false);
                return;
            }

            foreach (DataRow server in servers.Rows)
            {
                // A v6 or v7 server is skipped while a G2 connection is already alive. The
                // continue also jumps past the LastRefresh update below, so a skipped server stays
                // due for the next scheduled run.
                if (server["Version"].ToString() == "6" || server["Version"].ToString() == "7")
                {
                    if (EraApiWrapper.G2_Server.isConnectionAlive())
                    {
                        Plugin.writeLog("ERA Connection already alive, suppressing refresh.",false);
                        continue;
                    }
                }

                try
                {
                    // An exception from the eraServer constructor, or from anything not caught by
                    // the inner blocks, goes to the outer catch and is logged as a connection
                    // error. The using block disposes the server once all steps finish.
                    using (eraServer myERAServer = new eraServer(server["ID"].ToString()))
                    {
                        //change refresh lock
                        query = "UPDATE solveren.ERAServer SET RefreshInProgress = 1 WHERE ID = " + server["ID"].ToString();
                        ADOGateway.Execute(query);

                        try {
                            Plugin.writeLog("Fetching policy data", false);
                            // Policies are fetched first, ahead of processPendingOperations, which
                            // pushes policy assignments. Each step has its own try, so a failing
                            // step is logged with forceLog and the following steps still run.
                            refreshPolicyData(myERAServer);
                            Plugin.writeLog("Done fetching policy data", false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching policy data: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Processing pending operations.", false);
                            // Pushes the delete, activation and policy requests queued in
                            // ClientMetaData for this server before the client table is fetched
                            // again.
                            processPendingOperations(myERAServer);
                            Plugin.writeLog("Done processing pending operations.", false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while processing deployment related operations: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Fetching client data", false);
                            refreshClientData(myERAServer);
                            Plugin.writeLog("Done fetching client data", false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching client data: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Fetching threat data", false);
                            refreshThreatData(myERAServer);
                            Plugin.writeLog("Done fetching threat data", false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching threat data: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Fetching scan data", false);
                            refreshScanData(myERAServer);
                            Plugin.writeLog("Done fetching scan data", false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching scan data: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Fetching task data", false);
                            refreshTaskData(myERAServer);
                            Plugin.writeLog("Done fetching task data",false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching task data: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Fetching license data", false);
                            refreshLicenseData(myERAServer);
                            Plugin.writeLog("Done fetching license data",false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching license data: " + err.Message + " " + err.StackTrace, true);
                        }

                        try {
                            Plugin.writeLog("Fetching certificate data", false);
                            refreshCertificateData(myERAServer);
                            Plugin.writeLog("Done fetching certificate data", false);
                        } catch (Exception err) {
                            Plugin.writeLog("Excepton occurred while fetching certificate data: " + err.Message + " " + err.StackTrace, true);
                        }

                          
                    }//using(eraServer)
                }
                catch (Exception e)
                {
                    // When this catch runs, none of the remaining steps ran for this server, but
                    // the lock release below still happens.
                    Plugin.writeLog("Excepton occurred while connecting to ERA Server: " + e.Message + " " + e.StackTrace,true);
                }

                //update last refresh time and remove refresh lock
                query = "UPDATE solveren.ERAServer SET RefreshInProgress = 0, LastRefresh = GETUTCDATE() WHERE ID = " + server["ID"].ToString();
                // Clears the lock and stamps LastRefresh even when some steps failed, so a failing
                // server waits a full RefreshInterval before the scheduled run tries it again.
                ADOGateway.Execute(query);
            }//foreach(DataRow server in servers.Rows)


            //Confirm MetaData Clients
            //sync agentGuids in solveren.ClientMetaData that don't exist in solveren.ClientData
            ADOGateway.Execute( "UPDATE solveren.ClientMetaData SET ClientID = null, ERAServerID = null, client_name = null WHERE ClientID NOT IN (SELECT ID FROM solveren.ClientData WHERE [ID] != '' and [ID] IS NOT NULL) AND ClientID != '-1'" );

            //run client matching
            Plugin.writeLog("Matching SOLVEREN clients to Kaseya Agents", false);
            try {
                // Runs after stale ClientIDs have been cleared, so metadata rows whose ERA client
                // disappeared can be paired again in this pass. Failures are logged with forceLog
                // and do not stop the notification step.
                refreshClientMetaData();
            } catch (Exception err) {
                Plugin.writeLog("Exception occured while matching clients", true);
                Plugin.writeLog(err.Message, true);
                Plugin.writeLog(err.StackTrace, true);
            }
            Plugin.writeLog("Done Matching SOLVEREN clients to Kaseya Agents", false);

            //Run Notifications
            Plugin.writeLog("Running Notifications",false);
            try {
                // Runs after all server data and client matching are stored, so notifications work
                // from the newest rows.
                Notification.processNotifications();
            } catch (Exception err) {
                Plugin.writeLog("Exception occured while running notifications", true);
                Plugin.writeLog(err.Message, true);
                Plugin.writeLog(err.StackTrace, true);
            }
            Plugin.writeLog("Done Running Notifications", false);

            // Clears RefreshInProgress on every server, not just the ones handled in this run, so
            // a lock left set when an earlier run stopped early is released too.
            query = "UPDATE solveren.ERAServer SET RefreshInProgress = 0";
            ADOGateway.Execute(query);
        }

        /// <summary>
        /// Fetches the whole client table, with -1 and empty filter arguments for v5 and an empty
        /// filter for v6 and v7, and hands it to spClientDataUpdate. A Version outside "5", "6" and
        /// "7" leaves result null, so nothing is sent.
        /// </summary>
        public static void refreshClientData(eraServer eraServer) {

            DataTable result = null;

            switch (eraServer.Version) {
                case "5":
                    result = eraServer.V5Server.queryDatabaseTable("client", -1, "", false,-1);
                    break;
                case "6":
                case "7":
                    result = G2_Server.queryDatabaseTable("client","");
                    break;
            }
            

            if (result != null && eraServer.EraServerId > 0) {
                // A DataTable given as a SqlParameter value goes to SQL Server as a table-valued
                // parameter. The column layout from the ERA query must therefore fit the
                // procedure's table type.
                DbParameter[] spParams = new DbParameter[]{
                    CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int64,ParameterDirection.Input,eraServer.EraServerId),
                    new System.Data.SqlClient.SqlParameter(){
                        ParameterName = "@dt",
                        Value = result
                    }
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spClientDataUpdate", spParams);
            }
            
        }

        /// <summary>
        /// Fetches only threats from the last 24 hours. For example, a run at 12:00 UTC asks for
        /// rows after 12:00 UTC on the previous day. spThreatDataUpdate receives those rows for
        /// this server.
        /// </summary>
        public static void refreshThreatData(eraServer eraServer) {

            DataTable result = null;

            switch (eraServer.Version) {
                case "5":
                    EraApiWrapper.G1_Server.DatabaseQuery_Condition eraQuery = new G1_Server.DatabaseQuery_Condition();
                    eraQuery.columnname = "date_occurred";
                    eraQuery.sign = G1_Server.Era_Sign.ERA_SIGN__GREATER;
                    // v5 needs the cutoff as fixed "yyyy-MM-dd HH:mm:ss" text, compared with
                    // GREATER against date_occurred.
                    eraQuery.value = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");

                    result = eraServer.V5Server.queryDatabaseTable("threat", new string[]{}, new G1_Server.DatabaseQuery_Condition[]{eraQuery}, -1, "", false, -1);
                    break;
                case "6":
                case "7":
                    // For v6 and v7 the cutoff is turned into text with DateTime.ToString(), so
                    // its format follows the current thread culture.
                    string date = DateTime.UtcNow.AddDays(-1).ToString();

                    result = G2_Server.queryDatabaseTable("threat", date);
                    break;
            }
            

            if (result != null && eraServer.EraServerId > 0) {
                DbParameter[] spParams = new DbParameter[]{
                    CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int32,ParameterDirection.Input,eraServer.EraServerId),
                    new System.Data.SqlClient.SqlParameter(){
                        ParameterName = "@dt",
                        Value = result
                    }
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spThreatDataUpdate", spParams);
            }

        }

        /// <summary>
        /// Changes both API results to one column layout before spPolicyDataUpdate is called. v5
        /// drops five columns and adds empty product and data columns; v6 and v7 add empty
        /// parent_policy, primary_server and flags columns. Columns.Remove throws if a named column
        /// is missing, and the caller in refreshData catches that.
        /// </summary>
        public static void refreshPolicyData(eraServer eraServer) {

            DataTable result = null;

            switch (eraServer.Version) {
                case "5":
                    result = eraServer.V5Server.queryPolicies(false);

                    // A null or empty table skips the column edits. An empty but non-null table
                    // still reaches the reorder and the procedure call below.
                    if (result == null || result.Rows.Count < 1) {
                        break;
                    }

                    result.Columns.Remove("from_server");
                    result.Columns.Remove("clients");
                    result.Columns.Remove("rules");
                    result.Columns.Remove("override_any_child");
                    result.Columns.Remove("down_replicable");
                    result.Columns.Add("product");
                    result.Columns.Add("data");

                    break;
                case "6":
                case "7":
                    result = G2_Server.queryDatabaseTable("allPoliciesExt", "");

                    if (result == null || result.Rows.Count < 1) {
                        break;
                    }

                    result.Columns.Add("parent_policy");
                    result.Columns.Add("primary_server");
                    result.Columns.Add("flags");

                    break;
            }
            

            if (result != null && eraServer.EraServerId > 0) {
                // Both versions end up with the same eight columns in this order, which is the
                // shape passed to spPolicyDataUpdate.
                result.SetColumnsOrder("id", "name", "primary_server", "flags", "description", "parent_policy", "product", "data");

                DbParameter[] spParams = new DbParameter[]{
                    CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int32,ParameterDirection.Input,eraServer.EraServerId),
                    new System.Data.SqlClient.SqlParameter(){
                        ParameterName = "@dt",
                        Value = result
                    }
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spPolicyDataUpdate", spParams);
            }
            
        }

        /// <summary>
        /// Same 24-hour window and flow as refreshThreatData, but it reads the scan table and calls
        /// spScanDataUpdate.
        /// </summary>
        public static void refreshScanData(eraServer eraServer) {

            DataTable result = null;

            switch (eraServer.Version) {
                case "5":
                    EraApiWrapper.G1_Server.DatabaseQuery_Condition eraQuery = new G1_Server.DatabaseQuery_Condition();
                    eraQuery.columnname = "date_occurred";
                    eraQuery.sign = G1_Server.Era_Sign.ERA_SIGN__GREATER;
                    eraQuery.value = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");

                    result = eraServer.V5Server.queryDatabaseTable("scan", new string[]{}, new G1_Server.DatabaseQuery_Condition[]{eraQuery}, -1, "", false, -1);
                    break;
                case "6":
                case "7":
                    string date = DateTime.UtcNow.AddDays(-1).ToString();

                    result = G2_Server.queryDatabaseTable("scan", date);
                    break;
            }
            

            if (result != null && eraServer.EraServerId > 0) {
                DbParameter[] spParams = new DbParameter[]{
                    CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int32,ParameterDirection.Input,eraServer.EraServerId),
                    new System.Data.SqlClient.SqlParameter(){
                        ParameterName = "@dt",
                        Value = result
                    }
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spScanDataUpdate", spParams);
            }
            
        }

        /// <summary>
        /// Same 24-hour window, but v5 filters task_details on creation_date while v6 and v7 read
        /// the task table. Both results go to spTaskDetailsDataUpdate.
        /// </summary>
        public static void refreshTaskData(eraServer eraServer) {

            DataTable result = null;

            switch (eraServer.Version)
            {
                case "5":
                    EraApiWrapper.G1_Server.DatabaseQuery_Condition eraQuery = new G1_Server.DatabaseQuery_Condition();
                    eraQuery.columnname = "creation_date";
                    eraQuery.sign = G1_Server.Era_Sign.ERA_SIGN__GREATER;
                    eraQuery.value = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");

                    result = eraServer.V5Server.queryDatabaseTable("task_details", new string[] { }, new G1_Server.DatabaseQuery_Condition[] { eraQuery }, -1, "", false, -1);
                    break;
                case "6":
                case "7":
                    string date = DateTime.UtcNow.AddDays(-1).ToString();

                    result = G2_Server.queryDatabaseTable("task", date);
                    break;

            }




            if (result != null && eraServer.EraServerId > 0) {
                DbParameter[] spParams = new DbParameter[]{
                    CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int32,ParameterDirection.Input,eraServer.EraServerId),
                    new System.Data.SqlClient.SqlParameter(){
                        ParameterName = "@dt",
                        Value = result
                    }
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spTaskDetailsDataUpdate", spParams);
            }
            
        }

        /// <summary>
        /// Fetches all license rows with no date filter. v5 uses GetLicenseInfo and v6 and v7 query
        /// the license table, and the result goes to spLicenseDataUpdate.
        /// </summary>
        public static void refreshLicenseData(eraServer eraServer) {

            DataTable result = null;

            switch (eraServer.Version) {
                case "5":
                    result = eraServer.V5Server.GetLicenseInfo();
                    break;
                case "6":
                case "7":
                    result = G2_Server.queryDatabaseTable("license","");
                    break;
            }
            

            if (result != null && eraServer.EraServerId > 0) {
                DbParameter[] spParams = new DbParameter[]{
                    CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int32,ParameterDirection.Input,eraServer.EraServerId),
                    new System.Data.SqlClient.SqlParameter(){
                        ParameterName = "@dt",
                        Value = result
                    }
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spLicenseDataUpdate", spParams);
            }
            
        }

        /// <summary>
        /// Only v6 and v7 servers get a certificate sync. For any other Version the method returns
        /// without a query or a procedure call.
        /// </summary>
        public static void refreshCertificateData(eraServer eraServer) {

            if (eraServer.Version == "6" || eraServer.Version == "7") {

                //not available in V5, just do server/db with version 6

                DataTable result = null;

                result = G2_Server.queryDatabaseTable("certificates","");


                if (result != null && eraServer.EraServerId > 0) {
                    DbParameter[] spParams = new DbParameter[]{
                        CommonsADOGateway.CreateParameter("@ERAServerID",DbType.Int32,ParameterDirection.Input,eraServer.EraServerId),
                        new System.Data.SqlClient.SqlParameter(){
                            ParameterName = "@dt",
                            Value = result
                        }
                    };

                    CommonsADOGateway.ExecuteNonQuerySProc("solveren.spCertificateDataUpdate", spParams);
                }
            }

        }

        /// <summary>
        /// Pairs agents that have no ClientID with ERA clients not yet claimed by any metadata row,
        /// using only the MAC address. A pairing writes ClientID, ERAServerID and client_name and
        /// sets pending_policy, so the next processPendingOperations for that server pushes the
        /// agent's policies.
        /// </summary>
        private static void refreshClientMetaData() {

            // The ORDER BY last_connected DESC is what the multiple-match branch below relies on
            // when it takes the first row as the most recent client.
            DataTable unmatchedSOLVERENClients = ADOGateway.InvokeSimpleQuery("SELECT ERAServerID,[id],[client_name],[computer_name],[domain],[mac_address],[os_name],[ip] FROM solveren.ClientData WHERE [id] NOT IN (SELECT ClientID FROM solveren.ClientMetaData WHERE ClientID IS NOT NULL AND ClientID <> '') ORDER BY last_connected DESC");
            // Agents are joined across useripinfo and users. Only agents whose metadata has a NULL
            // or empty ClientID are included.
            DataTable unmatchedKaseyaAgents = ADOGateway.InvokeSimpleQuery("SELECT a.agentGuid, a.computerName, b.workgroupDomainName, a.macAddr, a.osType, a.connectionGatewayIp from dbo.useripinfo a JOIN dbo.users b ON a.agentGuid = b.agentGuid WHERE a.agentGuid IN (SELECT agentGuid FROM solveren.ClientMetaData WHERE ClientID IS NULL OR ClientID = '')");

            if (unmatchedSOLVERENClients == null || unmatchedKaseyaAgents == null) {
                Plugin.writeLog("solverenClients or kaseyaAgents query returned null",false);
                return; //error
            }
			
			// When either list is empty there is nothing to pair, so no update is made.
			if (unmatchedSOLVERENClients.Rows.Count == 0 || unmatchedKaseyaAgents.Rows.Count == 0) {
                Plugin.writeLog("No unmatched clients found, skipping Client Meta Data update.", false);
                return; //ignore
            }

            foreach (DataRow kaseyaAgent in unmatchedKaseyaAgents.Rows)
            {
                //match based on mac address
                if (!string.IsNullOrEmpty(kaseyaAgent["macAddr"].ToString())) {
                    // Hyphens are removed from the agent MAC before a substring LIKE over
                    // mac_address. For example, "00-1A-2B-3C-4D-5E" becomes "001A2B3C4D5E" and
                    // matches any client whose mac_address contains that text.
                    DataRow[] solverenClients = unmatchedSOLVERENClients.Select("[mac_address] LIKE '%" + likeValue(kaseyaAgent["macAddr"].ToString().Replace("-", "")) + "%' ");
                    Plugin.writeLog("Found " + solverenClients.Length + " matching SOLVEREN client(s) for " + kaseyaAgent["agentGuid"].ToString() + " based on mac address",false);
                    switch (solverenClients.Length)
                    {
                        case 0:
                            //do nothing we cannot match on this attribute
                            Plugin.writeLog("Failed to find matching SOLVEREN clients for " + kaseyaAgent["agentGuid"].ToString() + " based on mac address, no matches found!",false);
                            break;
                        case 1:
                            // pending_policy = 1 queues a policy push for the newly paired agent
                            // on its next server refresh.
                            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = " + sqlString(solverenClients[0]["id"]) + ", ERAServerID = " + sqlNumber(solverenClients[0]["ERAServerID"]) + ", [client_name] = " + sqlString(solverenClients[0]["client_name"]) + ", pending_policy = 1 WHERE agentGuid = " + sqlString(kaseyaAgent["agentGuid"]));
                            // Removing the row from the in-memory table stops a later agent in
                            // this loop from pairing with the same ERA client.
                            unmatchedSOLVERENClients.Rows.Remove(solverenClients[0]);
                            break;
                        default:
                            //if we have 2 or more SOLVEREN clients, take the client with the most recent last_connected time
                            Plugin.writeLog("Multiple matching SOLVEREN clients for " + kaseyaAgent["agentGuid"].ToString() + " based on mac address, match will be preformed based on Last Connected date!",false);
                            // Uses the first matching row, which is the most recently connected
                            // client because of the query's ordering.
                            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET ClientID = " + sqlString(solverenClients[0]["id"]) + ", ERAServerID = " + sqlNumber(solverenClients[0]["ERAServerID"]) + ", [client_name] = " + sqlString(solverenClients[0]["client_name"]) + ", pending_policy = 1 WHERE agentGuid = " + sqlString(kaseyaAgent["agentGuid"]));
                            unmatchedSOLVERENClients.Rows.Remove(solverenClients[0]);
                            break;
                    }
                } else {
                    Plugin.writeLog("Failed to find matching SOLVEREN clients for " + kaseyaAgent["agentGuid"].ToString() + " based on mac address, Kaseya agent doesn't have a recorded mac address!",false);
                }
            }

        }

        /// <summary>
        /// Turns a value into a quoted SQL literal with inner quotes doubled. For example, O'Brien
        /// becomes 'O''Brien'. null and DBNull become an empty string, so the result is ''.
        /// </summary>
        private static string sqlString(object value) {
            return "'" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Only integer text can pass: a leading sign and surrounding whitespace are allowed, and
        /// "007" becomes "7". Empty text, DBNull or "12a" throws FormatException, and values beyond
        /// the long range throw OverflowException. In refreshClientMetaData such an exception ends
        /// the whole matching loop.
        /// </summary>
        private static string sqlNumber(object value) {
            return long.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Escapes text for a DataTable.Select LIKE pattern. Quotes are doubled, and the wildcard
        /// characters are wrapped in brackets so they match literally; for example "a%b" becomes
        /// "a[%]b" and "x*" becomes "x[*]".
        /// </summary>
        private static string likeValue(string value) {
            return value.Replace("'", "''").Replace("[", "[[]").Replace("]", "[]]").Replace("*", "[*]").Replace("%", "[%]");
        }

        /// <summary>
        /// Handles the queued flags on this server's metadata rows. A delete is handled alone: the
        /// continue skips activation and policy for that row. Activation and policy can both run in
        /// the same pass. Each flag is reset in a finally block whether the push worked or not, so
        /// a failed operation is logged once and not retried.
        /// </summary>
        private static void processPendingOperations(eraServer eraServer) {

            //get pending operations if Enabled
            DataTable pendingOperations = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ClientMetaData WHERE ([pending_delete] > 0 OR [pending_activation] > 0 OR [pending_policy] > 0) AND [ERAServerID] = " + eraServer.EraServerId);

            if (pendingOperations != null) {
                foreach (DataRow op in pendingOperations.Rows) {
                    string AgentClientID = op["ClientID"].ToString();

                    // Only a value whose text is "True", as a SQL bit read into a bool gives,
                    // triggers the delete.
                    if (op["pending_delete"].ToString() == "True") {
                        //push delete operation, pop client off stack
                        try {
                            switch (eraServer.Version) {
                                case "5":
                                    // v5 needs a numeric client ID. Empty or non-numeric text
                                    // makes uint.Parse throw, which is logged, and pending_delete
                                    // is still cleared.
                                    eraServer.V5Server.deleteClients(new uint[]{ uint.Parse(AgentClientID.ToString())}, false);
                                    break;
                                case "6":
                                case "7":
                                    G2_Server.Client.removeComputerRequest(AgentClientID);
                                    break;
                            }
                            

                            Plugin.writeLog("Deleted SOLVEREN client from ERA: " + op["client_name"].ToString(),false);
                        } catch (Exception e) {
                            Plugin.writeLog("Error while deleting SOLVEREN client from ERA: " + op["client_name"].ToString() + " " + e.Message,false);
                        } finally {
                            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_delete = 0 WHERE agentGuid = " + sqlString(op["agentGuid"]));
                        }

                        continue;
                    }

                    if (op["pending_activation"].ToString() == "True") {
                        //v5 does not support this functionality
                        try {
                            switch (eraServer.Version) {
                                case "6":
                                case "7":
                                    // An activation task is created only when the row has both a
                                    // ClientID and a deployment_id; otherwise this branch does
                                    // nothing and the flag is still reset.
                                    if (!string.IsNullOrWhiteSpace(op["ClientID"].ToString()) && !string.IsNullOrWhiteSpace(op["deployment_id"].ToString())) {

                                        DataTable idResult = ADOGateway.InvokeSimpleQuery("SELECT License FROM solveren.DeploymentPackages WHERE ID = " + sqlNumber(op["deployment_id"]));
                                        
                                        // The deployment package must resolve to exactly one
                                        // License row. Zero or several rows throw, the error is
                                        // logged, and the flag is cleared.
                                        if (idResult != null && idResult.Rows.Count == 1) {
                                            EraApiWrapper.G2_Server.Activation.createActivationTask(new string[]{ AgentClientID }, "Activation Task", "Created by Kaseya Plug-in during deployment", idResult.Rows[0]["License"].ToString() );
                                        } else {
                                            throw new Exception("Enable to determine activation license id for client!");
                                        }
                                    }
                                    break;
                            }
                            

                            Plugin.writeLog("Created activation task for SOLVEREN client on ERA: " + op["client_name"].ToString(),false);
                        } catch (Exception e) {
                            Plugin.writeLog("Error while activating SOLVEREN client on ERA: " + op["client_name"].ToString() + " " + e.Message,false);
                        } finally {
                            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_activation = 0 WHERE agentGuid = " + sqlString(op["agentGuid"]));
                        }

                    }

                    if (op["pending_policy"].ToString() == "True") {

                        // The procedure returns one policy_id row per assignment, and these are
                        // joined with commas. For example, rows 12 and 15 give "12,15"; no rows
                        // give "".
                        DataTable SOLVERENPoliciesForAgent = ADOGateway.InvokeSimpleQuery("EXEC solveren.spGetPolicyAssignmentForAgent @agentGuid = " + sqlString(op["agentGuid"]) + ", @serverID = " + eraServer.EraServerId);
                        string policies = "";

                        if (SOLVERENPoliciesForAgent != null && SOLVERENPoliciesForAgent.Rows.Count > 0) {
                            policies =  string.Join(",", SOLVERENPoliciesForAgent.AsEnumerable().Select(x => x.Field<string>("policy_id")));
                        }
                        
                        Plugin.writeLog("Agent: " + op["agentGuid"].ToString() + " policies: " + policies,false);

                        //push set policy operation
                        try {
                            switch (eraServer.Version) {
                                case "5": 
                                    //only accepts one policy at a time
                                    UInt32 policyID;
                                    UInt32 clientID;

                                    // An empty policy list assigns policy 0 to the client.
                                    // Otherwise only the last ID in the list is used, so "12,15"
                                    // assigns 15. A client or policy ID that does not parse as
                                    // uint throws, is logged, and the flag is cleared.
                                    if (policies == "" && UInt32.TryParse(AgentClientID, out clientID)) {
                                        eraServer.V5Server.assignClientsToPolicy(0, new uint[]{clientID},false);
                                        Plugin.writeLog("Assigned Default Client Policy to " + clientID, false);
                                    } else if (UInt32.TryParse(policies.Split(',').Last(), out policyID) && UInt32.TryParse(AgentClientID, out clientID)) {
                                        eraServer.V5Server.assignClientsToPolicy(policyID, new uint[]{clientID},false);
                                        Plugin.writeLog("Assigned policy (" + policyID + ") to " + clientID, false);
                                    } else {
                                        throw new Exception("Unable to parse policy or client ID!");
                                    }
                                    
                                    break;
                                case "6":
                                case "7": 
                                    //accepts multiple policies
                                    G2_Server.Policy.setComputerPoliciesRequest(policies, AgentClientID);
                                    
                                    Plugin.writeLog("Assigned policy (" + policies + ") to " + AgentClientID, false);
                                    break;
                                
                            }
                            
                        } catch (Exception e) {
                            Plugin.writeLog("Error while applying policy to SOLVEREN client on ERA: " + op["client_name"].ToString() + " " + e.Message,false);
                        } finally {
                            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 0 WHERE agentGuid = " + sqlString(op["agentGuid"]));
                        }
                        
                    }
                }//foreach


                //Done checking all pending operations
            }

            //end if pending operations
        }

        /// <summary>
        /// Writes only when SOLVERENDebugMode is exactly "1" or forceLog is true. Each message goes
        /// both to Trace and to a PluginLog row, and refreshData deletes those rows after 30 days.
        /// Exceptions inside, including a null message, are swallowed so logging does not break the
        /// caller.
        /// </summary>
        public static void writeLog(string message,bool forceLog = false) {
            if ((WebConfigurationManager.AppSettings["SOLVERENDebugMode"] != null && WebConfigurationManager.AppSettings["SOLVERENDebugMode"] == "1") || forceLog) {
                //This is only for debug purposes, should NOT log this in a production environment
                    try {
                        System.Diagnostics.Trace.WriteLine("[ERA for Kasyea] " + message);
                        ADOGateway.Execute("INSERT INTO solveren.PluginLog ([Message]) VALUES ('" + message.Replace("'", "''") + "')");
                    } catch (Exception e) {
                    //No log
                }
            }
        }

        /// <summary>
        /// Records the admin name and action with single quotes doubled. Any exception, such as one
        /// from a null userName or message, is swallowed without logging.
        /// </summary>
        public static void writeAuditLog(string userName,string message) {
            try {
                ADOGateway.Execute("INSERT INTO solveren.AuditLog ([Admin],[Action]) VALUES ('" + userName.Replace("'", "''") + "','" + message.Replace("'", "''") + "')");
            } catch (Exception e) {
                //No log
            }
        }

        /// <summary>
        /// Runs only when SOLVERENEnableFeedback is exactly "1". It first makes sure a plug-in key
        /// is stored in PluginOptions, then gathers counts, product and license breakdowns and
        /// calls the Send overload that fits the lists it found. Any exception ends the send and is
        /// logged with forceLog.
        /// </summary>
        public static void sendStats() {
            //check that stats are enabled
            if (WebConfigurationManager.AppSettings["SOLVERENEnableFeedback"] != null && WebConfigurationManager.AppSettings["SOLVERENEnableFeedback"] == "1") {
                try {

                    EStats myEStats = new EStats(-1, -1, -1);

                    string kaseyaURL = "kaseya";
                    string query = "";

                    //init values
                    string pluginKey = "";
                    List<EStats.Product> products = new List<EStats.Product>();
                    List<EStats.eraLicense> licenses = new List<EStats.eraLicense>();

                    //check for API key
                    query = "SELECT TOP 1 [Value] FROM solveren.PluginOptions WHERE [Option] = 'optionPluginKey'";
                    // If reading the stored key throws, a key is fetched with GetKey and saved as
                    // a new optionPluginKey row.
                    try {
                        pluginKey = ADOGateway.ExecuteScalarString(query);
                    } catch {
                        pluginKey = myEStats.GetKey(kaseyaURL);

                        query = "INSERT INTO solveren.PluginOptions ([Option],[Value]) VALUES ('optionPluginKey','" + (pluginKey ?? "").Replace("'", "''") + "')";
                        ADOGateway.Execute(query);
                    }

                    //Double check for API key
                    if (string.IsNullOrEmpty(pluginKey)) {
                        // Also covers a read that succeeded but returned null or empty text: a key
                        // is fetched and inserted again.
                        pluginKey = myEStats.GetKey(kaseyaURL);

                        query = "INSERT INTO solveren.PluginOptions ([Option],[Value]) VALUES ('optionPluginKey','" + (pluginKey ?? "").Replace("'", "''") + "')";
                        ADOGateway.Execute(query);
                    }

                    //get installation name
                    query = "SELECT TOP 1 servername from dbo.siteParams";
                    string instanceName = ADOGateway.ExecuteScalarString(query);

                    // With no servername in dbo.siteParams, nothing is gathered or sent.
                    if (!string.IsNullOrEmpty(instanceName)) {

                        //assign installation
                        myEStats.Installation_name = instanceName;

                        //get client count
                        query = "select count(*) from solveren.vClients";
                        myEStats.Client_total_count = ADOGateway.ExecuteScalarInt(query);

                        query = "select count(*) from solveren.vClients where [id] != '' and [id] is not null";
                        myEStats.Client_solveren_count = ADOGateway.ExecuteScalarInt(query);

                        //get client breakdown
                        query = "select COUNT(*) as 'count',(product_name+' '+product_version) as 'product' from solveren.vClients where product_name <> '' group by product_name, product_version";
                        // Each product label joins name and version with a space, so name X and
                        // version 6.4 give "X 6.4". Rows with an empty product_name are left out.
                        DataTable clientBreakdown = ADOGateway.InvokeSimpleQuery(query);

                        if (clientBreakdown != null && clientBreakdown.Rows.Count > 0) {
                            foreach (DataRow product in clientBreakdown.Rows) {
                                products.Add(new EStats.Product(product["product"].ToString(), Int32.Parse(product["count"].ToString()), -1));
                            }
                        }

                        //get license breakdown
                        query = "SELECT * from solveren.LicenseData";
                        DataTable licenseData = ADOGateway.InvokeSimpleQuery(query);

                        if (licenseData != null && licenseData.Rows.Count > 0) {
                            foreach (DataRow license in licenseData.Rows) {
                                // license_clients must parse as Int32. A null or non-numeric value
                                // throws and ends the whole send in the outer catch.
                                licenses.Add(new EStats.eraLicense(license["licensed_to"].ToString(), license["license_partnerID"].ToString(), license["product_name"].ToString(), license["license_expires"].ToString(), Int32.Parse(license["license_clients"].ToString())));
                            }
                        }

                        //get server count
                        query = "select count(*) from solveren.ERAServer";
                        myEStats.Server_count = ADOGateway.ExecuteScalarInt(query);

                        //get plug-in version
                        myEStats.Plugin_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                        // Chooses the Send overload by which lists have entries, and falls back to
                        // sending just the key when both are empty.
                        if (products.Count > 0 && licenses.Count > 0) {
                            myEStats.Send(pluginKey, products.ToArray(), licenses.ToArray());
                        } else if (products.Count > 0) {
                            myEStats.Send(pluginKey, products.ToArray());
                        } else if (licenses.Count > 0) {
                            myEStats.Send(pluginKey, licenses.ToArray());
                        } else {
                            myEStats.Send(pluginKey);
                        }

                    }

                } catch (Exception e) {
                    Plugin.writeLog(e.Message,true);
                }
            }

            //end if enableFeedback
        }

        //return true = Can Access
        public static bool checkFuncAccess(int? funcId, int tabId, int sessionId){

            // funcParens closes the parenthesis opened after "id = tabId" in the subquery, adding
            // an OR for the function when funcId is given.
            string funcAccess = funcId.HasValue ? " AND id = " + funcId : string.Empty;
            string funcParens = funcId.HasValue ? " OR id = " + funcId + ")": ")";

            // Returns rows when funcList has an adminType 1 entry for the tab, and for the
            // function if funcId is given, and the session's admin group has no matching
            // funcAccess row. For example, with tabId 5 and funcId 12, the query needs funcList id
            // 12 on tab 5 and zero funcAccess rows with id 5 or 12 for that group.
            string query = "SELECT * FROM funcList WHERE adminType=1 AND tabNum = " + tabId + funcAccess + " AND (SELECT COUNT(id) FROM funcAccess WHERE (id = " + tabId + funcParens + " AND adminGroupId = (SELECT adminGroupId FROM appSession WHERE appSessionId = " + sessionId + ")) < 1";

            // Only int values are built into this query text, so each inserted part is a plain
            // number.
            return ADOGateway.InvokeSimpleQuery(query).Rows.Count > 0;

        }
        
    }

}
