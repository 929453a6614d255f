namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class NotificationAssignment
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.CheckBox filterbyAssigned;
        protected global::System.Web.UI.WebControls.Panel assignmentSelector;
        protected global::System.Web.UI.UpdatePanel upnlAssignmentSelector;
        protected global::System.Web.UI.WebControls.GridView assignmentSelectorGV;
    }
}
