namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class PluginOptions
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.Button actionBarSave;
        protected global::System.Web.UI.WebControls.Label actionBarLabel;
        protected global::System.Web.UI.WebControls.DropDownList optionDebugMode;
        protected global::System.Web.UI.WebControls.DropDownList optionCleanup;
        protected global::System.Web.UI.WebControls.Label actionBarVersion;
        protected global::System.Web.UI.WebControls.Label actionBarCurrentVersion;
        protected global::System.Web.UI.WebControls.Label optionService;
        protected global::System.Web.UI.WebControls.Button optionRepairService;
        protected global::System.Web.UI.WebControls.Label optionDeploymentScripts;
        protected global::System.Web.UI.WebControls.Button optionRepairDeploymentScripts;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton resetMatches;
        protected global::System.Web.UI.WebControls.Button resetMatchesSubmit;
    }
}
