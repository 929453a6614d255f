namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class TaskProperties
    {
        protected global::System.Web.UI.WebControls.Label genHeader;
        protected global::System.Web.UI.WebControls.Label genTaskName;
        protected global::System.Web.UI.WebControls.Label genTaskDescription;
        protected global::System.Web.UI.WebControls.Label genType;
        protected global::System.Web.UI.WebControls.Label genClientName;
        protected global::System.Web.UI.WebControls.Label genClientState;
        protected global::System.Web.UI.WebControls.Label genStateDate;
        protected global::System.Web.UI.WebControls.Label genClientStateDetails;
    }
}
