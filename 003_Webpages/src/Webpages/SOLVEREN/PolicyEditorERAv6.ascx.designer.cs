namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyEditorERAv6
    {
        protected global::System.Web.UI.WebControls.Literal productParameter;
        protected global::System.Web.UI.WebControls.Literal policyDataParameter;
    }
}
