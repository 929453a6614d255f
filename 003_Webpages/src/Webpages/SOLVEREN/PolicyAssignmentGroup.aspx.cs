/*
 * Lists the machine groups in a grid and keeps the ticked groups in the session dictionary under
 * "AssignedTargets", the same key the agent assignment page uses. The group table is built once on
 * first load and cached in the session, and every checkbox handler edits the dictionary and then
 * rebinds from that cached table. Rebinding fires assignmentSelectorGV_RowDataBound, which
 * re-ticks rows whose key is in the dictionary, so the dictionary, not the checkbox state, is what
 * carries selections between requests.
 */
using System;
using System.Web.UI.WebControls;
using Kaseya.DataAccess;
using Kaseya.Model;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using System.Data;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using System.Collections.Generic;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyAssignmentGroup : System.Web.UI.Page
    {
        AppSession appSession = ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Without an ERA server in the session the page stops here, so the grid stays
                // empty and no dictionary is created.
                if (Session["eraServerID"] == null)
                {
                    return;
                }

                // An existing dictionary is kept, so selections made earlier under this key show
                // as ticked when the grid binds.
                if (Session["AssignedTargets"] == null)
                    Session.Add("AssignedTargets", new Dictionary<string, AssignmentTarget>());

                DataTable dt; 
                // Stored before binding so later postbacks can rebind from the session without
                // querying again; Session.Add replaces any value already under the key.
                dt = KaseyaFiltering.getKaseyaMachineGroups(false);
                Session.Add("policyAssignmentGroupTable", dt);
                assignmentSelectorGV.DataSource = dt;
                assignmentSelectorGV.DataBind();

            }
        }

        /// <summary>
        /// Ticks or clears every visible group row and mirrors that in the dictionary. Because only
        /// visible rows are touched, with filterbyAssigned on just the assigned groups are
        /// affected. The choice is saved as "selectAllGroups" so the header box can be restored on
        /// rebind.
        /// </summary>
        protected void selectAllGroups_CheckedChanged(object sender, EventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            bool selectAllGroups = ((CheckBox)sender).Checked;
            Session.Add("selectAllGroups", selectAllGroups);
            foreach (GridViewRow gvr in assignmentSelectorGV.Rows)
            {
                if (gvr.RowType == DataControlRowType.DataRow && gvr.Visible)
                {
                    CheckBox groupChecked = (CheckBox)gvr.FindControl("groupIsSelected");
                    if (selectAllGroups)
                    {
                        groupChecked.Checked = true;
                        // Keys are the text of the row's third cell, and the target is built from
                        // the third and second cells; the ContainsKey check keeps Add from
                        // throwing on a group already assigned.
                        if (!assignedTargets.ContainsKey(gvr.Cells[2].Text))
                        {
                            assignedTargets.Add(gvr.Cells[2].Text, new AssignmentTarget(gvr.Cells[2].Text, gvr.Cells[1].Text, AssignmentType.GROUP));
                        }
                    }
                    else
                    {
                        groupChecked.Checked = false;
                        if (assignedTargets.ContainsKey(gvr.Cells[2].Text))
                        {
                            assignedTargets.Remove(gvr.Cells[2].Text);
                        }
                    }              
                }
            }
            Session["AssignedTargets"] = assignedTargets;
            // Rebinding recreates the rows, and RowDataBound sets their checkboxes from the
            // dictionary just updated.
            assignmentSelectorGV.DataSource = Session["policyAssignmentGroupTable"] as DataTable;
            assignmentSelectorGV.DataBind();
        }

        /// <summary>
        /// After any one box changes, walks every data row: a ticked row missing from the
        /// dictionary is added, an unticked row present in it is removed, and matching rows are
        /// left alone.
        /// </summary>
        protected void groupIsSelected_CheckedChanged(object sender, EventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            foreach (GridViewRow gvr in assignmentSelectorGV.Rows)
            {
                if (gvr.RowType == DataControlRowType.DataRow)
                {
                    CheckBox groupChecked = (CheckBox)gvr.FindControl("groupIsSelected");
                    bool containsKey = assignedTargets.ContainsKey(gvr.Cells[2].Text);
                    if (groupChecked.Checked && !containsKey)
                    {
                        assignedTargets.Add(gvr.Cells[2].Text, new AssignmentTarget(gvr.Cells[2].Text, gvr.Cells[1].Text, AssignmentType.GROUP));
                    }
                    else if (!groupChecked.Checked & containsKey)
                    {
                        assignedTargets.Remove(gvr.Cells[2].Text);
                    }
                }
            }
            assignmentSelectorGV.DataSource = Session["policyAssignmentGroupTable"] as DataTable;
            assignmentSelectorGV.DataBind();
        }

        /// <summary>
        /// Runs per row during DataBind. Data rows in the dictionary are ticked, and the others are
        /// hidden while filterbyAssigned is ticked; the header's select-all box is forced on while
        /// filtering, and on postbacks follows the saved flag.
        /// </summary>
        protected void assignmentSelectorGV_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            Dictionary<string, AssignmentTarget> assignedTargets = (Dictionary<string, AssignmentTarget>)Session["AssignedTargets"];
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                //if we are working with previously saved assignments, check the ones that exist in the assignment list
                if (assignedTargets.ContainsKey(e.Row.Cells[2].Text))
                {
                    CheckBox groupChecked = (CheckBox)e.Row.FindControl("groupIsSelected");
                    groupChecked.Checked = true;
                }
                else if (filterbyAssigned.Checked && !assignedTargets.ContainsKey(e.Row.Cells[2].Text))
                {
                    //if we are only displaying the assigned targets and this client does not have an assignment, hide it
                    e.Row.Visible = false;                    
                }
            }
            else if (e.Row.RowType == DataControlRowType.Header)
            {
                // With the filter on, every row still shown is assigned, so the select-all box is
                // shown ticked.
                if (filterbyAssigned.Checked)
                {
                    //if the user chooses the "select all" checkbox or filters the list
                    CheckBox selectAllGroups = (CheckBox)e.Row.FindControl("selectAllGroups");
                    selectAllGroups.Checked = true;
                }
                //make sure this checkbox is checked if its been selected in this control's session and the groups is drawn,
                //but the agents session has not been drawn yet (not certain if this needs to be checked)
                else if(IsPostBack)
                {
                    // A missing flag counts as false and clears the box; on first load neither
                    // branch runs and the markup default stands.
                    if (Session["selectAllGroups"] != null && Boolean.Parse(Session["selectAllGroups"].ToString()))
                    {
                        CheckBox selectAllGroups = (CheckBox)e.Row.FindControl("selectAllGroups");
                        selectAllGroups.Checked = true;
                    }
                    else
                    {
                        //if the machine group is not checked or if its been unselected in this control's session, make sure its cleared even
                        //if the agents session has been drawn
                        CheckBox selectAllGroups = (CheckBox)e.Row.FindControl("selectAllGroups");
                        selectAllGroups.Checked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the filter state in the session and rebinds so RowDataBound can hide or reveal
        /// unassigned rows.
        /// </summary>
        protected void filterbyAssigned_CheckedChanged(object sender, EventArgs e)
        {
            Session.Add("filterbyAssigned", ((CheckBox)sender).Checked);
            assignmentSelectorGV.DataSource = Session["policyAssignmentGroupTable"] as DataTable;
            assignmentSelectorGV.DataBind();
        }
    }
}
