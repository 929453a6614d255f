namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class Endpoint
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.Button actionBarScan;
        protected global::System.Web.UI.WebControls.Button actionBarUpdate;
        protected global::System.Web.UI.WebControls.Button actionBarActivate;
        protected global::System.Web.UI.WebControls.Button actionBarActivateSubmit;
        protected global::System.Web.UI.WebControls.Button actionBarAssignPolicy;
        protected global::System.Web.UI.WebControls.Button actionbarClientMatching;
        protected global::System.Web.UI.WebControls.Button actionBarPolicySubmit;
        protected global::System.Web.UI.WebControls.Button actionBarDeployment;
        protected global::System.Web.UI.WebControls.Button actionBarInstallSubmit;
        protected global::System.Web.UI.WebControls.Button actionBarUninstallSubmit;
        protected global::System.Web.UI.WebControls.Button actionBarRefresh;
        protected global::System.Web.UI.WebControls.HiddenField selectedPolicy;
        protected global::System.Web.UI.WebControls.HiddenField selectedRows;
        protected global::System.Web.UI.WebControls.Button loadProperties;
        protected global::System.Web.UI.WebControls.Button showFeedbackForm;
        protected global::System.Web.UI.WebControls.Literal columnManagerMenuItems;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.WebControls.Literal assignPolicyMenuItems;
        protected global::System.Web.UI.WebControls.Literal deploymentMenuItems;
        protected global::System.Web.UI.UpdatePanel UpdatePanel5;
        protected global::System.Web.UI.WebControls.DropDownList modalActivationLicense;
        protected global::System.Web.UI.UpdatePanel UpdatePanel3;
        protected global::System.Web.UI.WebControls.DropDownList modalDeploymentPackage;
        protected global::System.Web.UI.WebControls.Label modalDeploymentServer;
        protected global::System.Web.UI.WebControls.Label modalDeploymentProduct;
        protected global::System.Web.UI.WebControls.Label modalDeploymentError;
        protected global::System.Web.UI.UpdatePanel UpdatePanel4;
        protected global::System.Web.UI.WebControls.TextBox modalDeploymentUninstallPassword;
        protected global::System.Web.UI.WebControls.TextBox modalDeploymentAgentUninstallPassword;
        protected global::System.Web.UI.UpdatePanel clientMatchingUp;
        protected global::System.Web.UI.WebControls.Label clientMatchingCurrentAgent;
        protected global::System.Web.UI.WebControls.DropDownList clientMatchingDdl;
        protected global::System.Web.UI.WebControls.Button clientMatchingSaveButton;
        protected global::System.Web.UI.WebControls.GridView dataGrid;
        protected global::System.Web.UI.UpdatePanel upDataProperties;
        protected global::System.Web.UI.WebControls.PlaceHolder plDataProperties;
        protected global::System.Web.UI.WebControls.Label genMachineId;
    }
}
