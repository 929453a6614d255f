namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class ScanProperties
    {
        protected global::System.Web.UI.WebControls.Label propHeader;
        protected global::System.Web.UI.WebControls.Label propComputerName;
        protected global::System.Web.UI.WebControls.Label propMacAddress;
        protected global::System.Web.UI.WebControls.Label propPrimaryServer;
        protected global::System.Web.UI.WebControls.Label propTarget;
        protected global::System.Web.UI.WebControls.Label propScanned;
        protected global::System.Web.UI.WebControls.Label propInfected;
        protected global::System.Web.UI.WebControls.Label propCleaned;
        protected global::System.Web.UI.WebControls.Label propStatus;
        protected global::System.Web.UI.WebControls.Label propUser;
        protected global::System.Web.UI.WebControls.Label propScanner;
        protected global::System.Web.UI.WebControls.Label propDateOccurred;
        protected global::System.Web.UI.WebControls.Label propDateReceived;
    }
}
