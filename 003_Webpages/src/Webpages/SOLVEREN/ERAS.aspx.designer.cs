namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class ERAS
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;
		protected global::System.Web.UI.ScriptManager ScriptManager1;
		protected global::System.Web.UI.UpdatePanel UpdatePanel1;
		protected global::System.Web.UI.WebControls.Button actionBarNew;
		protected global::System.Web.UI.WebControls.Button actionBarEdit;
		protected global::System.Web.UI.WebControls.Button actionBarDelete;
		protected global::System.Web.UI.WebControls.Button actionBarDeleteSubmit;
		protected global::System.Web.UI.WebControls.Button actionBarRefresh;
		protected global::System.Web.UI.WebControls.HiddenField selectedRows;
		protected global::System.Web.UI.WebControls.Button loadProperties;
		protected global::System.Web.UI.UpdatePanel UpdatePanel3;
		protected global::System.Web.UI.WebControls.TextBox modalWizardName;
		protected global::System.Web.UI.WebControls.TextBox modalWizardServerID;
		protected global::System.Web.UI.UpdatePanel UpdatePanel2;
		protected global::System.Web.UI.WebControls.DropDownList modalWizardERAVersion;
		protected global::System.Web.UI.WebControls.TextBox modalWizardAddress;
		protected global::System.Web.UI.WebControls.TextBox modalWizardPort;
		protected global::System.Web.UI.WebControls.TextBox modalWizardUsername;
		protected global::System.Web.UI.WebControls.TextBox modalWizardPassword;
		protected global::System.Web.UI.WebControls.Button modalWizardTestConnection;
		protected global::System.Web.UI.WebControls.Label modalWizardTestConnectionResult;
		protected global::System.Web.UI.UpdatePanel UpdatePanel4;
		protected global::System.Web.UI.WebControls.DropDownList modalWizardRefreshInterval;
		protected global::System.Web.UI.WebControls.Button modalWizardFinish;
		protected global::System.Web.UI.WebControls.GridView dataGrid;
		protected global::System.Web.UI.UpdatePanel upDataProperties;
		protected global::System.Web.UI.WebControls.PlaceHolder plDataProperties;
		protected global::System.Web.UI.WebControls.Label genMachineId;
	}
}
