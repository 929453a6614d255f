using System;
using System.Web.UI.WebControls;
using Kaseya.DataAccess;
using Kaseya.Model;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using System.Data;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using System.Collections.Generic;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class NotificationAssignment : System.Web.UI.Page
    {
        /// <summary>
        /// The page object is created per request, so this holds the current admin's session;
        /// AdminId and AppSessionId from it drive the machine query.
        /// </summary>
        AppSession appSession = ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                if (Session["filterbyAssigned"] != null)
                    filterbyAssigned.Checked = Boolean.Parse(Session["filterbyAssigned"].ToString());

                // The editor page normally puts a copy of the saved assignments here before
                // opening this page. Creating an empty dictionary keeps every handler below from
                // casting a null when the page is opened without it.
                if (Session["AssignedTargets"] == null)
                    Session.Add("AssignedTargets", new Dictionary<string, AssignmentTarget>());

                DataTable dt = null;
                // Check to see if a filtered machine group has been applied. If so load
                // the agents of that group.

                //sp_GetFilteredMachineList checks the database for the applied filter
                //for the current session/view. Pulls that machine group into a real
                //temporary table called, if it doesn't exist it returns nothing. 
                //The client datatable will be then filtered by that table to show
                //only a filtered machine group
                System.Data.Common.DbParameter[] parameters = {
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@sessionID", DbType.Int32, ParameterDirection.Input, appSession.AppSessionId),
                        //specify a max of 100 length so we can export this variable as a null
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@tableName", DbType.String,100,ParameterDirection.InputOutput,"") //returns the temp table name if there is a filter
                };
                // The table name parameter is InputOutput and sized to 100 so the procedure can
                // write the name back into it; retval 0 means the procedure ran.
                int retval = Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("dbo.sp_GetFilteredMachineList", parameters);
                // Trigger filtering when retval is 0 i.e. query was executed OK 
                // and the table parameter has a name
                if (retval == 0 && !String.IsNullOrEmpty(parameters[1].Value.ToString()))
                {
                    // The table name comes back from the procedure, so it is joined into the text
                    // instead of passed as a parameter. Rows with an empty or null id are never
                    // listed.
                    string query = "SELECT * FROM solveren.fn_vClients(" + appSession.AdminId + ") a WHERE a.agentGuid IN (SELECT agentGuid FROM "
                         + parameters[1].Value.ToString() + ")"
                         + " AND a.[id] <> '' AND a.[id] IS NOT NULL ORDER BY a.[MachineID]";
                    dt = ADOGateway.InvokeSimpleQuery(query);
                }

                // With no filter applied, dt stays null and the grid is not bound. The cached
                // table below is then not refreshed either.
                if (dt != null)
                {
                    // The select-all and filter handlers rebind from this cached table instead of
                    // running the query again.
                    Session.Add("notificationAssignmentClientTable", dt);
                    assignmentSelectorGV.DataSource = dt;
                    assignmentSelectorGV.DataBind();
                }
            }
        }

        protected void agentIsSelected_CheckedChanged(object sender, EventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            // Every data row is re-synced with its checkbox on each change, not just the row that
            // was clicked. A row is added only when checked and absent and removed only when
            // unchecked and present, so no key is ever added twice.
            foreach (GridViewRow gvr in assignmentSelectorGV.Rows)
            {
                if (gvr.RowType == DataControlRowType.DataRow)
                {
                    CheckBox agentChecked = (CheckBox)gvr.FindControl("agentIsSelected");
                    // Cells[1] text is the dictionary key and Cells[2] text goes into the target,
                    // so both depend on the grid's column order in the markup.
                    bool containsKey = assignedTargets.ContainsKey(gvr.Cells[1].Text);
                    if (agentChecked.Checked && !containsKey)
                    {
                        assignedTargets.Add(gvr.Cells[1].Text, new AssignmentTarget(gvr.Cells[2].Text, gvr.Cells[1].Text, AssignmentType.AGENT));
                    }
                    else if (!agentChecked.Checked & containsKey)
                    {
                        assignedTargets.Remove(gvr.Cells[1].Text);
                    }
                }
            }

        }

        protected void assignmentSelectorGV_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                //if we are working with previously saved assignments, check the ones that exist in the assignment list
                if (assignedTargets.ContainsKey(e.Row.Cells[1].Text))
                {
                    CheckBox agentChecked = (CheckBox)e.Row.FindControl("agentIsSelected");
                    agentChecked.Checked = true;
                }
                else if (filterbyAssigned.Checked && !assignedTargets.ContainsKey(e.Row.Cells[1].Text))
                {
                    //if we are only displaying the assigned targets and this client does not have an assignment, hide it
                    e.Row.Visible = false;
                }
            }
            else if (e.Row.RowType == DataControlRowType.Header)
            {
                // When only assigned rows are shown, every visible row is already assigned, so the
                // header box is shown checked.
                if (filterbyAssigned.Checked)
                {
                    //if the user chooses the "select all" checkbox or filters the list
                    CheckBox selectAllAgents = (CheckBox)e.Row.FindControl("selectAllAgents");
                    selectAllAgents.Checked = true;
                }
                else if (IsPostBack)
                {
                    //make sure this checkbox is checked if its been selected in this control's session and the agent list is
                    //drawn, but the groups' session has not been drawn yet (not certain if this needs to be checked)

                    //if the select all checkbox was checked, keep it checked. Else clear it
                    if (Session["selectAllAgents"] != null && Boolean.Parse(Session["selectAllAgents"].ToString()))
                    {
                        CheckBox selectAllAgents = (CheckBox)e.Row.FindControl("selectAllAgents");
                        selectAllAgents.Checked = true;
                    }
                    else
                    {
                        //if the machine group is not checked or if its been unselected in this control's session, make sure its cleared even
                        //if the groups' session has been drawn
                        CheckBox selectAllAgents = (CheckBox)e.Row.FindControl("selectAllAgents");
                        selectAllAgents.Checked = false;
                    }
                }
            }
        }

        protected void selectAllAgents_CheckedChanged(object sender, EventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            bool selectAllAgents = ((CheckBox)sender).Checked;
            // Stored so the header checkbox keeps its state across the rebind below.
            Session.Add("selectAllAgents", selectAllAgents);
            foreach (GridViewRow gvr in assignmentSelectorGV.Rows)
            {
                // Rows hidden by the assigned-only filter are skipped, so select-all never adds or
                // removes agents the user cannot see.
                if (gvr.RowType == DataControlRowType.DataRow && gvr.Visible)
                {
                    CheckBox agentChecked = (CheckBox)gvr.FindControl("agentIsSelected");
                    if (selectAllAgents)
                    {
                        agentChecked.Checked = true;
                        if (!assignedTargets.ContainsKey(gvr.Cells[1].Text))
                        {
                            assignedTargets.Add(gvr.Cells[1].Text, new AssignmentTarget(gvr.Cells[2].Text, gvr.Cells[1].Text, AssignmentType.AGENT));
                        }
                    }
                    else
                    {
                        agentChecked.Checked = false;
                        if (assignedTargets.ContainsKey(gvr.Cells[1].Text))
                        {
                            assignedTargets.Remove(gvr.Cells[1].Text);
                        }
                    }                
                }
            }
            Session["AssignedTargets"] = assignedTargets;
            // Rebinding makes RowDataBound re-apply the row checks, hiding and header state from
            // the updated dictionary.
            assignmentSelectorGV.DataSource = Session["notificationAssignmentClientTable"] as DataTable;
            assignmentSelectorGV.DataBind();
        }

        protected void filterbyAssigned_CheckedChanged(object sender, EventArgs e)
        {
            // Stored so Page_Load can restore the filter when the page is opened again.
            Session.Add("filterbyAssigned", ((CheckBox)sender).Checked);
            assignmentSelectorGV.DataSource = Session["notificationAssignmentClientTable"] as DataTable;
            assignmentSelectorGV.DataBind();
        }

    }
}
