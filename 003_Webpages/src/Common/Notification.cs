/*
 * Evaluates user-defined notification rules against the plugin's client, threat and scan views,
 * and carries out each rule's actions for every agent that matches. For each notification,
 * processNotifications loads its trigger conditions and action rows. buildTriggerQuery turns the
 * conditions into one SQL query that returns the matching agents, and each action row is
 * dispatched by its Type to an action method. Each action method skips agents that agentOnCooldown
 * reports as recently handled, does its work through stored procedures or task helpers, and
 * records the act with writeNotificationLog, whose rows later cooldown checks read. Each
 * notification stores its last run time and the highest threat and scan IDs it has seen, so later
 * passes only look at newer threat and scan rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Web.Services.Protocols;
using Kaseya.Commons;
using Kaseya.Commons.DataAccess;
using Kaseya.DataAccess.ADO;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    /// <summary>
    /// All members are static and the class keeps no fields, so the only state shared between calls
    /// and passes is what the database tables hold.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Runs one pass over every notification. A failing trigger query or a failing action is
        /// logged and the pass goes on, but errors in the other database calls here reach the
        /// caller.
        /// </summary>
        public static void processNotifications()
        {
            //Verify if there are custom notifications set
            DataTable Notifications = ADOGateway.InvokeSimpleQuery(
            "SELECT * FROM solveren.Notification");
            
            if (Notifications != null && Notifications.Rows.Count > 0)
            {
                //Threats and scans up to these are seen by this run; rows added meanwhile are left for the next one
                string maxThreatId = ADOGateway.ExecuteScalarString("SELECT MAX([ID]) FROM solveren.ThreatData") ?? "0";
                // When the lookup yields null, the value becomes "0", so the ID range built later
                // still holds a number.
                string maxScanId = ADOGateway.ExecuteScalarString("SELECT MAX([ID]) FROM solveren.ScanData") ?? "0";

                foreach (DataRow currentNotification in Notifications.Rows)
                {
                    // Both helpers return null rather than an empty table, so a notification with
                    // no action rows or no trigger rows skips the query entirely.
                    DataTable actions = getNotificationActions(currentNotification["ID"].ToString());
                    DataTable triggers = getNotificationTriggers(currentNotification["ID"].ToString());
                    bool triggerQueryFailed = false;

                    // When this check fails, triggerQueryFailed stays false, so the notification
                    // still has its timestamps and last seen IDs advanced below.
                    if (actions != null && triggers != null )
                    {
                        // A stored LastThreatId or LastScanId that reads as an empty string is
                        // treated as 0 inside buildTriggerQuery, so the first run of a
                        // notification considers every threat and scan up to the maximums read
                        // above.
                        string triggerQuery = buildTriggerQuery(triggers, currentNotification["ID"].ToString(), currentNotification["LastTriggered"].ToString(), currentNotification["LastThreatId"].ToString(), currentNotification["LastScanId"].ToString(), maxThreatId, maxScanId);
                        // An empty string is how buildTriggerQuery reports a trigger set it
                        // refused, such as an operator the symbol does not allow or a value that
                        // is not a number.
                        if (triggerQuery != "")
                        {
                            //Trigger Query String
                            DataTable actionableResults=null;
                            try
                            {
                                actionableResults = ADOGateway.InvokeSimpleQuery(triggerQuery);
                            }
                            catch (Exception ex)
                            {
                                Plugin.writeLog("Notification query failed: (" + ex.Message + ") " + triggerQuery, false);
                                actionableResults = null;
                                triggerQueryFailed = true;
                            }

                            // Zero rows means no agent matched, so no action runs, yet the IDs are
                            // still advanced below and those threats and scans are not checked
                            // again by this notification.
                            if (actionableResults != null && actionableResults.Rows.Count > 0)
                            {
                                // Each action runs over the full result set on its own. An
                                // exception partway through an action stops that action for the
                                // remaining agents, and agents already handled keep their log
                                // entries.
                                foreach (DataRow currentAction in actions.Rows)
                                {
                                    try
                                    {
                                        switch (currentAction["Type"].ToString())
                                        {
                                            case "ALARM":
                                                // The cooldown is read from the first trigger row
                                                // only, so every action of this notification uses
                                                // that one value even if its conditions come from
                                                // more than one trigger set.
                                                createAlarms(actionableResults, currentAction,triggers.Rows[0]["Cooldown"].ToString());
                                                break;
                                            case "EMAIL":
                                                sendEmail(actionableResults, currentAction, triggers.Rows[0]["Cooldown"].ToString());
                                                break;
                                            case "RUNSCRIPT":
                                                runAgentProcedure(actionableResults, currentAction, triggers.Rows[0]["Cooldown"].ToString());
                                                break;
                                            case "UPDATE":
                                                runUpdate(actionableResults, currentAction, triggers.Rows[0]["Cooldown"].ToString());
                                                break;
                                            case "SCAN":
                                                runScan(actionableResults, currentAction, triggers.Rows[0]["Cooldown"].ToString());
                                                break;
                                            default:
                                                //not supported
                                                break;

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The log line carries the stack trace and the action
                                        // type, but not the notification or agent being processed.
                                        Plugin.writeLog("Notification action failed: (" + ex.Message + " " + ex.StackTrace +") " + currentAction["Type"].ToString(), false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            Plugin.writeLog("Unable to create trigger query for " + currentNotification["ID"].ToString(), false);
                            triggerQueryFailed = true;
                        }
                    }

                    // LastTriggered is stamped on every pass, including passes where the query
                    // failed or no agent matched.
                    ADOGateway.Execute("UPDATE solveren.Notification SET [LastTriggered] = GETUTCDATE() WHERE ID = " + currentNotification["ID"]);

                    //A trigger query that failed leaves its threats and scans pending
                    if (!triggerQueryFailed)
                    {
                        // maxThreatId and maxScanId were read before the loop, so every
                        // notification in this pass advances to the same upper bound that its
                        // query used.
                        ADOGateway.Execute("UPDATE solveren.Notification SET [LastThreatId] = " + maxThreatId + " WHERE ID = " + currentNotification["ID"]);

                        ADOGateway.Execute("UPDATE solveren.Notification SET [LastScanId] = " + maxScanId + " WHERE ID = " + currentNotification["ID"]);
                    }

                }

            }


            return;
        }

        /// <summary>
        /// For each agent not on cooldown, this fills the [column] placeholders in the action's
        /// Subject and Body from that agent's result row, then adds an alarm entry through a stored
        /// procedure using fixed numeric arguments. Each alarm starts a cooldown through the log.
        /// </summary>
        protected static  void createAlarms(DataTable actionableResults,DataRow currentAction, string Cooldown)
        {
            if (actionableResults != null && actionableResults.Rows.Count > 0)
            {
                foreach (DataRow currentAgent in actionableResults.Rows)
                {
                    if (!agentOnCooldown(currentAgent["agentGuid"].ToString(), currentAction["ID"].ToString(),Cooldown,currentAction["Type"].ToString()))
                    {
                        // The placeholders are filled per agent, so the same template yields a
                        // different text for each matching row.
                        string Subject = messageFormatSpecial(currentAgent, currentAction["Subject"].ToString());
                        string Body = messageFormatSpecial(currentAgent, currentAction["Body"].ToString());

                        DbParameter[] parameterArray = new DbParameter[] {Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@monitorType",DbType.Int32,ParameterDirection.Input,4),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@legacyAlarmType",DbType.Int32,ParameterDirection.Input,8),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@agentGuidStr",DbType.String,ParameterDirection.Input,currentAgent["agentGuid"].ToString()),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@alertSubject", DbType.String, ParameterDirection.Input, Subject),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@message", DbType.String, ParameterDirection.Input, Body),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@alertRegistrationId", DbType.Int32, ParameterDirection.Input,9998),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@ticRequestId", DbType.Int32, ParameterDirection.Input, 0),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@monitorCollectionid", DbType.Int32, ParameterDirection.Input,7),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@logType", DbType.Int32, ParameterDirection.Input,2),
                                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@toEmailAddr",DbType.String,ParameterDirection.Input,null)
                                                                              
                                             };

                        // The log entry is written only after the procedure returns. If the
                        // procedure throws, no cooldown starts for this agent, and the exception
                        // ends this action for the remaining agents through the dispatcher's
                        // catch.
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.spAddMonitorAlarmEntry", parameterArray);
                        writeNotificationLog(currentAction["ID"].ToString(), currentAgent["agentGuid"].ToString(),currentAction["Type"].ToString());
                        Plugin.writeLog("Alarm created for " + currentAgent["agentGuid"].ToString(), false);
                    }
                    else
                    {
                        Plugin.writeLog("Trigger fired but agent was on cooldown", false);
                    }

                }

            }
        }

        /// <summary>
        /// Queues one e-mail per agent that is not on cooldown. The sender is the configured
        /// address of the agent's partition, and the recipient is the action's Parameters text. A
        /// missing partition or sender is logged and skipped without starting a cooldown.
        /// </summary>
        protected static void sendEmail(DataTable actionableResults, DataRow currentAction, string Cooldown)
        {
            Plugin.writeLog("Send Email", false );
            if (actionableResults != null && actionableResults.Rows.Count > 0)
            {
                Plugin.writeLog("Send Email - Actionable results found", false);
                foreach (DataRow currentAgent in actionableResults.Rows)
                {
                    if (!agentOnCooldown(currentAgent["agentGuid"].ToString(), currentAction["ID"].ToString(),Cooldown,currentAction["Type"].ToString()))
                    {
                        Plugin.writeLog("Send Email - Agent Not on cooldown", false);
                        // The agentGuid value is placed in the SQL without quotes, so it is
                        // compared as a number. TOP 1 picks a single partition if several rows
                        // match.
                        string partitionID = ADOGateway.ExecuteScalarString("SELECT TOP 1 partitionId FROM dbo.machNameTab WHERE agentGuid = " + currentAgent["agentGuid"].ToString());
                        if (!string.IsNullOrEmpty(partitionID))
                        {
                            string FROM_EMAIL = ADOGateway.ExecuteScalarString("SELECT TOP 1 senderEmail FROM dbo.emailConfigure WHERE partitionId = " + partitionID);
                            // Parameters is passed whole as the @TO value, so whatever recipient
                            // list format it holds goes to the procedure unchanged.
                            string TO_EMAIL = currentAction["Parameters"].ToString();
                            string Subject = messageFormatSpecial(currentAgent,currentAction["Subject"].ToString());
                            string Body = messageFormatSpecial(currentAgent, currentAction["Body"].ToString());

                            if (!string.IsNullOrEmpty(FROM_EMAIL))
                            {
                                // With an empty recipient, nothing is queued and nothing is
                                // logged, so that agent gets no cooldown and is tried again on the
                                // next match.
                                if (FROM_EMAIL.Length > 0 && TO_EMAIL.Length > 0)
                                {
                                    // partitionID is read as a string and handed to a Decimal
                                    // parameter, so it depends on the partition ID read from the
                                    // table being numeric.
                                    DbParameter[] parameterArray = new DbParameter[] {Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@PARTITIONID",DbType.Decimal ,ParameterDirection.Input,partitionID),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@FROM",DbType.String,ParameterDirection.Input,FROM_EMAIL),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@TO",DbType.String,ParameterDirection.Input,TO_EMAIL),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@SUBJECT",DbType.String,ParameterDirection.Input,Subject),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@BODYCONTENT",DbType.String,ParameterDirection.Input,Body),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@BODYTYPE",DbType.String,ParameterDirection.Input,"N")
                                        };
                                    Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_AddEMail", parameterArray);

                                    writeNotificationLog(currentAction["ID"].ToString(), currentAgent["agentGuid"].ToString(), currentAction["Type"].ToString());

                                    Plugin.writeLog("Email sent for " + currentAgent["agentGuid"].ToString(), false);
                                }
                            }
                            else
                            {
                                Plugin.writeLog("Attempted to send e-mail but could not determine From address for partition (" + partitionID + ")", false);
                            }
                        }
                        else
                        {
                            Plugin.writeLog("Attempted to send e-mail but could not determine PartitionId for agentGuid (" + currentAgent["agentGuid"].ToString() + ")",false);
                        }

                        


                    }
                    else
                    {
                        Plugin.writeLog("Trigger fired but agent was on cooldown", false);
                    }

                }

            }
        }

        /// <summary>
        /// Builds a one-element client list for each agent that is not on cooldown, so each agent
        /// gets its own update task rather than one shared task. The result rows must have ClientID
        /// and ERAServerID columns, and the vClients query in buildTriggerQuery supplies both.
        /// </summary>
        protected static void runUpdate(DataTable actionableResults, DataRow currentAction, string Cooldown)
        {
            if (actionableResults != null && actionableResults.Rows.Count > 0)
            {
                foreach (DataRow currentAgent in actionableResults.Rows)
                {
                    if (!agentOnCooldown(currentAgent["agentGuid"].ToString(), currentAction["ID"].ToString(), Cooldown, currentAction["Type"].ToString()))
                    {
                        List<eraClient> listOfClients = new List<eraClient>();
                        Plugin.writeLog("Running Update Task on " + currentAgent["agentGuid"].ToString() + "(" + currentAgent["ClientID"].ToString() + ")", false);
                        listOfClients.Add(new eraClient(currentAgent["ClientID"].ToString(), currentAgent["ERAServerID"].ToString()));

                        if (listOfClients.Count > 0)
                        {
                            // The log entry follows task creation, so an agent whose task creation
                            // throws stays off cooldown.
                            Common.Update.createUpdateTask(listOfClients);
                            writeNotificationLog(currentAction["ID"].ToString(), currentAgent["agentGuid"].ToString(), currentAction["Type"].ToString());
                            Plugin.writeLog("Update task created for " + currentAgent["agentGuid"].ToString(), false);
                        }
                    }
                    else
                    {
                        Plugin.writeLog("Trigger fired but agent was on cooldown",false);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Same flow as runUpdate, but it creates a scan task with a fixed name and description. It
        /// needs ClientID and ERAServerID in each result row.
        /// </summary>
        protected static void runScan(DataTable actionableResults, DataRow currentAction, string Cooldown)
        {
            if (actionableResults != null && actionableResults.Rows.Count > 0)
            {
                foreach (DataRow currentAgent in actionableResults.Rows)
                {
                    if (!agentOnCooldown(currentAgent["agentGuid"].ToString(), currentAction["ID"].ToString(), Cooldown, currentAction["Type"].ToString()))
                    {
                        List<eraClient> listOfClients = new List<eraClient>();
                        Plugin.writeLog("Running Scan Task on " + currentAgent["agentGuid"].ToString() + "(" + currentAgent["ClientID"].ToString() + ")", false);
                        listOfClients.Add(new eraClient(currentAgent["ClientID"].ToString(), currentAgent["ERAServerID"].ToString()));

                        if (listOfClients.Count > 0)
                        {
                            Common.Scan.createScanTask(listOfClients,"Scan Task", "Created by the Kaseya Plug-in notification event");
                            writeNotificationLog(currentAction["ID"].ToString(), currentAgent["agentGuid"].ToString(), currentAction["Type"].ToString());
                            Plugin.writeLog("Scan task created for " + currentAgent["agentGuid"].ToString(), false);
                        }

                    }
                    else
                    {
                        Plugin.writeLog("Trigger fired but agent was on cooldown", false);
                    }

                }
            }
        }

        /// <summary>
        /// Runs the agent procedure whose ID is stored in the action's Parameters on each agent
        /// that is not on cooldown, through the run-now stored procedure under a fixed admin name.
        /// </summary>
        protected static void runAgentProcedure(DataTable actionableResults, DataRow currentAction, string Cooldown)
        {
            if (actionableResults != null && actionableResults.Rows.Count > 0)
            {

                int scriptID;
                // The parse result is ignored. Non-numeric text leaves scriptID at 0, and the
                // check below then skips the whole action without a log line.
                int.TryParse(currentAction["Parameters"].ToString(), out scriptID);

                if (scriptID > 0)
                {
                    foreach (DataRow currentAgent in actionableResults.Rows)
                    {
                        if (!agentOnCooldown(currentAgent["agentGuid"].ToString(), currentAction["ID"].ToString(), Cooldown, currentAction["Type"].ToString()))
                        {
                            Plugin.writeLog("Running script " + scriptID + " on " + currentAgent["agentGuid"].ToString(), false);
                            DbParameter[] parameterArray = new DbParameter[] {Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@scriptID",DbType.Int32,ParameterDirection.Input,scriptID),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@agentGuid",DbType.Decimal,ParameterDirection.Input, Convert.ToDecimal(currentAgent["agentGuid"].ToString())),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@adminName",DbType.String,ParameterDirection.Input,"SOLVEREN"),
                                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@scriptAssignmentId",DbType.Int32,ParameterDirection.InputOutput,0)
                                        };
                            Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("AgentProcedures.sp_ScriptRunNow", parameterArray);

                            writeNotificationLog(currentAction["ID"].ToString(), currentAgent["agentGuid"].ToString(), currentAction["Type"].ToString());

                            Plugin.writeLog("Agent procedure created for " + currentAgent["agentGuid"].ToString(), false);
                        }
                        else
                        {
                            Plugin.writeLog("Trigger fired but agent was on cooldown", false);
                        }
                    }


                }

            }
        }

        /// <summary>
        /// Returns true when the log holds at least one entry for the same agent, action set and
        /// type dated within the last Cooldown seconds. For example, with Cooldown "3600" and an
        /// entry written 30 minutes ago it returns true, and an hour and a half later it returns
        /// false. With "0", only entries dated after the current UTC time would count.
        /// </summary>
        protected static bool agentOnCooldown(string agentGuid, string notificationActionSetID, string Cooldown, string Type)
        {
             // Cooldown is written into the SQL as text after a minus sign, so it has to be a
             // plain number of seconds for the query to be valid.
             DataTable recentLogEntries = ADOGateway.InvokeSimpleQuery(
             "SELECT ID FROM solveren.NotificationLog WHERE AgentGuid = '" + agentGuid + "' AND NotificationActionSetID = " + notificationActionSetID + " AND [Date] > DATEADD(SECOND,-" + Cooldown + ",GETUTCDATE()) AND Type = '" + Type + "'");
             if (recentLogEntries != null && recentLogEntries.Rows.Count > 0)
             {
                 return true;
             }
             else
             {
                 return false;
             }

        }


        /// <summary>
        /// Replaces every [ColumnName] token in Content with that column's value in resultRow,
        /// taking names from the row's own table, so the available tokens depend on which view the
        /// trigger query selected. For example, "Machine [ComputerName] is offline" with
        /// ComputerName "PC01" becomes "Machine PC01 is offline". Tokens that match no column are
        /// left as they are.
        /// </summary>
        protected static string messageFormatSpecial(DataRow resultRow, string Content)
        {
            // The bracket check only avoids looping over the columns when no token can be present.
            // It does not confirm that a well-formed token exists.
            if (Content.Contains('[') && Content.Contains(']'))
            {
                foreach (DataColumn col in resultRow.Table.Columns)
                {
                   Content =  Content.Replace("[" + col + "]", resultRow[col].ToString());
                }
            }

            return Content;
        }

        /// <summary>
        /// Builds a query of the shape "SELECT … FROM firstTable WHERE agentGuid IN (sub1) AND
        /// agentGuid IN (sub2) … AND agentGuid IN (machines of this notification)". Every trigger
        /// therefore has to match the same agent, and the conditions combine with AND. It returns
        /// "" for an empty trigger set, a disallowed operator, or a numeric value that does not
        /// parse.
        /// </summary>
        protected static string buildTriggerQuery(DataTable Triggers,string notificationID, string lastTriggered, string lastThreatId, string lastScanId, string maxThreatId, string maxScanId)
        {
            if (Triggers.Rows.Count == 0)
                return "";

            string Query = "";
            
            // Only the first trigger's table decides which columns the result rows carry, and
            // those columns are what placeholders and the action methods can read. Any other table
            // name leaves the query without a SELECT.
            string currentTable = Triggers.Rows[0]["TableName"].ToString();
            switch (currentTable)
            {
                case "solveren.vClients":
                    // last_scan_date and last_connected come back as whole days since that date
                    // rather than as dates. A scan three days ago reads as 3 in message
                    // placeholders.
                    Query += "SELECT agentGuid,MachineId,ComputerName,GroupName,online,client_name,primary_server,product_name,product_version,id as 'ClientID',ERAServerID,protection_status_text,virus_signature_db,last_files_scanned,last_files_infected,last_files_cleaned,DATEDIFF(DAY,last_scan_date,GETUTCDATE()) as 'last_scan_date',DATEDIFF(DAY,last_connected,GETUTCDATE()) as 'last_connected' FROM solveren.vClients WHERE agentGuid IN";
                    break;
                case "solveren.vThreats":
                    Query += "SELECT * FROM solveren.vThreats WHERE agentGuid IN";
                    break;
                case "solveren.vScans":
                    Query += "SELECT * FROM solveren.vScans WHERE agentGuid IN";
                    break;
            }

            foreach (DataRow currentTrigger in Triggers.Rows)
            {

                //The operator goes into the SQL text: only one of the symbol's operators
                if (!currentTrigger["Operators"].ToString().Split('|').Contains(currentTrigger["Operator"].ToString()))
                    return "";

                // The table name comes from the symbol row and is placed in the SQL as text, so
                // symbol rows have to hold real object names.
                Query += " (SELECT agentGuid FROM " + currentTrigger["TableName"].ToString() + " WHERE ";

                currentTable = currentTrigger["DataType"].ToString();
                // The number form is worked out for every trigger, but only the number, date and
                // virusdb types use it. The text and agentonline types ignore a null result.
                string numberValue = sqlNumber(currentTrigger);
                switch (currentTable)
                {
                    case "text":
                        Query += currentTrigger["ColumnName"].ToString() + " " + currentTrigger["Operator"].ToString();
                        // Single quotes in the value are doubled, so a value such as O'Brien stays
                        // inside the SQL string literal.
                        string textValue = currentTrigger["Value"].ToString().Replace("'", "''");
                        // Any operator that contains LIKE, including NOT LIKE, wraps the value in
                        // wildcards, so "abc" matches anywhere in the column as '%abc%'.
                        if (currentTrigger["Operator"].ToString().Contains("LIKE"))
                        {
                            Query += " '%" + textValue + "%'";
                        }
                        else
                        {
                            Query += " '" + textValue + "'";
                        }
                        break;
                    case "number":
                        // This writes "0" back into the trigger row of the DataTable. sqlNumber
                        // has already treated the empty value as 0, so the query text is the same
                        // either way.
                        if (currentTrigger["Value"].ToString() == "")
                            currentTrigger["Value"] = "0";
                        if (numberValue == null)
                            return "";
                        Query += currentTrigger["ColumnName"].ToString() + " " + currentTrigger["Operator"].ToString();
                        Query += " " + numberValue;
                        break;
                    case "date":
                        if (numberValue == null)
                            return "";
                        // The date type ignores the stored operator and always uses "<". A value
                        // of 7 gives "column < DATEADD(DAY,-(7),GETUTCDATE())", which selects
                        // dates more than seven days ago.
                        Query += currentTrigger["ColumnName"].ToString() + " " + "<";
                        Query += " DATEADD(DAY,-" + numberValue + ",GETUTCDATE())";
                        break;
                    case "virusdb":
                        if (numberValue == null)
                            return "";
                        // This reads the eight characters after the first '(' in
                        // virus_signature_db as a date, then selects rows whose signature date is
                        // older than the given number of days.
                        Query += "CONVERT(datetime,SUBSTRING(virus_signature_db,CHARINDEX('(', virus_signature_db) + 1,8)) ";
                        Query += "<";
                        Query += " DATEADD(DAY,-" + numberValue + ",GETUTCDATE())";
                        break;
                    case "agentonline":
                        Query += currentTrigger["ColumnName"].ToString() + " " ;
                        // Any value containing "Online" selects a column value greater than 0.
                        // Every other value, an empty one included, selects 0.
                        if (currentTrigger["Value"].ToString().Contains("Online"))
                        {
                            Query += "> 0";
                        }
                        else
                        {
                            Query += "= 0";
                        }
                        break;
                }

                currentTable = currentTrigger["TableName"].ToString();
                switch (currentTable)
                {
                    case "solveren.vClients":
                        // Only vClients subqueries close without an ID range, so client conditions
                        // are checked against current data on every pass.
                        Query += ")";
                        break;
                    case "solveren.vThreats":
                        // The range goes after the subquery's closing parenthesis, so it filters
                        // the outer query's rows. For example, lastThreatId 120 and maxThreatId
                        // 150 give "[ID] > 120 AND [ID] <= 150", and an empty lastThreatId gives a
                        // lower bound of 0.
                        Query += ") AND ([ID] > " + (lastThreatId == "" ? "0" : lastThreatId) + " AND [ID] <= " + maxThreatId + ")";
                        break;
                    case "solveren.vScans":
                        Query += ") AND ([ID] > " + (lastScanId == "" ? "0" : lastScanId) + " AND [ID] <= " + maxScanId + ")";
                        break;
                }

                // Every trigger ends with this connector so the next subquery can follow. The last
                // one is cut off after the loop.
                Query += " AND agentGuid IN";
            }

            

            // " AND agentGuid IN" is 17 characters long, so removing the last 17 characters drops
            // the connector left dangling by the final trigger.
            Query = Query.Remove(Query.Length - 17);

            //limit to machines in notification_machine
            Query += " AND (agentGuid IN (SELECT agentGuid FROM solveren.NotificationMachine WHERE NotificationID = " + notificationID + "))";
            

            // For a single vClients trigger on online with value "Offline", the result reads
            // "SELECT … FROM solveren.vClients WHERE agentGuid IN (SELECT agentGuid FROM
            // solveren.vClients WHERE online = 0) AND (agentGuid IN (SELECT agentGuid FROM
            // solveren.NotificationMachine WHERE NotificationID = n))".
            return Query;
        }

        //The trigger's value as a number literal of the trigger query (an empty value counts as 0); null when it is no number
        protected static string sqlNumber(DataRow Trigger)
        {
            decimal value;
            // Parsing uses the invariant culture with NumberStyles.Number, so a sign, a decimal
            // point and thousands separators are accepted. "1,000" becomes 1000, and text such as
            // "ten" gives null.
            if (!decimal.TryParse(Trigger["Value"].ToString() == "" ? "0" : Trigger["Value"].ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
                return null;
            // The parentheses keep a negative value valid after the minus signs written before it.
            // A value of -5 under a date trigger becomes "DATEADD(DAY,-(-5),GETUTCDATE())".
            return "(" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Joins each condition of the notification with its symbol, which gives the table, column,
        /// data type and allowed operators, and with its trigger set, which gives the cooldown. It
        /// returns null instead of an empty table when nothing matches.
        /// </summary>
        protected static DataTable getNotificationTriggers(string notificationID)
        {
            DataTable actionableTriggers = ADOGateway.InvokeSimpleQuery(
             "SELECT a.Operator, a.Value, b.TableName, b.ColumnName, b.DataType , b.Operators, c.Cooldown " +
             "FROM solveren.NotificationTriggerCondition a " +
             "JOIN solveren.NotificationSymbols b ON a.SymbolID = b.ID " +
             "JOIN solveren.NotificationTriggerSet c ON a.NotificationTriggerSetID = c.ID " +
             "WHERE NotificationID = " + notificationID);

            if (actionableTriggers != null && actionableTriggers.Rows.Count > 0)
            {
                return actionableTriggers;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every action row of the notification, whose Type selects the dispatch branch. It
        /// returns null when there are none, which makes the caller skip the trigger query.
        /// </summary>
        protected static DataTable getNotificationActions(string notificationID)
        {
             DataTable actions = ADOGateway.InvokeSimpleQuery(
             "SELECT * FROM solveren.NotificationActionSet WHERE NotificationID = " + notificationID);

             if (actions != null && actions.Rows.Count > 0)
             {
                 return actions;
             }
             else
             {
                 return null;
             }

        }


        /// <summary>
        /// Lists the notification's assigned machines as rows from solveren.vClients. Machines
        /// missing from that view are left out, and an empty result comes back as null.
        /// </summary>
        protected static DataTable getNotificationTargets(string notificationID)
        {
            DataTable targets = ADOGateway.InvokeSimpleQuery(
             "SELECT a.agentGuid,a.MachineId,a.GroupName,a.ReverseGroupName FROM solveren.vClients a WHERE a.agentGuid IN (SELECT agentGuid FROM solveren.NotificationMachine WHERE NotificationID = " + notificationID + ")");

            if (targets != null && targets.Rows.Count > 0)
            {
                return targets;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Records that an action ran for an agent, keyed by action set ID, agentGuid and type,
        /// which are the same three values agentOnCooldown filters on. Without this row the agent
        /// would be acted on again at the next match.
        /// </summary>
        protected static void writeNotificationLog(string actionSetID,string agentGuid, string Type)
        {
            ADOGateway.Execute("INSERT INTO solveren.NotificationLog (NotificationActionSetID,AgentGuid,Type) VALUES (" +
                actionSetID + ",'" + agentGuid + "','" + Type + "')");
        }

        
    }
}
