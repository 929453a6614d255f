namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class ConfigurationUploader
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm uploadForm;
        protected global::System.Web.UI.WebControls.FileUpload uploaderFile;
        protected global::System.Web.UI.WebControls.Label uploaderException;
        protected global::System.Web.UI.WebControls.Label uploaderFileName;
        protected global::System.Web.UI.WebControls.Button uploaderButton;
    }
}
