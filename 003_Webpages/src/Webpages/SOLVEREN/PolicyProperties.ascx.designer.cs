namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class PolicyProperties
	{
		protected global::System.Web.UI.WebControls.Label genMachineId;
		protected global::System.Web.UI.WebControls.Literal dataPropertiesNavGroups;
		protected global::System.Web.UI.WebControls.Literal dataPropertiesNavMachines;
		protected global::System.Web.UI.WebControls.Label propertiesMachineLabel;
		protected global::System.Web.UI.WebControls.GridView propertiesMachineGrid;
		protected global::System.Web.UI.WebControls.Label propertiesGroupLabel;
		protected global::System.Web.UI.WebControls.GridView propertiesGroupGrid;
	}
}
