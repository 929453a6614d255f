namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyEditorERAv61
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.Literal policyEditPageHeader;
        protected global::System.Web.UI.WebControls.TextBox policyEditPolicyName;
        protected global::System.Web.UI.WebControls.DropDownList policyEditPolicyPriority;
        protected global::System.Web.UI.WebControls.HiddenField policyEditPolicyData;
        protected global::System.Web.UI.WebControls.HiddenField policyEditPolicyProduct;
        protected global::System.Web.UI.WebControls.PlaceHolder ERAv6PolicyEditor;
        protected global::System.Web.UI.WebControls.Button policyEditFinishSave;
        protected global::System.Web.UI.WebControls.Button policyEditCancel;
        protected global::System.Web.UI.WebControls.Label policyEditMessages;
    }
}
