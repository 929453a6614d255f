namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts
{
    public partial class partHeader
    {
        protected global::System.Web.UI.WebControls.Panel dashPartHeader;

        protected global::System.Web.UI.WebControls.Label dashPartHeaderTitle;
    }
}
