namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class ColumnSetManager
    {
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.DropDownList columnManagerSetSelection;
        protected global::System.Web.UI.WebControls.ListBox columnManagerAvailable;
        protected global::System.Web.UI.WebControls.Button columnManagerAddColumn;
        protected global::System.Web.UI.WebControls.Button columnManagerRemoveColumn;
        protected global::System.Web.UI.WebControls.ListBox columnManagerSelected;
        protected global::System.Web.UI.WebControls.Button columnManagerMoveUp;
        protected global::System.Web.UI.WebControls.Button columnManagerMoveDown;
        protected global::System.Web.UI.WebControls.Button columnManagerDelete;
        protected global::System.Web.UI.WebControls.Label columnManagerMessage;
        protected global::System.Web.UI.WebControls.Button columnManagerSaveButton;
        protected global::System.Web.UI.WebControls.TextBox columnManagerModalTextBox;
        protected global::System.Web.UI.WebControls.Button columnManagerModalSaveButton;
    }
}
