/*
 * Edits one notification kept in the ASP.NET session under "notificationSet" across postbacks: its
 * name and cooldown, a list of trigger conditions, a list of actions, and a dictionary of assigned
 * machines. Page_Load makes sure a set exists and fills the controls on the first request only.
 * After that, each event handler changes the session object and rebinds the affected grid, list or
 * label, so nothing reaches the database until save. The trigger dropdowns cascade from category
 * to field to operator and value, all read from solveren.NotificationSymbols, and the first
 * trigger's symbol decides which macro columns the email and alarm dialogs offer. Saving writes
 * the notification, a trigger set with its conditions, the actions and the targets through stored
 * procedures, then clears the session and redirects. Machine assignment works on a copy kept under
 * a second session key, "AssignedTargets".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Data.SqlClient;
using System.Data.Common;

using Kaseya.DataAccess.ADO;
using CommonsADOGateway = Kaseya.Commons.DataAccess.ADO.ADOGateway;

using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class NotificationEditor : System.Web.UI.Page
    {
        /// <summary>
        /// Read once per page instance. AdminId and PartitionStr go into the procedure tree query,
        /// and AdminScopeStr becomes the scope of a newly inserted notification.
        /// </summary>
        private Kaseya.Model.Session.AppSession appSession = ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
            // A set already in the session is reused, so a set placed there by an earlier request
            // is the one edited; otherwise a fresh NotificationSet is edited.
            if (Session["notificationSet"] == null)
            {
                Session.Add("notificationSet", new NotificationSet());
            }

            // Binding only on the first request keeps postbacks from overwriting what the user has
            // typed. Later handlers rebind only the part they changed.
            if (!IsPostBack)
            {
                populateNotificationActionProcedureDdl();

                bindGeneral();
                bindNotificationActions();
                bindNotificationTriggers();
                bindNotificationAssignment();

                // Macros come from the trigger conditions, so they are filled after the triggers
                // are bound.
                populateNotificationMacros();
            }

        }


        /// <summary>
        /// Copies the name and selects the cooldown item whose value equals the stored cooldown.
        /// The stored value must be one of the dropdown's values, because FindByValue returns null
        /// when nothing matches and setting Selected on it would then throw. The triggers object
        /// must also be non-null.
        /// </summary>
        protected void bindGeneral()
        {
            if (Session["notificationSet"] != null)
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
                notificationName.Text = notificationSet.name;
                notificationCooldownDdl.Items.FindByValue(notificationSet.triggers.cooldown).Selected = true;
            }
        }


        /// <summary>
        /// A null condition list leaves the grid unbound rather than bound to nothing. Grid rows
        /// follow list order, which RowDeleting relies on when it removes by index.
        /// </summary>
        protected void bindNotificationTriggers()
        {
            if (Session["notificationSet"] != null)
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
                if(notificationSet.triggers.triggerConditions != null)
                {
                    notificationTriggerGrid.DataSource = notificationSet.triggers.triggerConditions;
                    notificationTriggerGrid.DataBind();
                }
            }
        }


        /// <summary>
        /// Binds the action list directly, so a row index in the grid is the same as a position in
        /// notificationSet.actions. Both the delete and the modify handlers use that index.
        /// </summary>
        protected void bindNotificationActions()
        {
            if (Session["notificationSet"] != null)
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

                if (notificationSet.actions != null)
                {
                    notificationActionsSOLVEREN.DataSource = notificationSet.actions;
                    notificationActionsSOLVEREN.DataBind();
                }
            }
        }


        /// <summary>
        /// Shows only the number of assigned machines. When machines is null the label keeps
        /// whatever text it had.
        /// </summary>
        protected void bindNotificationAssignment()
        {
            if (Session["notificationSet"] != null)
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
                if (notificationSet.machines != null)
                {
                    notificationNumTargetsAssigned.Text = notificationSet.machines.Count.ToString();
                }
            }           
        }


        /// <summary>
        /// Both macro lists are cleared first, so removing the last trigger leaves them empty. Only
        /// the first condition's symbol is used. The inner query finds that symbol's TableId, and
        /// the outer query returns every symbol in the same table. For example, if condition 0 has
        /// symbolid "12" and row 12 has TableId 2, both lists get every TableId 2 row, with
        /// ColumnName as the value and ColumnFriendlyName as the text.
        /// </summary>
        protected void populateNotificationMacros()
        {
            notificationEmailMacros.Items.Clear();
            notificationAlarmMacros.Items.Clear();

            if (Session["notificationSet"] != null)
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
                if (notificationSet.triggers.triggerConditions != null && notificationSet.triggers.triggerConditions.Count > 0)
                {
                    string symbolId = notificationSet.triggers.triggerConditions[0].symbolid;
                    long symbolIdNumber;
                    // A symbol id that does not parse as a number leaves both lists empty. Only
                    // the parsed long goes into the query text.
                    if (long.TryParse(symbolId, out symbolIdNumber))
                    {
                        DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT ColumnName, ColumnFriendlyName FROM solveren.NotificationSymbols WHERE TableId IN (SELECT TableId FROM solveren.NotificationSymbols WHERE ID = "+ symbolIdNumber +")");
                        notificationEmailMacros.DataSource = dt;
                        notificationEmailMacros.DataValueField = "ColumnName";
                        notificationEmailMacros.DataTextField = "ColumnFriendlyName";
                        notificationEmailMacros.DataBind();

                        notificationAlarmMacros.DataSource = dt;
                        notificationAlarmMacros.DataValueField = "ColumnName";
                        notificationAlarmMacros.DataTextField = "ColumnFriendlyName";
                        notificationAlarmMacros.DataBind();

                        // These dialog panels are refreshed explicitly so the new macro lists
                        // reach the browser during an async postback.
                        notificationActionsDialogEmail.Update();
                        notificationActionsDialogAlarm.Update();
                    }
                }
            }
        }




        /// <summary>
        /// Removes the condition at the grid's row index. Macros are refreshed afterwards because
        /// removing condition 0 changes which symbol drives them.
        /// </summary>
        protected void notificationTriggerGrid_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
            notificationSet.triggers.triggerConditions.RemoveAt(e.RowIndex);
            bindNotificationTriggers();

            populateNotificationMacros();
        }


        /// <summary>
        /// Builds an email action from the dialog fields: recipients go in parameters, and subject
        /// and body go in the format fields. The same add-or-replace steps follow in all four
        /// action submit handlers.
        /// </summary>
        protected void notificationActionAddEmailSubmit_Click(object sender, EventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

            ActionSet action = new ActionSet();
            action.type = ActionType.EMAIL;
            action.typefriendlyname = "Email";
            action.parameters = notificationActionEmailTo.Text;
            action.formatsubject = notificationActionEmailSubject.Text;
            action.formatbody = notificationActionEmailBody.Text;

            int index;

            // notificationEditIndex holds a list position only after a "modify" command. An empty
            // or non-numeric value makes Convert throw FormatException, which is turned into -1,
            // meaning a plain add.
            try
            {
                index = Convert.ToInt32(notificationEditIndex.Value);
            }
            catch
            {
                index = -1;
            }

            // Replacing removes the old entry and appends the new one, so an edited action moves
            // to the end. For example, editing index 1 of [A, B, C] gives [A, C, B'].
            if (index >= 0)
            {
                notificationSet.actions.RemoveAt(index);
            }

            notificationSet.actions.Add(action);

            // Emptied so the dialog opens blank for the next add.
            notificationActionEmailTo.Text = "";
            notificationActionEmailSubject.Text = "";
            notificationActionEmailBody.Text = "";

            bindNotificationActions();
        }


        protected void notificationActionAddAlarmSubmit_Click(object sender, EventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

            ActionSet action = new ActionSet();
            action.type = ActionType.ALARM;
            action.typefriendlyname = "Alarm";
            action.formatsubject = notificationActionAlarmSubject.Text;
            action.formatbody = notificationActionAlarmMessage.Text;

            int index;

            try
            {
                index = Convert.ToInt32(notificationEditIndex.Value);
            }
            catch
            {
                index = -1;
            }

            if (index >= 0)
            {
                notificationSet.actions.RemoveAt(index);
            }

            notificationSet.actions.Add(action);

            notificationActionAlarmSubject.Text = "";
            notificationActionAlarmMessage.Text = "";


            bindNotificationActions();
        }


        /// <summary>
        /// Stores the selected procedure's key as parameters and its displayed path as the subject.
        /// Both come from the items built in populateNotificationActionProcedureDdl.
        /// </summary>
        protected void notificationActionAddProcedureSubmit_Click(object sender, EventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

            ActionSet action = new ActionSet();
            action.type = ActionType.RUNSCRIPT;
            action.typefriendlyname = "Agent Procedure";
            action.parameters = notificationActionProcedureDdl.SelectedValue;// Parameter is the keyID, REF is the subject
            action.formatsubject = notificationActionProcedureDdl.SelectedItem.Text;// Subject is the REF name

            int index;

            try
            {
                index = Convert.ToInt32(notificationEditIndex.Value);
            }
            catch
            {
                index = -1;
            }

            if (index >= 0)
            {
                notificationSet.actions.RemoveAt(index);
            }

            notificationSet.actions.Add(action);

            // ClearSelection puts the dropdown back on its first item for the next add.
            notificationActionProcedureDdl.ClearSelection();
            bindNotificationActions();
        }


        /// <summary>
        /// Maps the task dropdown to a SCAN or UPDATE action with no parameters, subject or body.
        /// </summary>
        protected void notificationActionAddSOLVERENSubmit_Click(object sender, EventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

            ActionSet action = new ActionSet();
            switch (notificationActionSOLVERENTaskTypeDdl.SelectedValue)
            {
                case "scan":
                    action.type = ActionType.SCAN;
                    action.typefriendlyname = "Scan";
                    break;
                case "update":
                    action.type = ActionType.UPDATE;
                    action.typefriendlyname = "Update";
                    break;
                default:
                    // The return comes before the edit index is read, so an unknown value leaves
                    // any action being edited unchanged in the list.
                    return;//Break early because invalid value
            }

            int index;

            try
            {
                index = Convert.ToInt32(notificationEditIndex.Value);
            }
            catch
            {
                index = -1;
            }

            if (index >= 0)
            {
                notificationSet.actions.RemoveAt(index);
            }

            notificationSet.actions.Add(action);

            notificationActionSOLVERENTaskTypeDdl.ClearSelection();
            bindNotificationActions();
        }


        /// <summary>
        /// Fills the procedure dropdown from the tree contents visible to the current admin and
        /// partition. It keeps only one node type and only rows the admin can execute, ordered by
        /// path and then name.
        /// </summary>
        protected void populateNotificationActionProcedureDdl()
        {
            notificationActionProcedureDdl.Items.Clear();

            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT * FROM Tree.getExpandedTreeContents(3," + appSession.AdminId + ",2," + appSession.PartitionStr + ") WHERE treeNodeTypeFK = 15101 AND canExecute = 1 ORDER BY treeFullPath, ref");

            if (dt != null && dt.Rows.Count >= 0)
            {
                // ActionSet objects are used here only as binding rows. The DataTextField and
                // DataValueField settings below pick their formatsubject and parameters
                // properties.
                List<ActionSet> scripts = new List<ActionSet>();

                foreach (DataRow dr in dt.Rows)
                {
                    ActionSet script = new ActionSet();
                    script.type = ActionType.RUNSCRIPT;
                    script.typefriendlyname = "Agent Procedure";
                    script.parameters = dr["treeNodeObjectFK"].ToString();// Parameter is the keyID, REF is the subject
                    // For example, treeFullPath "Root\Folder" with ref "Proc" gives the item text
                    // "Root\Folder\Proc", while the item value is the tree node object key.
                    script.formatsubject = dr["treeFullPath"].ToString()+"\\"+dr["ref"].ToString();// Subject is the REF name

                    scripts.Add(script);
                }

                notificationActionProcedureDdl.DataTextField = "formatsubject";
                notificationActionProcedureDdl.DataValueField = "parameters";
                notificationActionProcedureDdl.DataSource = scripts;
                notificationActionProcedureDdl.DataBind();

            }

        }



        /// <summary>
        /// Saves in a fixed order, because every step after the first needs notificationid. The
        /// steps run as separate stored procedure calls. If one step throws, the steps already run
        /// are not undone here, and the set stays in the session.
        /// </summary>
        protected void notificationEditFinishSave_Click(object sender, EventArgs e)
        {
            try
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

                #region Set and Save Notification General

                // Name and cooldown are copied from the controls into the session object first, so
                // the values written below match what is on screen.
                notificationSet.name = notificationName.Text;
                notificationSet.triggers.name = "NotificationTrigger";
                notificationSet.triggers.cooldown = notificationCooldownDdl.SelectedValue;

                // After an insert, the new id is stored in the session object. If a later step
                // then fails and the user saves again, this check sees the real id and takes the
                // update branch instead of inserting a second notification.
                if (notificationSet.notificationid == "0")//Need to insert new Notification and get ID
                {
                    DbParameter[] notificationParams = 
                    {
                         CommonsADOGateway.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, notificationSet.name)
                        ,CommonsADOGateway.CreateParameter("@ScopeID", DbType.Decimal, ParameterDirection.Input, Decimal.Parse(appSession.AdminScopeStr))
                        ,CommonsADOGateway.CreateParameter("@InsertedID", DbType.Int64, ParameterDirection.Output, null)
                    };

                    CommonsADOGateway.ExecuteNonQuerySProc("solveren.spNotificationAdd", notificationParams);

                    // The output parameter is read only after ExecuteNonQuerySProc returns. If it
                    // comes back null, notificationid keeps its earlier value.
                    if (notificationParams[2].Value != null)
                    {
                        notificationSet.notificationid = notificationParams[2].Value.ToString();
                    }
                }
                else
                {
                    DbParameter[] notificationParams = 
                    {
                         CommonsADOGateway.CreateParameter("@NotificationID", DbType.Int64, ParameterDirection.Input, notificationSet.notificationid)
                        ,CommonsADOGateway.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, notificationSet.name)
                    };

                    CommonsADOGateway.ExecuteNonQuerySProc("solveren.spNotificationUpdate", notificationParams);

                }

                #endregion

                #region Add Notification TriggerSet and Conditions

                // A trigger set is added on every save, including saves of an existing
                // notification. The cooldown dropdown's string value is passed as an Int32
                // parameter.
                DbParameter[] triggerParams = 
                {
                     CommonsADOGateway.CreateParameter("@NotificationID", DbType.Int64, ParameterDirection.Input, notificationSet.notificationid)
                    ,CommonsADOGateway.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, notificationSet.triggers.name)
                    ,CommonsADOGateway.CreateParameter("@Cooldown", DbType.Int32, ParameterDirection.Input, notificationSet.triggers.cooldown)
                    ,CommonsADOGateway.CreateParameter("@InsertedID", DbType.Int64, ParameterDirection.Output, null)
                };

                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spNotificationTriggerSetAdd", triggerParams);

                if (triggerParams[3].Value != null)//If we got a TriggerSetID On Insert, add Conditions
                {
                    // Every condition in the session list is written under the new trigger set id.
                    // The symbol id string is passed as an Int64 parameter.
                    long triggerSetId = long.Parse(triggerParams[3].Value.ToString());

                    foreach (TriggerCondition triggerCondition in notificationSet.triggers.triggerConditions)
                    {
                        DbParameter[] triggerConditionParams = 
                        {
                             CommonsADOGateway.CreateParameter("@NotificationTriggerSetID", DbType.Int64, ParameterDirection.Input, triggerSetId)
                            ,CommonsADOGateway.CreateParameter("@SymbolID", DbType.Int64, ParameterDirection.Input, triggerCondition.symbolid)
                            ,CommonsADOGateway.CreateParameter("@Operator", DbType.String, 25, ParameterDirection.Input, triggerCondition.op)
                            ,CommonsADOGateway.CreateParameter("@Value", DbType.String, 500, ParameterDirection.Input, triggerCondition.value)
                        };

                        CommonsADOGateway.ExecuteNonQuerySProc("solveren.spNotificationTriggerConditionAdd", triggerConditionParams);
                    }
                }

                #endregion

                #region Add Notification and Actions

                //Delete Existing Actions
                ADOGateway.Execute("DELETE FROM solveren.NotificationActionSet WHERE NotificationID = "+long.Parse(notificationSet.notificationid));

                // Runs after the delete, so the stored actions match the session list exactly, in
                // list order.
                foreach (ActionSet action in notificationSet.actions)
                {
                    DbParameter[] actionParams = 
                    {
                         CommonsADOGateway.CreateParameter("@NotificationID", DbType.Int64, ParameterDirection.Input, notificationSet.notificationid)
                        ,CommonsADOGateway.CreateParameter("@Type", DbType.String, 50, ParameterDirection.Input, action.type.ToString())
                        ,CommonsADOGateway.CreateParameter("@Parameters", DbType.String, 500, ParameterDirection.Input, action.parameters)
                        ,CommonsADOGateway.CreateParameter("@Subject", DbType.String, 500, ParameterDirection.Input, action.formatsubject)
                        ,CommonsADOGateway.CreateParameter("@Body", DbType.String, 500, ParameterDirection.Input, action.formatbody)
                    };

                    CommonsADOGateway.ExecuteNonQuerySProc("solveren.spNotificationActionSetAdd", actionParams);
                }

                #endregion

                #region Add Notification Targets and Assignments

                // Add datatable for TargetGuids - solveren.spNotificationTargetAdd expects a table with the columns "value" and "name"
                DataTable tblTargetGuids = new DataTable();
                tblTargetGuids.Columns.Add("value");
                tblTargetGuids.Columns.Add("name");
                foreach (AssignmentTarget target in notificationSet.machines.Values)
                {
                    DataRow newRow = tblTargetGuids.NewRow();
                    // The columns are crossed over: the table's name column gets the target's
                    // value property, and its value column gets the agent GUID.
                    newRow["name"] = target.value;
                    newRow["value"] = target.agentGuid;
                    tblTargetGuids.Rows.Add(newRow);                    
                }

                // @dt is a plain SqlParameter with the DataTable as its value, which is how
                // SqlClient passes a table-valued parameter. @type is always "1" here.
                DbParameter[] targetParams = 
                {
                      CommonsADOGateway.CreateParameter("@NotificationID", DbType.Int64, ParameterDirection.Input, notificationSet.notificationid)
                     ,CommonsADOGateway.CreateParameter("@type", DbType.String, ParameterDirection.Input, "1")
                     ,new SqlParameter() {ParameterName = "@dt",Value = tblTargetGuids}
                };


                CommonsADOGateway.ExecuteNonQuerySProc("solveren.spNotificationTargetAdd", targetParams);
                
                #endregion

                // The session entry is removed only after every step has succeeded, so a failed
                // save keeps the user's edits.
                Session.Remove("notificationSet");
                Response.Redirect("Notification.aspx");
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                // Response.Redirect ends the request by throwing ThreadAbortException. The when
                // filter lets that exception through, so a successful save is not logged or
                // reported as a failure. Any other exception is logged with its stack trace and
                // shown to the user as an alert.
                Common.Plugin.writeLog("Exception while saving notification: " + ex.Message + " " + ex.StackTrace, true);
                ScriptManager.RegisterStartupScript(this, typeof(Page), "saveFailed", "alert('The notification could not be saved completely. Please check it and save it again.');", true);
            }
            
        }


        /// <summary>
        /// Discards all in-memory edits without writing anything to the database.
        /// </summary>
        protected void notificationEditCancel_Click(object sender, EventArgs e)
        {
            Session.Remove("notificationSet");
            Response.Redirect("Notification.aspx");
        }


        protected void notificationTriggerAdd_Click(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Builds a condition from the cascading controls. symbolid is the NotificationSymbols ID
        /// (the field list's value), column is the field's friendly name, and op is the chosen
        /// operator. triggerConditions must already be non-null here, unlike in the bind method.
        /// </summary>
        protected void notificationTriggerAddSubmit_Click(object sender, EventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

            TriggerCondition trigger = new TriggerCondition();

            trigger.symbolid = notificationTriggerField.SelectedValue;
            trigger.column = notificationTriggerField.SelectedItem.Text;
            trigger.op = notificationTriggerOperator.SelectedValue;

            // Reads whichever input populateTriggerValues made visible. When neither is visible,
            // the field has no symbol row or no parseable id, and the value is stored as an empty
            // string.
            if (notificationTriggerValueTb.Visible)
            {
                trigger.value = notificationTriggerValueTb.Text;
            }
            else if (notificationTriggerValueDdl.Visible)
            {
                trigger.value = notificationTriggerValueDdl.SelectedValue;
            }
            else
            {
                trigger.value = "";
            }

            notificationSet.triggers.triggerConditions.Add(trigger);

            // Resets the whole cascade, so the next condition starts again from the category
            // choice.
            notificationTriggerCategoryDdl.ClearSelection();
            notificationTriggerField.Items.Clear();
            notificationTriggerOperator.Items.Clear();
            notificationTriggerValueDdl.Items.Clear();
            notificationTriggerValueTb.Text = "";

            bindNotificationTriggers();

            // Adding the first condition is what makes the macro lists fill.
            populateNotificationMacros();
        }


        protected void notificationTriggerCategoryDdl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Refilling the fields also refills the operators and values for the new first field.
            populateTriggerFields(notificationTriggerCategoryDdl.SelectedValue);
        }


        protected void notificationTriggerField_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Operators and values both depend only on the field's symbol row.
            populateTriggerOperators();
            populateTriggerValues();
        }


        protected void notificationTriggerOperator_SelectedIndexChanged(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Maps each category key to a fixed TableId, from 1 to 4. An unknown key leaves the field
        /// list empty.
        /// </summary>
        protected void populateTriggerFields(string Category)
        {
            notificationTriggerField.Items.Clear();
            string query = "";
            switch (Category)
            {
                case "client":
                    query = "SELECT * FROM solveren.NotificationSymbols WHERE TableId = 1";
                    break;
                case "threat":
                    query = "SELECT * FROM solveren.NotificationSymbols WHERE TableId = 2";
                    break;
                case "scan":
                    query = "SELECT * FROM solveren.NotificationSymbols WHERE TableId = 3";
                    break;
                case "task":
                    query = "SELECT * FROM solveren.NotificationSymbols WHERE TableId = 4";
                    break;
            }

            if (!string.IsNullOrEmpty(query))
            {
                DataTable dt = ADOGateway.InvokeSimpleQuery(query);
                notificationTriggerField.DataSource = dt;
                notificationTriggerField.DataValueField = "ID";
                notificationTriggerField.DataTextField = "ColumnFriendlyName";
                notificationTriggerField.DataBind();
            }
            // After DataBind, SelectedValue is the first field's ID. If the list is empty, it does
            // not parse, and both the operator list and the value inputs end up cleared or hidden.
            populateTriggerOperators();
            populateTriggerValues();
        }


        protected void populateTriggerOperators()
        {

            notificationTriggerOperator.Items.Clear();
            long fieldId;
            if (long.TryParse(notificationTriggerField.SelectedValue, out fieldId))
            {
                // Operators are stored as one pipe-separated string. For example, "=|<>|>" becomes
                // three items, each with the same text and value.
                DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT Operators FROM solveren.NotificationSymbols WHERE ID = " + fieldId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string[] Operators = dt.Rows[0]["Operators"].ToString().Split('|');
                    notificationTriggerOperator.DataSource = Operators;
                    notificationTriggerOperator.DataBind();
                }
            }
        }


        protected void populateTriggerValues()
        {
            notificationTriggerValueDdl.Items.Clear();
            notificationTriggerValueTb.Text = "";
            long fieldId;
            if (long.TryParse(notificationTriggerField.SelectedValue, out fieldId))
            {
                DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT [Values], [DataType] FROM solveren.NotificationSymbols WHERE ID = " + fieldId);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // An empty Values column means the user types any value. Otherwise the
                    // pipe-separated list limits the choice to those values.
                    if (string.IsNullOrEmpty(dt.Rows[0]["Values"].ToString()))//Values
                    {
                        notificationTriggerValueTb.Visible = true;
                        notificationTriggerValueDdl.Visible = false;
                    }
                    else
                    {
                        string[] values = dt.Rows[0]["Values"].ToString().Split('|');
                        notificationTriggerValueDdl.DataSource = values;
                        notificationTriggerValueDdl.DataBind();

                        notificationTriggerValueTb.Visible = false;
                        notificationTriggerValueDdl.Visible = true;
                    }
                }
                else
                {
                    notificationTriggerValueTb.Visible = false;
                    notificationTriggerValueDdl.Visible = false;
                }
            }
            else
            {
                notificationTriggerValueTb.Visible = false;
                notificationTriggerValueDdl.Visible = false;
            }
        }




        /// <summary>
        /// Removes the action at the grid's row index, which equals its list position because the
        /// grid is bound to the list itself.
        /// </summary>
        protected void notificationActionsSOLVEREN_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
            notificationSet.actions.RemoveAt(e.RowIndex);
            bindNotificationActions();
        }


        /// <summary>
        /// For "modify", CommandArgument is read as the action's list position. Storing it in
        /// notificationEditIndex makes the next dialog submit replace that action instead of adding
        /// one. The dialog for the action's type is filled, its panel is refreshed, and a startup
        /// script calls notificationEditAction with the dialog key to open it.
        /// </summary>
        protected void notificationActionsSOLVEREN_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "modify")
            {
                NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];

                int index = Convert.ToInt32(e.CommandArgument);
                if (notificationSet.actions[index] != null)
                {
                    notificationEditIndex.Value = index.ToString();
                    ActionSet action = notificationSet.actions[index];
                    switch (action.type)
                    {
                        // These types fill no dialog and register no script.
                        case ActionType.NOTIFICATION:
                        case ActionType.TICKET:
                            //Not Implemented
                            break;
                        case ActionType.EMAIL:
                            notificationActionEmailTo.Text = action.parameters;
                            notificationActionEmailSubject.Text = action.formatsubject;
                            notificationActionEmailBody.Text = action.formatbody;
                            notificationActionsDialogEmail.Update();
                            ScriptManager.RegisterStartupScript(this, typeof(Page), "triggerEdit", "notificationEditAction('email');", true);
                            break;
                        case ActionType.ALARM:
                            notificationActionAlarmSubject.Text = action.formatsubject;
                            notificationActionAlarmMessage.Text = action.formatbody;
                            notificationActionsDialogAlarm.Update();
                            ScriptManager.RegisterStartupScript(this, typeof(Page), "triggerEdit", "notificationEditAction('alarm');", true);
                            break;
                        case ActionType.RUNSCRIPT:
                            // If the stored key is no longer listed, FindByValue returns null,
                            // IndexOf gives -1, and setting SelectedIndex to -1 clears the
                            // selection.
                            notificationActionProcedureDdl.SelectedIndex = notificationActionProcedureDdl.Items.IndexOf(notificationActionProcedureDdl.Items.FindByValue(action.parameters));
                            notificationActionsDialogProcedure.Update();
                            ScriptManager.RegisterStartupScript(this, typeof(Page), "triggerEdit", "notificationEditAction('procedure');", true);
                            break;
                        case ActionType.SCAN:
                            notificationActionSOLVERENTaskTypeDdl.SelectedValue = "scan";
                            notificationActionsDialogSOLVEREN.Update();
                            ScriptManager.RegisterStartupScript(this, typeof(Page), "triggerEdit", "notificationEditAction('solveren');", true);
                            break;
                        case ActionType.UPDATE:
                            notificationActionSOLVERENTaskTypeDdl.SelectedValue = "update";
                            notificationActionsDialogSOLVEREN.Update();
                            ScriptManager.RegisterStartupScript(this, typeof(Page), "triggerEdit", "notificationEditAction('solveren');", true);
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Puts a copy of the machine dictionary under "AssignedTargets", so changes made in the
        /// assignment dialog reach the set only through notificationAssignmentDialogSubmit_Click.
        /// Any old entry under that key is removed first.
        /// </summary>
        protected void notificationAssignmentBtn_Click(object sender, EventArgs e)
        {
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
            // Reset the session incase a user hits back twice which could cause it to remain in the Submitted Dics
            Session.Remove("AssignedTargets");

            // Set the temp Dictionary as a copy so it doesn't overwrite the saved dictionary in memory
            Dictionary<string, AssignmentTarget> tempTargetDic = new Dictionary<string, AssignmentTarget>(notificationSet.machines);
            Session.Add("AssignedTargets", tempTargetDic);

            // Open the popup
            ScriptManager.RegisterStartupScript(this, typeof(Page), "UpdateAssignNotification", "$(\"#notificationAssignmentDialogIframe\").attr('src', 'NotificationAssignment.aspx');", true);
        }


        /// <summary>
        /// Replaces the set's machines with whatever dictionary is under "AssignedTargets" and
        /// refreshes the count label. If that key is missing, machines becomes null and the label
        /// keeps its old text.
        /// </summary>
        protected void notificationAssignmentDialogSubmit_Click(object sender, EventArgs e)
        {
            // Set the Master pageSeesion's Dic to the local one chosen in the assignment (see notificationAssignmentBtn_Click)
            NotificationSet notificationSet = (NotificationSet)Session["notificationSet"];
            notificationSet.machines = (Dictionary<string,AssignmentTarget>)Session["AssignedTargets"];
            bindNotificationAssignment();
        }

    }
}
