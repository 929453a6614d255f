namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts
{
    public partial class partTable
    {
        protected global::System.Web.UI.WebControls.GridView dashPartTable;
    }
}
