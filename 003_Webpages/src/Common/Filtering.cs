/*
 * Queries Kaseya's own tables for the current session, taken from ADOGateway.getAppSession, to
 * list the filter views and the machine groups and organizations in the admin's scope. Both group
 * methods share the same steps. First they detect a master scope, where the first groupIdMap row
 * is "*". When showOrgs is set they read the partition's "collapse" preference. Then they build
 * one UNION query. getKaseyaFilterGroups returns only names, while getKaseyaMachineGroups returns
 * a table that also carries groupGuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class KaseyaFiltering
    {
        /// <summary>
        /// Returns a dictionary of all Kaseya Filter Views the currently logged in user has access to.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> getKaseyaFilterViews()
        {
            // Maps viewId to viewName.
            Dictionary<string, string> views = new Dictionary<string, string>();

            AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();

            // Takes views the admin owns, views shared through viewAcl with the admin or with the
            // admin group of the current session, and views with shareAll > 0 owned by any user in
            // the same partition. Rows are ordered by viewName.
            DataTable allviews = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery("SELECT viewId,viewName,shareAll FROM viewDef WHERE adminId=" + appSession.AdminId + " OR viewId IN (SELECT viewId FROM viewAcl WHERE adminId=" + appSession.AdminId + " OR adminId = (select adminGroupId from appSession where appSessionId = " + appSession.AppSessionId + "))  OR (shareAll > 0 AND adminId in (select adminId from partnerUser WHERE partitionId = " + appSession.PartitionStr + ")) ORDER BY viewName");

            foreach (System.Data.DataRow view in allviews.Rows)
            {
                views.Add(view["viewId"].ToString(), view["viewName"].ToString());
            }

            return views;
        }

        public static List<string> getKaseyaFilterGroups(bool showOrgs = true)
        {
            List<string> groups = new List<string>();

            AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();

            Boolean masterAdmin = false;
            String script = "SELECT TOP 1 groupId FROM groupIdMap WHERE partitionId = " + appSession.PartitionStr + " and adminScopeFK = " + appSession.AdminScopeStr;
            Boolean collapse = false;

            DataTable scopedGroups = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
            // Only the first returned row is checked; scope counts as master only when that row's
            // groupId is exactly "*".
            if (scopedGroups.Rows.Count == 1 && scopedGroups.Rows[0]["groupId"].ToString() == "*")
            {
                masterAdmin = true;
            }

            if (showOrgs)
            {
                script = "SELECT dbo.fn_GetSystemPreferenceValueById(" + appSession.PartitionStr + ", 9) AS collapse";
                DataTable scopedOrgs = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
                // Only an exact "Y" turns collapse on; any other value, or no row, leaves it off.
                if (scopedOrgs.Rows.Count == 1 && scopedOrgs.Rows[0]["collapse"].ToString() == "Y")
                {
                    collapse = true;
                }
            }

            if (masterAdmin)
            {
                // Aliases groupName as groupId so that the column name matches the other branch
                // and the UNION below.
                script = "SELECT g.groupName as groupId FROM machGroup g where g.partitionId = " + appSession.PartitionStr + " ";
            }
            else
            {
                script = "SELECT g.groupId FROM groupIdMap g WHERE g.partitionId = " + appSession.PartitionStr + " and g.adminScopeFK=" + appSession.AdminScopeStr + " ";
            }

            if (showOrgs)
            {
                // When collapse is on, every scoped organization is appended. Otherwise an
                // organization is kept only if more than one machine group in the partition points
                // to it: one with three groups is listed, one with a single group is not. UNION
                // also removes duplicate names.
                if (collapse) // show org for all machines
                {
                    script += "UNION select ref AS groupId from [dbo].[fn_ScopedOrganizations](" + appSession.AppSessionId + ")";
                }
                else // show org if scope contains org, but has 2=>
                {
                    script += "UNION SELECT ref AS groupId FROM [dbo].[fn_ScopedOrganizations](" + appSession.AppSessionId + ") ";
                    script += "WHERE id in (SELECT machGroup.orgFK ";
                    script += "FROM machGroup WHERE partitionId = " + appSession.PartitionStr + " GROUP BY machGroup.orgFK ";
                    script += "HAVING COUNT(machGroup.orgFK) > 1) ";
                }
            }

            // Applies to the whole UNION, so groups and organizations are sorted together.
            script += "ORDER BY groupId";

            DataTable scopedMachines = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
            foreach (System.Data.DataRow machineGroup in scopedMachines.Rows)
            {
                groups.Add(machineGroup["groupId"].ToString());
            }

            return groups;
        }

        /// <summary>
        /// Runs the same steps as getKaseyaFilterGroups, but returns the raw table with a groupGuid
        /// column; organization rows carry 0 as groupGuid.
        /// </summary>
        public static DataTable getKaseyaMachineGroups(bool showOrgs = true)
        {
            AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();

            Boolean masterAdmin = false;
            String script = "SELECT TOP 1 groupId FROM groupIdMap WHERE partitionId = " + appSession.PartitionStr + " and adminScopeFK = " + appSession.AdminScopeStr;
            Boolean collapse = false;

            DataTable scopedGroups = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
            if (scopedGroups.Rows.Count == 1 && scopedGroups.Rows[0]["groupId"].ToString() == "*")
            {
                masterAdmin = true;
            }

            if (showOrgs)
            {
                script = "SELECT dbo.fn_GetSystemPreferenceValueById(" + appSession.PartitionStr + ", 9) AS collapse";
                DataTable scopedOrgs = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
                if (scopedOrgs.Rows.Count == 1 && scopedOrgs.Rows[0]["collapse"].ToString() == "Y")
                {
                    collapse = true;
                }
            }

            if (masterAdmin)
            {
                script = "SELECT g.groupName as groupId, g.machGroupGuid as groupGuid FROM machGroup g where g.partitionId = " + appSession.PartitionStr + " ";
            }
            else
            {
                script = "SELECT g.groupId, g.machGroupGuid as groupGuid FROM groupIdMap g WHERE g.partitionId = " + appSession.PartitionStr + " and g.adminScopeFK=" + appSession.AdminScopeStr + " ";
            }

            if (showOrgs)
            {
                if (collapse) // show org for all machines
                {
                    script += "UNION select ref AS groupId, 0 AS groupGuid from [dbo].[fn_ScopedOrganizations](" + appSession.AppSessionId + ")";
                }
                else // show org if scope contains org, but has 2=>
                {
                    // A UNION takes its column names from the first SELECT, so ref still fills
                    // groupId and the 0 fills groupGuid, whatever the aliases here say.
                    script += "UNION SELECT ref, 0 AS groupId FROM [dbo].[fn_ScopedOrganizations](" + appSession.AppSessionId + ") ";
                    script += "WHERE id in (SELECT machGroup.orgFK ";
                    script += "FROM machGroup WHERE partitionId = " + appSession.PartitionStr + " GROUP BY machGroup.orgFK ";
                    script += "HAVING COUNT(machGroup.orgFK) > 1) ";
                }
            }

            script += "ORDER BY groupId";

            return Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
        }
    }
}
