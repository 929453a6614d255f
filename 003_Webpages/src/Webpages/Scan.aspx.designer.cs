namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class Scan
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.Button actionBarRefresh;
        protected global::System.Web.UI.WebControls.HiddenField selectedRows;
        protected global::System.Web.UI.WebControls.Button loadProperties;
        protected global::System.Web.UI.WebControls.Button showFeedbackForm;
        protected global::System.Web.UI.WebControls.Literal columnManagerMenuItems;
        protected global::System.Web.UI.WebControls.GridView dataGrid;
        protected global::System.Web.UI.UpdatePanel upDataProperties;
        protected global::System.Web.UI.WebControls.PlaceHolder plDataProperties;
        protected global::System.Web.UI.WebControls.Label genMachineId;
    }
}
