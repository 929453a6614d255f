/*
 * Renders the read-only details of the notification whose id is put in notificationId: its name,
 * trigger conditions with their cooldown, actions grouped into four grids by type, assigned
 * machines, and the latest log entries. All queries run in Page_Load and are keyed by the same id.
 * Any query that returns no rows leaves its grid unbound.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using Kaseya.Model.Session;
using Kaseya.DataAccess.ADO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class NotificationProperties : UserControl
    {
        private AppSession appSession = ADOGateway.getAppSession();
        /// <summary>
        /// Notification.loadProperties_Click sets this after its inScope check and before adding
        /// the control, so the value is in place when Page_Load runs.
        /// </summary>
        public String notificationId { get; set; }

        protected Label genName;
        protected Label propertiesTriggerCooldown;
        protected GridView propertiesTriggerGrid;
        protected GridView propertiesActionSOLVERENGrid;
        protected GridView propertiesActionProcedureGrid;
        protected GridView propertiesActionEmailGrid;
        protected GridView propertiesActionAlarmGrid;
        protected GridView propertiesMachineGrid;
        protected GridView propertiesLogGrid;

        protected void Page_Load(Object sender, EventArgs e)
        {
            long parsedNotificationId;
            // A missing or non-numeric id renders the control empty. The parse also ensures that
            // only a numeric id is put into the queries below.
            if (!long.TryParse(notificationId, out parsedNotificationId))
                return;

            // Everything below depends on this row existing; a missing notification leaves every
            // field blank.
            DataTable dtNotification = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.Notification WHERE ID = " + notificationId);

            if (dtNotification != null && dtNotification.Rows.Count > 0)
            {
                genName.Text = dtNotification.Rows[0]["Name"].ToString();
                
                // Trigger Set
                DataTable dtTriggerSet = ADOGateway.InvokeSimpleQuery("SELECT a.Operator, a.Value, b.Cooldown, c.TableFriendlyName ,c.ColumnFriendlyName FROM solveren.NotificationTriggerCondition a JOIN solveren.NotificationTriggerSet b ON a.NotificationTriggerSetID = b.ID JOIN solveren.NotificationSymbols c ON a.SymbolID = c.ID WHERE b.NotificationID = " + notificationId);
                if (dtTriggerSet != null && dtTriggerSet.Rows.Count > 0)
                {
                    // The cooldown from the first condition row is shown in seconds; e.g. 300
                    // becomes "300 Seconds".
                    propertiesTriggerCooldown.Text = dtTriggerSet.Rows[0]["Cooldown"].ToString() + " Seconds";

                    propertiesTriggerGrid.DataSource = dtTriggerSet;
                    propertiesTriggerGrid.DataBind();
                }

                // Actions are split across grids by Type. SCAN and UPDATE share one grid,
                // RUNSCRIPT, EMAIL and ALARM each have their own, and TICKET or NOTIFICATION
                // actions appear in none of them.
                DataTable dtActionSOLVERENFunction = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationActionSet WHERE (Type = 'SCAN' OR Type = 'UPDATE') AND NotificationID = " + notificationId);
                if (dtActionSOLVERENFunction != null && dtActionSOLVERENFunction.Rows.Count > 0)
                {
                    propertiesActionSOLVERENGrid.DataSource = dtActionSOLVERENFunction;
                    propertiesActionSOLVERENGrid.DataBind();
                }
                DataTable dtActionRunProcedure = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationActionSet WHERE Type = 'RUNSCRIPT' AND NotificationID = " + notificationId);
                if (dtActionRunProcedure != null && dtActionRunProcedure.Rows.Count > 0)
                {
                    propertiesActionProcedureGrid.DataSource = dtActionRunProcedure;
                    propertiesActionProcedureGrid.DataBind();
                }

                DataTable dtActionEmail = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationActionSet WHERE Type = 'EMAIL' AND NotificationID = " + notificationId);
                if (dtActionEmail != null && dtActionEmail.Rows.Count > 0)
                {
                    propertiesActionEmailGrid.DataSource = dtActionEmail;
                    propertiesActionEmailGrid.DataBind();
                }

                DataTable dtActionAlarm = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationActionSet WHERE Type = 'ALARM' AND NotificationID = " + notificationId);
                if (dtActionAlarm != null && dtActionAlarm.Rows.Count > 0)
                {
                    propertiesActionAlarmGrid.DataSource = dtActionAlarm;
                    propertiesActionAlarmGrid.DataBind();
                }

                // Machine Grid
                DataTable dtMachine = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.NotificationMachine WHERE NotificationID = " + notificationId + " ORDER BY MachineID");
                // Assigned machines are listed in MachineID order.
                if (dtMachine != null && dtMachine.Rows.Count > 0)
                {
                    propertiesMachineGrid.DataSource = dtMachine;
                    propertiesMachineGrid.DataBind();
                }

                // Log Grid
                DataTable dtLog = ADOGateway.InvokeSimpleQuery("SELECT TOP 100 dbo.fn_ConvertUTCTimeForDisplay(a.[Date]," + appSession.AdminId + ") as 'Date', m.MachineId, b.[Type] FROM solveren.NotificationLog a LEFT JOIN vMachineContext m ON a.AgentGuid = m.agentGuid LEFT JOIN solveren.NotificationActionSet b ON a.NotificationActionSetID = b.ID WHERE b.NotificationID = " + notificationId + " ORDER BY a.[Date] DESC");
                // The log shows the newest 100 entries, with dates converted for this admin by
                // dbo.fn_ConvertUTCTimeForDisplay. The WHERE on b.NotificationID drops entries
                // with no matching action set, while an unknown agent only leaves MachineId empty.
                if (dtLog != null && dtLog.Rows.Count > 0)
                {
                    propertiesLogGrid.DataSource = dtLog;
                    propertiesLogGrid.DataBind();
                }
            }
        }
    }
}
