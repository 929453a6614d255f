namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyEditorERAv6_iframe
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
