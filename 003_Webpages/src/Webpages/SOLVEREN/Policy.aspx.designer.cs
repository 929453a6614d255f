namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class Policy
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.Button actionBarNewV5;
        protected global::System.Web.UI.WebControls.Button actionBarNewSaveV5;
        protected global::System.Web.UI.WebControls.Button actionBarEditV5;
        protected global::System.Web.UI.WebControls.Button actionBarEditSaveV5;
        protected global::System.Web.UI.WebControls.Button actionBarNewV6;
        protected global::System.Web.UI.WebControls.Button actionBarEditV6;
        protected global::System.Web.UI.WebControls.Button actionBarDelete;
        protected global::System.Web.UI.WebControls.Button actionBarDeleteSubmit;
        protected global::System.Web.UI.WebControls.Button actionBarAssignPolicy;
        protected global::System.Web.UI.WebControls.Button actionBarAssignPolicySave;
        protected global::System.Web.UI.WebControls.Button actionBarAssignPolicyGroup;
        protected global::System.Web.UI.WebControls.Button actionBarAssignPolicyGroupSave;
        protected global::System.Web.UI.WebControls.Button actionBarDisable;
        protected global::System.Web.UI.WebControls.Button actionBarEnable;
        protected global::System.Web.UI.WebControls.Button actionBarDownload;
        protected global::System.Web.UI.WebControls.HiddenField selectedNodeServerId;
        protected global::System.Web.UI.WebControls.HiddenField selectedNodePolicyId;
        protected global::System.Web.UI.WebControls.HiddenField uploadFileName;
        protected global::System.Web.UI.WebControls.HiddenField v6PolicyProduct;
        protected global::System.Web.UI.WebControls.HiddenField v6PolicyData;
        protected global::System.Web.UI.WebControls.Button loadProperties;
        protected global::System.Web.UI.UpdatePanel UpdatePanel2;
        protected global::System.Web.UI.WebControls.TextBox modalNewNameV5;
        protected global::System.Web.UI.WebControls.CheckBox modalNewIsDefaultV5;
        protected global::System.Web.UI.WebControls.Label modalNewErrorV5;
        protected global::System.Web.UI.UpdatePanel UpdatePanel3;
        protected global::System.Web.UI.WebControls.Label modalEditNameV5;
        protected global::System.Web.UI.WebControls.CheckBox modalEditIsDefaultV5;
        protected global::System.Web.UI.WebControls.Label modalEditErrorV5;
        protected global::System.Web.UI.WebControls.TreeView policyTree;
        protected global::System.Web.UI.UpdatePanel upDataProperties;
        protected global::System.Web.UI.WebControls.PlaceHolder plDataProperties;
        protected global::System.Web.UI.WebControls.Label genMachineId;
    }
}
