namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class ThreatProperties
	{
		protected global::System.Web.UI.WebControls.Label propHeader;
		protected global::System.Web.UI.WebControls.Label propComputerName;
		protected global::System.Web.UI.WebControls.Label propMacAddress;
		protected global::System.Web.UI.WebControls.Label propPrimaryServer;
		protected global::System.Web.UI.WebControls.Label propThreat;
		protected global::System.Web.UI.WebControls.Label propAction;
		protected global::System.Web.UI.WebControls.Label propLevel;
		protected global::System.Web.UI.WebControls.Label propScanner;
		protected global::System.Web.UI.WebControls.Label propObject;
		protected global::System.Web.UI.WebControls.Label propName;
		protected global::System.Web.UI.WebControls.Label propInformation;
		protected global::System.Web.UI.WebControls.Label propUser;
		protected global::System.Web.UI.WebControls.Label propDateOccurred;
		protected global::System.Web.UI.WebControls.Label propDateReceived;
	}
}
