namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts
{
    public partial class partLineChart
    {
        protected global::System.Web.UI.WebControls.Panel dashPartChart;

        protected global::System.Web.UI.WebControls.Literal ChartData;

        protected global::System.Web.UI.WebControls.Literal xTooltip;

        protected global::System.Web.UI.WebControls.Literal yTooltip;
    }
}
