namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class NotificationEditor
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.Button notificationActionAddEmailSubmit;
        protected global::System.Web.UI.WebControls.Button notificationActionAddAlarmSubmit;
        protected global::System.Web.UI.WebControls.Button notificationActionAddProcedureSubmit;
        protected global::System.Web.UI.WebControls.Button notificationActionAddSOLVERENSubmit;
        protected global::System.Web.UI.WebControls.Button notificationTriggerAddSubmit;
        protected global::System.Web.UI.WebControls.Label notificationHeaderLabel;
        protected global::System.Web.UI.WebControls.TextBox notificationName;
        protected global::System.Web.UI.WebControls.DropDownList notificationCooldownDdl;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.WebControls.GridView notificationTriggerGrid;
        protected global::System.Web.UI.WebControls.DropDownList notificationActionTypeDdl;
        protected global::System.Web.UI.UpdatePanel upNotificationActions;
        protected global::System.Web.UI.WebControls.GridView notificationActionsSOLVEREN;
        protected global::System.Web.UI.WebControls.HiddenField notificationEditIndex;
        protected global::System.Web.UI.UpdatePanel UpdatePanel3;
        protected global::System.Web.UI.WebControls.Button notificationAssignmentDialogSubmit;
        protected global::System.Web.UI.WebControls.Button notificationAssignmentBtn;
        protected global::System.Web.UI.WebControls.Label notificationNumTargetsAssigned;
        protected global::System.Web.UI.WebControls.Button notificationEditFinishSave;
        protected global::System.Web.UI.WebControls.Button notificationEditCancel;
        protected global::System.Web.UI.UpdatePanel notificationActionsDialogSOLVEREN;
        protected global::System.Web.UI.WebControls.DropDownList notificationActionSOLVERENTaskTypeDdl;
        protected global::System.Web.UI.UpdatePanel notificationActionsDialogProcedure;
        protected global::System.Web.UI.WebControls.DropDownList notificationActionProcedureDdl;
        protected global::System.Web.UI.UpdatePanel notificationActionsDialogEmail;
        protected global::System.Web.UI.WebControls.TextBox notificationActionEmailTo;
        protected global::System.Web.UI.WebControls.TextBox notificationActionEmailSubject;
        protected global::System.Web.UI.WebControls.TextBox notificationActionEmailBody;
        protected global::System.Web.UI.WebControls.DropDownList notificationEmailMacros;
        protected global::System.Web.UI.UpdatePanel notificationActionsDialogAlarm;
        protected global::System.Web.UI.WebControls.TextBox notificationActionAlarmSubject;
        protected global::System.Web.UI.WebControls.TextBox notificationActionAlarmMessage;
        protected global::System.Web.UI.WebControls.DropDownList notificationAlarmMacros;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.DropDownList notificationTriggerCategoryDdl;
        protected global::System.Web.UI.WebControls.DropDownList notificationTriggerField;
        protected global::System.Web.UI.WebControls.DropDownList notificationTriggerOperator;
        protected global::System.Web.UI.WebControls.DropDownList notificationTriggerValueDdl;
        protected global::System.Web.UI.WebControls.TextBox notificationTriggerValueTb;
    }
}
