/*
 * Manages ERA policies. It reads which machines and groups a policy is assigned to, exports a
 * policy to a temporary file, adds, edits and deletes policies on the ERA server, and records a
 * policy assignment for an agent. Local IDs are looked up in solveren.PolicyData to find the
 * server-side policy_id and the ERAServerID. Version 5 work goes through the eraServer instance's
 * V5Server; versions 6 and 7 go through the static G2_Server while an eraServer instance for that
 * server is held open. Each text value placed in a query literal is passed through escapeSql
 * first.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;

using Kaseya.DataAccess.ADO;
using EraApiWrapper;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class Policy
    { 
        // Makes a value safe to place inside a quoted SQL literal
        private static String escapeSql(String value)
        {
            // A null value becomes an empty string, so the query compares against ''.
            if (value == null)
                return "";
            // Doubling each single quote keeps it inside the literal: O'Brien becomes O''Brien.
            return value.Replace("'", "''");
        }

        // Returns machines and groups assigned to the given policy
        public static Dictionary<string, AssignmentTarget> getPolicyTargets(string policyId){
            // Machines are keyed by agent GUID and groups by the GroupName column, all in one
            // dictionary.
            Dictionary<string, AssignmentTarget> targets = new Dictionary<string, AssignmentTarget>();
            DataTable machines = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyMachine WHERE policy_id = '" + escapeSql(policyId) + "'");
            DataTable groups = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyMachineGroup WHERE policy_id = '" + escapeSql(policyId) + "'");

            foreach(DataRow machine in machines.Rows){
                targets.Add(machine["AgentGuid"].ToString(), new AssignmentTarget(machine["MachineID"].ToString(), machine["AgentGuid"].ToString(), AssignmentType.AGENT));
            }

            // Machines are added first. A group whose name matches an existing key is dropped
            // rather than replacing that entry.
            foreach(DataRow group in groups.Rows)
            {
                if (!targets.ContainsKey(group["GroupName"].ToString()))
                    targets.Add(group["GroupName"].ToString(), new AssignmentTarget(group["GroupName"].ToString(), null, AssignmentType.GROUP));
            }

            // Callers get null, not an empty dictionary, when the policy has no assignments.
            if (targets.Keys.Count == 0)
                return null;
            else
                return targets;
        }

        // Gets only groups assigned to the given policy
        public static Dictionary<string, AssignmentTarget> getPolicyGroupTargets(string policyId)
        {
            Dictionary<string, AssignmentTarget> targets = new Dictionary<string, AssignmentTarget>();
            // PolicyMachineGroup.GroupName holds the group GUID here. The join adds the display
            // name as groupName, and rows come back ordered by that name.
            DataTable groups = ADOGateway.InvokeSimpleQuery("SELECT a.GroupName as groupGuid, b.groupName FROM solveren.PolicyMachineGroup a JOIN dbo.MachGroup b on a.Groupname = b.machGroupGuid WHERE a.policy_id = '" + escapeSql(policyId) + "' ORDER BY b.groupName");
            // Only groups present in this filtered list are returned.
            List<string> filteredGroups = KaseyaFiltering.getKaseyaFilterGroups(false);

            foreach (DataRow group in groups.Rows)
            {
                // DataRow column lookup falls back to a case-insensitive match, so "GroupName"
                // reads the groupName column, which holds the display name. Each entry is keyed by
                // that name, and the GUID is the second argument.
                if (!targets.ContainsKey(group["GroupName"].ToString()) && filteredGroups.Contains(group["GroupName"].ToString()))
                    targets.Add(group["groupName"].ToString(), new AssignmentTarget(group["groupName"].ToString(), group["groupGuid"].ToString(), AssignmentType.GROUP));
            }

            if (targets.Keys.Count == 0)
                return null;
            else
                return targets;
        }

        /// <summary>
        /// Writes the policy with the given local ID to the temp directory and returns only the
        /// file name. It returns an empty string when no single row matches, when the version is
        /// not 5, 6 or 7, or when the export throws.
        /// </summary>
        public static String exportPolicy(String policyID){
            String path = null;
            String tmpFile = "";
            DataTable policyData = ADOGateway.InvokeSimpleQuery("SELECT [policy_id], [Name], [ERAServerID] FROM solveren.PolicyData WHERE [ID] = '" + escapeSql(policyID) + "'");

            if(policyData != null && policyData.Rows.Count == 1)
            {
                try{
                    using(eraServer server = new eraServer(policyData.Rows[0]["ERAServerID"].ToString()))
                    {
                        switch (server.Version)
                        {
                            case "5":
                                // Spaces become underscores and GetFileName drops any directory
                                // part, so a policy named "Main Office" is written as
                                // Main_Office.xml.
                                tmpFile = System.IO.Path.GetFileName(policyData.Rows[0]["Name"].ToString().Replace(" ", "_")) + ".xml";
                                path = System.IO.Path.GetTempPath() + tmpFile;
                                // A version 5 server writes the file itself, given the numeric
                                // policy ID and the full path.
                                server.V5Server.getData(G1_Server.dataType.ERA_DATA_POLICY, Convert.ToUInt32(policyData.Rows[0]["policy_id"].ToString()), path);
                                break;
                            case "6":
                            case "7":
                                tmpFile = System.IO.Path.GetFileName(policyData.Rows[0]["Name"].ToString().Replace(" ", "_")) + ".dat";
                                path = System.IO.Path.GetTempPath() + tmpFile;
                                // Versions 6 and 7 return the export as text. It is written with
                                // the system default encoding under a .dat name.
                                System.IO.File.WriteAllText(path, G2_Server.Policy.exportPolicy(policyData.Rows[0]["policy_id"].ToString()), System.Text.Encoding.Default);
                                break;
                        }
                    }
                }catch(Exception ex){ Plugin.writeLog(ex.Message, true); tmpFile = ""; }
            }

            // The full path is not returned; the file sits under Path.GetTempPath().
            return tmpFile;
        }

        /// <summary>
        /// Adds a version 5 policy under a parent. The parent is either a local policy ID, or
        /// "dusp" or "eras" followed by a server ID. Returns an empty string on success, otherwise
        /// a message.
        /// </summary>
        public static String addV5Policy(String policyName, String policyConfigPath, String parentContainer, bool isDefaultClientPolicy = false)
        {
            String ret = "";
            String query = "";

            // A parent string without either marker is treated as a local PolicyData ID, and that
            // row's own policy_id becomes the parent.
            if (!parentContainer.Contains("eras") && !parentContainer.Contains("dusp"))
            {
                query = "SELECT [policy_id], ERAServerID FROM solveren.PolicyData WHERE ID = '" + escapeSql(parentContainer) + "'";
            }
            else if(parentContainer.Contains("dusp")){
                // "dusp" is checked before "eras". Any one PolicyData row of that server supplies
                // the ERAServerID, and the parent policy_id is fixed at 1, so "dusp12" means
                // parent 1 on server 12.
                query = "SELECT TOP 1 [policy_id] = 1, ERAServerID FROM solveren.PolicyData WHERE ERAServerID = '" + escapeSql(parentContainer.Replace("dusp", "")) + "'";
            }
            else if (parentContainer.Contains("eras"))
            {
                // "eras" works the same way with policy_id 0, so "eras12" means parent 0 on server
                // 12. Both forms find nothing if that server has no PolicyData rows yet.
                query = "SELECT TOP 1 [policy_id] = 0, ERAServerID FROM solveren.PolicyData WHERE ERAServerID = '" + escapeSql(parentContainer.Replace("eras", "")) + "'";
            }else{
                return "Invalid parent policy!";
            }

            DataTable parent = ADOGateway.InvokeSimpleQuery(query);

            // Exactly one row is required; none or several give the invalid ID message.
            if(parent != null && parent.Rows.Count == 1){
                try{
                    using(eraServer server = new eraServer(parent.Rows[0]["ERAServerID"].ToString()))
                    {
                        uint policy_ID;
                        // If the parent ID does not parse, the event is only logged and the method
                        // returns an empty string.
                        if (UInt32.TryParse(parent.Rows[0]["policy_id"].ToString(), out policy_ID)) { 
                            // Policies are version dependent
                            server.V5Server.addPolicy(policyName, policyConfigPath, "", policy_ID, isDefaultClientPolicy);
                            // The refresh runs only after the add call returns. An exception skips
                            // it, and the exception message is returned instead.
                            Plugin.refreshPolicyData(server);
                        }else{
                            Plugin.writeLog("Unable to parse policy ID of parent policy when adding new policy!");
                        }
                    }
                }catch(Exception ex){
                    Plugin.writeLog(ex.Message, true);
                    ret = ex.Message;
                }
            }
            else
            {
                ret = "Invalid Policy ID!";
            }

            return ret;
        }

        /// <summary>
        /// Adds a version 6 or 7 policy from zipped data through the static G2_Server, inside the
        /// scope of an eraServer created for eraServerId. Returns an empty string or the exception
        /// message.
        /// </summary>
        public static String addV6Policy(String policyName, String policyData, String policyProduct, String eraServerId)
        {
            String ret = "";
            try{
                using(eraServer server = new eraServer(eraServerId))
                {
                    // Again, policies are version dependant
                    G2_Server.Policy.addPolicy(policyName, "", policyProduct, policyData, G2_Server.Policy.PolicyDataType.Zip);
                    Plugin.refreshPolicyData(server);
                }
            }catch(Exception ex){
                Plugin.writeLog(ex.Message, true); 
                ret = ex.Message;
            }
    
            return ret;
        }

        /// <summary>
        /// Updates an existing version 5 policy by its local ID. The "eras" and "dusp" markers name
        /// no single policy, so they are refused.
        /// </summary>
        public static String editV5Policy(String policyName, String policyConfigPath, String selectedPolicy, bool isDefaultClientPolicy = false)
        {
            String ret = "";
            String query = "";

            if (!selectedPolicy.Contains("eras") && !selectedPolicy.Contains("dusp"))
            {
                query = "SELECT [policy_id], [Name] as 'config_name', ERAServerID FROM solveren.PolicyData WHERE ID = '" + escapeSql(selectedPolicy) + "'";
            }
            else
            {
                return "Invalid policy selected!";
            }

            DataTable policy = ADOGateway.InvokeSimpleQuery(query);

            if (policy != null && policy.Rows.Count == 1)
            {
                try
                {
                    using (eraServer server = new eraServer(policy.Rows[0]["ERAServerID"].ToString()))
                    {
                        uint policy_ID;
                        if (UInt32.TryParse(policy.Rows[0]["policy_id"].ToString(), out policy_ID))
                        {
                            if (policyName == policy.Rows[0]["config_name"].ToString())
                                policyName = "";

                            // Both calls send isDefaultClientPolicy. A null or empty configuration
                            // path is passed on as null.
                            if (!String.IsNullOrEmpty(policyConfigPath))
                            {
                                server.V5Server.updatePolicy(policy_ID, policyConfigPath, isDefaultClientPolicy);
                            }
                            else
                            {
                                server.V5Server.updatePolicy(policy_ID, null, isDefaultClientPolicy);
                            }

                            Plugin.refreshPolicyData(server);
                        }
                        else
                        {
                            Plugin.writeLog("Unable to parse policy ID of selected policy during edit!");
                            ret = "Invalid Policy ID!";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.writeLog(ex.Message + " " + ex.StackTrace, true);
                    // Callers get a fixed message, while the log receives the exception message
                    // and stack trace.
                    ret = "An error occurred while modifying the policy on the ERA server.";
                }
            }
            else
            {
                ret = "Invalid Policy ID!";
            }

            return ret;
        }

        /// <summary>
        /// Updates a version 6 or 7 policy. The local ID is first mapped to the server's policy_id,
        /// then the name, product and zipped data are sent through G2_Server.
        /// </summary>
        public static String editV6Policy(String policyID, String policyName, String policyData, String policyProduct, String eraServerId)
        {
            String ret = "";

            try
            {
                String actualPolicyID = ADOGateway.ExecuteScalarString("SELECT policy_id FROM solveren.PolicyData WHERE ID = '" + escapeSql(policyID) + "'");
                using (eraServer server = new eraServer(eraServerId))
                {
                    // Again, policies are version dependant
                    G2_Server.Policy.modifyPolicy(actualPolicyID, policyName, "", policyProduct, policyData, G2_Server.Policy.PolicyDataType.Zip);
                    Plugin.refreshPolicyData(server);
                }
            }catch(Exception ex){ 
                Plugin.writeLog(ex.Message + " " + ex.StackTrace, true);
                // The returned text carries the stack trace as well as the message.
                ret = ex.Message + " " + ex.StackTrace;
            }

            return ret;
        }

        /// <summary>
        /// Records that an agent should receive a policy, but only if the agent appears in
        /// solveren.vClients; an unknown agent is ignored.
        /// </summary>
        public static void assignPolicy(String agentGuid, String policyId)
        {
            DataTable kuid = ADOGateway.InvokeSimpleQuery("SELECT MachineID FROM solveren.vClients WHERE agentGuid = '" + escapeSql(agentGuid) + "'");
            if (kuid != null && kuid.Rows.Count > 0)
            {
                // Deleting the same agent and policy pair before inserting means a repeated call
                // does not add a second row for that pair.
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE AgentGuid = '" + escapeSql(agentGuid) + "' AND policy_id = '" + escapeSql(policyId) + "'");
                ADOGateway.Execute("INSERT INTO solveren.PolicyMachine (policy_id,AgentGuid,MachineID) VALUES ('" + escapeSql(policyId) + "','" + escapeSql(agentGuid) + "','" + escapeSql(kuid.Rows[0]["MachineId"].ToString()) + "')");
                // Only the local database changes here; nothing is sent to an ERA server.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid = '" + escapeSql(agentGuid) + "'");
            }
        }

        /// <summary>
        /// Deletes a policy on its ERA server by local ID, then refreshes for that server. A
        /// missing row does nothing, and errors are only logged.
        /// </summary>
        public static void deletePolicy(String policyId)
        {
            DataTable policyData = ADOGateway.InvokeSimpleQuery("SELECT [policy_id], [ERAServerID] FROM solveren.PolicyData WHERE [ID] = '" + escapeSql(policyId) + "'");

            if(policyData != null && policyData.Rows.Count == 1)
            {
                try{
                    using(eraServer server = new eraServer(policyData.Rows[0]["ERAServerID"].ToString()))
                    {
                        switch (server.Version)
                        {
                            case "5":
                                server.V5Server.deletePolicy(Convert.ToUInt32(policyData.Rows[0]["policy_id"].ToString()));
                                break;
                            case "6":
                            case "7":
                                G2_Server.Policy.deletePolicy(policyData.Rows[0]["policy_id"].ToString());
                                break;
                        }
                        // The refresh runs for every version, including ones the switch does not
                        // handle.
                        Plugin.refreshPolicyData(server);
                    }
                }catch(Exception ex){ 
                    Plugin.writeLog(ex.Message, true); 
                }
            }
        }
    }
}
