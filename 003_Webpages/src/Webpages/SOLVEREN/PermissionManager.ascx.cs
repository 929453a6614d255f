/*
 * Lets a user view and edit which roles and users hold permissions on one deployment package,
 * chosen by the deploymentId string. refresh loads the package name, the partition's roles and
 * users, and the current permission rows into grids. It then keeps the permissions DataTable in
 * session state under "deploymentPermissions". The add and remove handlers change only that
 * session table and rebind the permissions grid. Nothing is written back until the save handler
 * passes the whole table to a stored procedure, so refresh must run before any of the handlers.
 */
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class PermissionManager : UserControl
    {
        protected UpdatePanel upPermissionManager;
        protected Label packageName;
        protected CheckBox permissionManagerAllowEdit;
        protected Button permissionManagerAddRole;
        protected GridView permissionManagerRoles;
        protected Button permissionManagerRemovePermission;
        protected GridView permissionManagerPermissions;
        protected Button permissionManagerAddUser;
        protected GridView permissionManagerUsers;
        protected Button permissionManagerSaveButton;

        /// <summary>
        /// Kept as text and parsed where it is used; a non-numeric value makes refresh load nothing
        /// and makes save do nothing.
        /// </summary>
        public string deploymentId { get; set; }

        /// <summary>
        /// Taken when the control is constructed; its PartitionStr limits the role and user lists
        /// to the current partition.
        /// </summary>
        private AppSession appSession = ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
        }
        public void refresh()
        {
            long deplId;
            // On a failed parse the grids keep whatever they showed before, but the update panel
            // is still refreshed below.
            if (Int64.TryParse(deploymentId, out deplId))
            {
                packageName.Text = ADOGateway.ExecuteScalarString("SELECT Name FROM solveren.DeploymentPackages WHERE ID = " + deplId);

                // The add handlers read the name from cell 1 and the id from cell 2 of each grid
                // row, so the grid's column layout must match this name and id order.
                string query = "SELECT adminGroupId as 'id', adminGroupName as 'ref' from dbo.adminGroup WHERE adminGroupType = 0 AND partitionid = " + appSession.PartitionStr + " ORDER BY ref";
                DataTable tableRoles = ADOGateway.InvokeSimpleQuery(query);

                permissionManagerRoles.DataSource = tableRoles;
                permissionManagerRoles.DataBind();


                query = "SELECT a.adminname, at.adminid FROM dbo.administrators a JOIN dbo.adminIdTab at ON a.adminName = at.adminName WHERE partitionStr = '" + appSession.PartitionStr + "' ORDER BY a.adminname";
                DataTable tableUsers = ADOGateway.InvokeSimpleQuery(query);

                permissionManagerUsers.DataSource = tableUsers;
                permissionManagerUsers.DataBind();


                // Role permissions (Type 1) get their display name from the group table, and user
                // permissions (Type 0) get theirs from the admin table below; both queries return
                // the same four columns.
                query = "SELECT adminGroupName as 'ref', Type, Permission, RoleUserID FROM solveren.DeploymentPermissions a JOIN dbo.adminGroup b ON a.RoleUserID = b.adminGroupId WHERE Type = 1 AND DeploymentID = " + deplId.ToString();

                DataTable tablePermissions = ADOGateway.InvokeSimpleQuery(query);

                query = "SELECT adminname as 'ref', Type, Permission, RoleUserID FROM solveren.DeploymentPermissions a JOIN dbo.adminidtab b ON a.RoleUserID = b.adminid WHERE Type = 0 AND DeploymentID = " + deplId.ToString();
                Plugin.writeLog(query, false);

                // Merge appends the user rows to the role rows because the columns match. The add
                // handlers insert rows by position, so the order ref, Type, Permission, RoleUserID
                // must stay fixed.
                tablePermissions.Merge(ADOGateway.InvokeSimpleQuery(query));
                // Later postbacks edit this stored table instead of querying again.
                Session.Add("deploymentPermissions", tablePermissions);

                permissionManagerPermissions.DataSource = tablePermissions;
                permissionManagerPermissions.DataBind();
            }

            upPermissionManager.Update();
        }

        /// <summary>
        /// Only the exact string "1" grants edit. "0", null or any other value falls through to
        /// execute only.
        /// </summary>
        public string GetPermissionFromType(string permission)
        {
            if (permission == "1")
            {
                return "Execute, Edit";
            }
            else
            {
                return "Execute";
            }
        }

        protected void permissionManagerAddRole_Click(object sender, EventArgs e)
        {
            try
            {
                // Expects refresh to have stored the table earlier in this session.
                DataTable dtPermissions = (DataTable)Session["deploymentPermissions"];

                foreach (GridViewRow row in permissionManagerRoles.Rows)
                {
                    if (row.RowType == DataControlRowType.DataRow)
                    {
                        CheckBox roleSelectorCheckbox = (CheckBox)row.Cells[0].FindControl("roleSelector");
                        if (roleSelectorCheckbox != null &&
                            roleSelectorCheckbox.Checked)
                        {
                            // Skips a role that already has a role row (Type true), so clicking
                            // add twice creates no duplicate; the checkbox is still cleared.
                            if (dtPermissions.Select("[RoleUserID] = " + row.Cells[2].Text + " And [Type] = true").Length == 0)
                            {
                                // Permission is 0 or 1. With allow-edit checked it becomes 1,
                                // which GetPermissionFromType shows as "Execute, Edit".
                                int perm = 0;
                                if (permissionManagerAllowEdit.Checked)
                                {
                                    perm++;
                                }
                                // Values are positional: display name, Type true for a role,
                                // permission level, id.
                                dtPermissions.Rows.Add(new object[] {
                            row.Cells[1].Text, true, perm, row.Cells[2].Text});
                            }
                            roleSelectorCheckbox.Checked = false;
                        }
                    }
                }

                permissionManagerPermissions.DataSource = dtPermissions;
                permissionManagerPermissions.DataBind();

                Session["deploymentPermissions"] = dtPermissions;
            }
            catch (Exception x)
            {
                // Any failure is only logged. If it happens before the rebind, the grid and the
                // session table are left as they were.
                Plugin.writeLog(x.Message + " " + x.InnerException + " " + x.StackTrace, true);
            }
        }

        protected void permissionManagerRemovePermission_Click(object sender, EventArgs e)
        {
            DataTable dtPermissions = (DataTable)Session["deploymentPermissions"];

            foreach (GridViewRow row in permissionManagerPermissions.Rows)
            {
                if (row.RowType == DataControlRowType.DataRow)
                {
                    CheckBox permissionSelectorCheckbox = (CheckBox)row.Cells[0].FindControl("permissionSelector");
                    if (permissionSelectorCheckbox != null && permissionSelectorCheckbox.Checked)
                    {
                        string refId = row.Cells[1].Text;
                        // Reads the id from the grid's DataKeys, so the grid must declare
                        // RoleUserID as a data key.
                        string id = permissionManagerPermissions.DataKeys[row.RowIndex]["RoleUserID"].ToString();

                        // Matches on both id and name, because a role and a user can share the
                        // same numeric id. The matches are collected into an array first, so
                        // removing them does not disturb the loop.
                        DataRow[] updateRows = dtPermissions.Select("[RoleUserID] = " + id + " And [ref] = '" + refId + "'");
                        foreach (DataRow dr in updateRows)
                        {
                            dtPermissions.Rows.Remove(dr);
                        }
                    }
                }
            }

            permissionManagerPermissions.DataSource = dtPermissions;
            permissionManagerPermissions.DataBind();

            Session["deploymentPermissions"] = dtPermissions;
        }

        /// <summary>
        /// Same flow as adding roles, but reads the users grid and marks new rows with Type false.
        /// The duplicate check only looks at user rows.
        /// </summary>
        protected void permissionManagerAddUser_Click(object sender, EventArgs e)
        {
            DataTable dtPermissions = (DataTable)Session["deploymentPermissions"];

            foreach (GridViewRow row in permissionManagerUsers.Rows)
            {
                if (row.RowType == DataControlRowType.DataRow)
                {
                    CheckBox userSelectorCheckbox = (CheckBox)row.Cells[0].FindControl("userSelector");
                    if (userSelectorCheckbox != null &&
                        userSelectorCheckbox.Checked)
                    {
                        if (dtPermissions.Select("[RoleUserID] = " + row.Cells[2].Text + " And [Type] = false").Length == 0)
                        {
                            int perm = 0;
                            if (permissionManagerAllowEdit.Checked)
                            {
                                perm++;
                            }
                            dtPermissions.Rows.Add(new object[] {
        							row.Cells[1].Text, false, perm,  row.Cells[2].Text});
                        }
                        userSelectorCheckbox.Checked = false;
                    }
                }
            }
            permissionManagerPermissions.DataSource = dtPermissions;
            permissionManagerPermissions.DataBind();
            Session["deploymentPermissions"] = dtPermissions;
        }

        protected void permissionManagerSaveButton_Click(object sender, EventArgs e)
        {
            DataTable dt = (DataTable)Session["deploymentPermissions"];

            long deplId;
            // Runs only for a positive id. The session table goes to the procedure as the @dt
            // parameter, so the procedure receives the full edited set in one call.
            if (Int64.TryParse(deploymentId, out deplId) && deplId > 0)
            {
                Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteNonQuerySProc("solveren.spDeploymentPermissionsUpdate", new System.Data.Common.DbParameter[] {
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@DeploymentID", DbType.Int64, ParameterDirection.Input, deplId),
                        new System.Data.SqlClient.SqlParameter() {
                            ParameterName = "@dt",
                            Value = dt
                        }
                    });
            }
        }

        protected void permissionManagerRoles_PreRender(object sender, EventArgs e)
        {
            // HeaderRow can be null when the grid has no data rows, so the header is marked only
            // when rows exist.
            if (permissionManagerRoles.Rows.Count > 0)
            {
                //This replaces <td> with <th> and adds the scope attribute
                permissionManagerRoles.UseAccessibleHeader = true;
                //This will add the <thead> and <tbody> elements
                permissionManagerRoles.HeaderRow.TableSection = TableRowSection.TableHeader;

            }
        }

        protected void permissionManagerPermissions_PreRender(object sender, EventArgs e)
        {
            // Same header handling for the permissions grid, which is rebound after every add or
            // remove.
            if (permissionManagerPermissions.Rows.Count > 0)
            {
                //This replaces <td> with <th> and adds the scope attribute
                permissionManagerPermissions.UseAccessibleHeader = true;
                //This will add the <thead> and <tbody> elements
                permissionManagerPermissions.HeaderRow.TableSection = TableRowSection.TableHeader;

            }
        }

        protected void permissionManagerUsers_PreRender(object sender, EventArgs e)
        {
            // Same header handling for the users grid.
            if (permissionManagerUsers.Rows.Count > 0)
            {
                //This replaces <td> with <th> and adds the scope attribute
                permissionManagerUsers.UseAccessibleHeader = true;
                //This will add the <thead> and <tbody> elements
                permissionManagerUsers.HeaderRow.TableSection = TableRowSection.TableHeader;

            }
        }
    }
}
