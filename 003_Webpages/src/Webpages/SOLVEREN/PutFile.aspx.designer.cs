namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PutFile
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.Button uploadCancel;
        protected global::System.Web.UI.WebControls.Button uploadFacade;
        protected global::System.Web.UI.WebControls.FileUpload uploadControl;
        protected global::System.Web.UI.WebControls.Label uploadLabel;
        protected global::System.Web.UI.WebControls.Label uploadLabelError;
    }
}
