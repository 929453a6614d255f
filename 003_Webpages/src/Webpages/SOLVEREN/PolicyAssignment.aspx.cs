/*
 * Lets a user tick machines in a grid and keeps the ticked set in session under "AssignedTargets",
 * a dictionary keyed by the text of grid column 1, so it survives postbacks. On the first load it
 * asks a stored procedure for the table of agents this session may see. It then queries
 * solveren.vClients for those agents on the session's server, caches the result under
 * "policyAssignmentClientTable" and binds the grid. Each checkbox handler updates the dictionary
 * from the grid and rebinds from the cached table. RowDataBound then re-applies the ticks and,
 * while "filterbyAssigned" is on, hides rows that are not in the dictionary. The handlers rely on
 * that first load having created both session entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Kaseya.DataAccess.ADO;
using Kaseya.Commons.DataAccess.ADO;

using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyAssignment : System.Web.UI.Page
    {
        /// <summary>
        /// Fetched when the page instance is constructed; its AppSessionId identifies the caller to
        /// the filter stored procedure.
        /// </summary>
        private Kaseya.Model.Session.AppSession appSession = Kaseya.DataAccess.ADO.ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
            // Data is fetched only on the first GET; postbacks rely on the table cached in session
            // and on the handlers below rebinding the grid.
            if (!IsPostBack)
            {
                // Without a server ID in session the page stops here, leaving the grid unbound and
                // neither session entry created.
                if (Session["eraServerID"] == null)
                    return;

                if (Session["filterbyAssigned"] != null)
                {
                    // Restores the filter box before the first bind so RowDataBound honours the
                    // user's last choice; the value was stored as a bool, so its text is "True" or
                    // "False".
                    this.filterbyAssigned.Checked = Boolean.Parse(Session["filterbyAssigned"].ToString());
                }

                // Created empty only once per session, so the selection outlives page reloads.
                if (Session["AssignedTargets"] == null)
                    Session.Add("AssignedTargets", new Dictionary<string, AssignmentTarget>());

                //** Display all machine IDs the user has access to **//
                DbParameter[] spParameters = {
                    Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@sessionID", System.Data.DbType.Int32, System.Data.ParameterDirection.Input, appSession.AppSessionId),
                    Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@tableName", System.Data.DbType.String, 100, System.Data.ParameterDirection.InputOutput, "")
                };

                // A return of 0 is treated as success; the procedure writes the name of the
                // permitted-agents table into the @tableName output parameter.
                int filterStatus = Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", spParameters);
                long eraServerID;

                // All three must hold: status 0, a non-empty table name and a numeric server ID;
                // otherwise the grid stays empty. Example: "7" in session parses to 7 and is
                // appended to the query as 7.
                if (filterStatus == 0 && !string.IsNullOrEmpty(spParameters[1].Value.ToString()) && long.TryParse(Session["eraServerID"].ToString(), out eraServerID))
                {
                    // Rows whose id is empty or null are left out, and rows are ordered by
                    // MachineID; this table is what every later rebind reuses.
                    DataTable data = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(@"SELECT * FROM solveren.vClients a
WHERE a.agentGuid IN (SELECT agentGuid FROM " + spParameters[1].Value.ToString() + ") AND a.[id] <> '' AND a.[id] IS NOT NULL AND a.[ERAServerID] = " + eraServerID.ToString() + @"
ORDER BY a.[MachineID]");

                    if (data != null)
                    {
                        // Session.Add overwrites an existing item with the same name, so each
                        // first load refreshes the cache.
                        Session.Add("policyAssignmentClientTable", data);
                        this.assignmentSelectorGV.DataSource = data;
                        this.assignmentSelectorGV.DataBind();
                    }
                }
            }
        }

        protected void agentIsSelected_CheckedChanged(object sender, EventArgs e)
        {
            // Reconciles every data row of the grid, not just the sender, so the dictionary
            // mirrors all the checkbox states that were posted back.
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];

            foreach (GridViewRow row in this.assignmentSelectorGV.Rows)
            {
                if (row.RowType == DataControlRowType.DataRow)
                {
                    CheckBox agentChecked = (CheckBox)row.FindControl("agentIsSelected");
                    // Column 1 text is the dictionary key, and column 2 text is the first
                    // constructor argument; which fields these are depends on the column layout in
                    // markup.
                    bool alreadyExists = assignedTargets.ContainsKey(row.Cells[1].Text);

                    // Only changes are applied. A checked row that is already present is not added
                    // again, which keeps Dictionary.Add from throwing on a duplicate key.
                    if (agentChecked.Checked && !alreadyExists)
                    {
                        assignedTargets.Add(row.Cells[1].Text, new AssignmentTarget(row.Cells[2].Text, row.Cells[1].Text, AssignmentType.AGENT));
                    }
                    else if (!agentChecked.Checked && alreadyExists)
                    {
                        assignedTargets.Remove(row.Cells[1].Text);
                    }
                }
            }

            Session["AssignedTargets"] = assignedTargets;

            // Rebinding re-runs RowDataBound, so the ticks and the row visibility reflect the
            // updated selection.
            this.assignmentSelectorGV.DataSource = Session["policyAssignmentClientTable"] as DataTable;
            this.assignmentSelectorGV.DataBind();
        }

        protected void assignmentSelectorGV_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Runs for every row during DataBind, the header included.
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];

            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // Selected rows are shown ticked. Other rows are hidden only while the filter is
                // on, so with the filter on the grid lists just the selected machines.
                if (assignedTargets.ContainsKey(e.Row.Cells[1].Text))
                {
                    ((CheckBox)e.Row.FindControl("agentIsSelected")).Checked = true;
                }
                else if (this.filterbyAssigned.Checked && !assignedTargets.ContainsKey(e.Row.Cells[1].Text))
                {
                    e.Row.Visible = false;
                }
            }
            else if (e.Row.RowType == DataControlRowType.Header)
            {
                // With the filter on, every visible row is selected, so the header box is ticked.
                // Otherwise, on postbacks, the header mirrors the last select-all choice saved in
                // session.
                if (this.filterbyAssigned.Checked)
                    ((CheckBox)e.Row.FindControl("selectAllAgents")).Checked = true;
                else if (this.IsPostBack)
                {
                    if (Session["selectAllAgents"] != null && Boolean.Parse(Session["selectAllAgents"].ToString()))
                    {
                        ((CheckBox)e.Row.FindControl("selectAllAgents")).Checked = true;
                    }
                    else
                        ((CheckBox)e.Row.FindControl("selectAllAgents")).Checked = false;
                }
            }
        }

        protected void selectAllAgents_CheckedChanged(object sender, EventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            // The header box's new state drives the rows. It is saved so that RowDataBound can
            // restore the header after the rebind below.
            bool selectAll = ((CheckBox)sender).Checked;
            Session.Add("selectAllAgents", selectAll);

            foreach (GridViewRow row in this.assignmentSelectorGV.Rows)
            {
                if (row.RowType == DataControlRowType.DataRow)
                {
                    // Rows hidden by the filter are skipped, so select-all and clear-all act only
                    // on rows the user can see.
                    if (row.Visible)
                    {
                        CheckBox agentChecked = (CheckBox)row.FindControl("agentIsSelected");

                        if (selectAll)
                        {
                            agentChecked.Checked = true;

                            if (!assignedTargets.ContainsKey(row.Cells[1].Text))
                            {
                                assignedTargets.Add(row.Cells[1].Text, new AssignmentTarget(row.Cells[2].Text, row.Cells[1].Text, AssignmentType.AGENT));
                            }
                        }
                        else
                        {
                            agentChecked.Checked = false;

                            if (assignedTargets.ContainsKey(row.Cells[1].Text))
                            {
                                assignedTargets.Remove(row.Cells[1].Text);
                            }
                        }

                    }
                }
            }

            Session["AssignedTargets"] = assignedTargets;

            this.assignmentSelectorGV.DataSource = Session["policyAssignmentClientTable"] as DataTable;
            this.assignmentSelectorGV.DataBind();
        }

        protected void filterbyAssigned_CheckedChanged(object sender, EventArgs e)
        {
            // Saved so that RowDataBound and a later first load both see the choice; the rebind
            // then hides or reveals the unselected rows.
            Session.Add("filterbyAssigned", ((CheckBox)sender).Checked);

            this.assignmentSelectorGV.DataSource = Session["policyAssignmentClientTable"] as DataTable;
            this.assignmentSelectorGV.DataBind();
        }
    }
}
