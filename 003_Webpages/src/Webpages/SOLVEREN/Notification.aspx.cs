/*
 * Lists the notifications in the admin's scope and handles creating, editing, deleting and
 * previewing them. Every load checks the session's function rights, shows the feedback and New
 * buttons to match, and rebinds the grid. The selection arrives in the selectedRows hidden field
 * as comma-separated records whose first pipe-separated part is the notification id, and each
 * handler acts on the first record only. Preview loads NotificationProperties into an update panel
 * and then reveals Edit and Delete as the rights allow. Edit rebuilds the whole notification into
 * a NotificationSet and passes it to NotificationEditor.aspx through the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using System.Data.Common;
using Kaseya.Model.Session;
using Kaseya.DataAccess.ADO;
using System.Data;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class Notification : Page
    {
        private AppSession appSession = ADOGateway.getAppSession();

        protected HtmlHead Head1;
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected UpdatePanel UpdatePanel1;
        protected Button actionBarNew;
        protected Button actionBarEdit;
        protected Button actionBarDelete;
        protected HiddenField selectedRows;
        protected Button loadProperties;
        protected Button showFeedbackForm;
        protected GridView dataGrid;
        protected UpdatePanel upDataProperties;
        protected PlaceHolder plDataProperties;
        protected Label genMachineId;

        /// <summary>
        /// These rights are read at the start of every Page_Load. On a postback,
        /// loadProperties_Click runs after Page_Load, so funcEdit and funcDelete are already set
        /// when it reads them.
        /// </summary>
        private bool funcNew { get; set; }
        private bool funcEdit { get; set; }
        private bool funcDelete { get; set; }
        private bool funcSendFeedback { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            funcNew = Plugin.checkFuncAccess(1380209, 138, appSession.AppSessionId);
            funcEdit = Plugin.checkFuncAccess(1380210, 138, appSession.AppSessionId);
            funcDelete = Plugin.checkFuncAccess(1380211, 138, appSession.AppSessionId);

            funcSendFeedback = Plugin.checkFuncAccess(1380002, 138, appSession.AppSessionId);

            // The feedback button is switched on or off on each request, whereas New is only ever
            // switched on here.
            if (funcSendFeedback)
            {
                showFeedbackForm.Enabled = true;
                showFeedbackForm.Visible = true;
            }
            else
            {
                showFeedbackForm.Enabled = false;
                showFeedbackForm.Visible = false;
            }

            if (funcNew)
            {
                actionBarNew.Enabled = true;
                actionBarNew.Visible = true;
            }

            // The grid rebinds on every request, postbacks included. A null or empty result leaves
            // it unbound.
            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.Notification WHERE ScopeID = " + appSession.AdminScopeStr + " ORDER BY Name ASC");

            if (dt != null && dt.Rows.Count > 0)
            {
                dataGrid.DataSource = dt;
                dataGrid.DataBind();
            }
        }

        protected void actionBarNew_Click(object sender, EventArgs e)
        {
            // Drops any set an earlier Edit left under notificationSet, so no earlier notification
            // is handed to the editor.
            Session.Remove("notificationSet");
            Response.Redirect("NotificationEditor.aspx");
        }

        protected void actionBarEdit_Click(object sender, EventArgs e)
        {
            // String.Split always returns at least one element, so the length test holds even for
            // an empty field; a record without a pipe is what stops the handler. E.g. 42|x,57|y
            // uses only 42.
            String[] records = selectedRows.Value.Split(',');

            if (records.Length > 0)
            {
                if (records[0].Contains('|'))
                {

                    String notificationId = records[0].Split('|')[0];
                    long parsedNotificationId;
                    // A non-numeric id ends the handler without a redirect.
                    if (!long.TryParse(notificationId, out parsedNotificationId))
                        return;

                    // The name lookup also checks the scope. No row means the notification is
                    // outside the admin's scope or no longer exists, and nothing happens.
                    DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT Name FROM solveren.Notification WHERE ID = " + notificationId + " AND ScopeID = " + appSession.AdminScopeStr);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // The collections are created empty first, so the set carries empty lists
                        // rather than nulls when a notification has no triggers, actions or
                        // machines.
                        NotificationSet notificationSet = new NotificationSet();
                        notificationSet.notificationid = notificationId;
                        notificationSet.triggers = new TriggerSet();
                        notificationSet.triggers.triggerConditions = new List<TriggerCondition>();
                        notificationSet.actions = new List<ActionSet>();
                        notificationSet.machines = new Dictionary<string, AssignmentTarget>();

                        notificationSet.name = dt.Rows[0]["Name"].ToString();

                        // Trigger Set
                        DataTable dtTriggerSet = ADOGateway.InvokeSimpleQuery("SELECT c.ColumnFriendlyName, b.Cooldown, a.SymbolID, a.Operator, a.Value FROM solveren.NotificationTriggerCondition a JOIN solveren.NotificationTriggerSet b ON a.NotificationTriggerSetID = b.ID JOIN solveren.NotificationSymbols c ON a.SymbolID = c.ID WHERE b.NotificationID = " + notificationId);
                        // There is one row per trigger condition, joined to its trigger set for
                        // the cooldown and to the symbol table for the column's friendly name. The
                        // cooldown is read from the first row only.
                        if (dtTriggerSet != null && dtTriggerSet.Rows.Count > 0)
                        {
                            notificationSet.triggers.cooldown = dtTriggerSet.Rows[0]["Cooldown"].ToString();

                            foreach (DataRow tr in dtTriggerSet.Rows)
                            {
                                TriggerCondition condition = new TriggerCondition();
                                condition.column = tr["ColumnFriendlyName"].ToString();
                                condition.symbolid = tr["SymbolID"].ToString();
                                condition.op = tr["Operator"].ToString();
                                condition.value = tr["Value"].ToString();
                                notificationSet.triggers.triggerConditions.Add(condition);
                            }
                        }


                        // Action Set
                        DataTable dtActionSet = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationActionSet WHERE NotificationID = " + notificationId);

                        if (dtActionSet != null && dtActionSet.Rows.Count > 0)
                        {
                            foreach (DataRow ar in dtActionSet.Rows)
                            {
                                ActionSet actionSet = new ActionSet();

                                // Type strings map to an ActionType and a display name, e.g.
                                // RUNSCRIPT becomes Agent Procedure. An unlisted type leaves type
                                // and typefriendlyname unassigned here.
                                switch (ar["type"].ToString())
                                {
                                    case "ALARM":
                                        actionSet.type = ActionType.ALARM;
                                        actionSet.typefriendlyname = "Alarm";
                                        break;
                                    case "EMAIL":
                                        actionSet.type = ActionType.EMAIL;
                                        actionSet.typefriendlyname = "Email";
                                        break;
                                    case "NOTIFICATION":
                                        actionSet.type = ActionType.NOTIFICATION;
                                        actionSet.typefriendlyname = "Notification";
                                        break;
                                    case "RUNSCRIPT":
                                        actionSet.type = ActionType.RUNSCRIPT;
                                        actionSet.typefriendlyname = "Agent Procedure";
                                        break;
                                    case "TICKET":
                                        actionSet.type = ActionType.TICKET;
                                        actionSet.typefriendlyname = "Ticket";
                                        break;
                                    case "UPDATE":
                                        actionSet.type = ActionType.UPDATE;
                                        actionSet.typefriendlyname = "Update";
                                        break;
                                    case "SCAN":
                                        actionSet.type = ActionType.SCAN;
                                        actionSet.typefriendlyname = "Scan";
                                        break;
                                }

                                // Parameters, subject and body are copied as text for every
                                // action, whatever its type.
                                actionSet.parameters = ar["Parameters"].ToString();
                                actionSet.formatsubject = ar["Subject"].ToString();
                                actionSet.formatbody = ar["Body"].ToString();
                                notificationSet.actions.Add(actionSet);
                            }
                        }

                        // Machine Grid
                        DataTable dtMachine = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationMachine WHERE NotificationID = " + notificationId);

                        if (dtMachine != null && dtMachine.Rows.Count > 0)
                        {
                            foreach (DataRow mr in dtMachine.Rows)
                            {
                                // Each machine becomes an agent-type AssignmentTarget keyed by
                                // AgentGuid. Dictionary.Add throws if the same AgentGuid appears
                                // twice.
                                AssignmentTarget machine = new AssignmentTarget(mr["MachineID"].ToString(), mr["AgentGuid"].ToString(), AssignmentType.AGENT);
                                notificationSet.machines.Add(mr["AgentGuid"].ToString(), machine);
                            }
                        }

                        // The editor page gets the set through the notificationSet session key,
                        // the same key actionBarNew_Click clears.
                        Session.Add("notificationSet", notificationSet);
                        Response.Redirect("NotificationEditor.aspx");
                    }
                }
            }
        }

        protected void actionBarDelete_Click(object sender, EventArgs e)
        {
            String[] records = selectedRows.Value.Split(',');

            if (records.Length > 0)
            {
                if (records[0].Contains('|'))
                {
                    String notificationId = records[0].Split('|')[0];
                    // Delete goes ahead only for a numeric id in the admin's scope; otherwise it
                    // returns without a redirect.
                    if (!inScope(notificationId))
                        return;

                    // The id goes to the stored procedure as an Int64 parameter instead of being
                    // spliced into SQL text.
                    DbParameter[] sprocParams = new DbParameter[] {
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@NotificationID", System.Data.DbType.Int64, System.Data.ParameterDirection.Input, notificationId)
                    };

                    Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteNonQuerySProc("solveren.spNotificationDelete", sprocParams);

                    // Reloading the same URL rebuilds the grid without the deleted row.
                    Response.Redirect(Request.RawUrl);
                }
            }


        }

        protected void loadProperties_Click(object sender, EventArgs e)
        {
            // Edit and Delete are hidden first, so they stay hidden when the selection is empty,
            // has no pipe, or is out of scope.
            actionBarEdit.Enabled = false;
            actionBarEdit.Visible = false;
            actionBarDelete.Enabled = false;
            actionBarDelete.Visible = false;

            String[] records = selectedRows.Value.Split(',');

            if (records.Length > 0)
            {
                if (records[0].Contains('|'))
                {
                    String notificationId = records[0].Split('|')[0];
                    if (!inScope(notificationId))
                        return;

                    // notificationId must be set before the control is added. Once added during
                    // this handler, the control catches up on the page lifecycle, and its
                    // Page_Load reads the id.
                    NotificationProperties dataProperties = (NotificationProperties)LoadControl("NotificationProperties.ascx");
                    dataProperties.notificationId = notificationId;
                    // Clearing first keeps at most one properties control in the placeholder.
                    plDataProperties.Controls.Clear();
                    plDataProperties.Controls.Add(dataProperties);
                    // Refreshes only the properties update panel.
                    upDataProperties.Update();

                    // Edit and Delete reappear only for a valid selection and only with the
                    // matching right.
                    if (funcEdit)
                    {
                        actionBarEdit.Enabled = true;
                        actionBarEdit.Visible = true;
                    }

                    if (funcDelete)
                    {
                        actionBarDelete.Enabled = true;
                        actionBarDelete.Visible = true;
                    }
                }
            }
        }

        //Whether the notification belongs to the admin's scope, the only ones the list shows
        private bool inScope(string notificationId)
        {
            long parsedNotificationId;
            // The id is parsed before it goes into the query. A non-null scalar means a row with
            // that id and scope exists; e.g. id 42 in another scope yields null and therefore
            // false.
            return long.TryParse(notificationId, out parsedNotificationId)
                && ADOGateway.ExecuteScalarString("SELECT ID FROM solveren.Notification WHERE ID = " + parsedNotificationId + " AND ScopeID = " + appSession.AdminScopeStr) != null;
        }

    }
}
