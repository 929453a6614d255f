/*
 * Whenever a request carries a file, saves it to the server's temp folder under a time-stamped
 * name and swaps the upload controls for a cancel button.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using System.IO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PutFile : System.Web.UI.Page
    {
        private void Page_Load(object sender, System.EventArgs e)
        {
            uploadLabelError.Text = "";
            if (uploadControl.HasFile)
            {
                try
                {
                    // Path.GetFileName drops any client path and a 14-digit yyyyMMddHHmmss stamp
                    // is appended, so "report.pdf" becomes "report.pdf." followed by the stamp.
                    string name = Path.GetFileName(uploadControl.FileName) + "." + DateTime.Now.ToString("yyyyMMddHHmmss");

                    uploadControl.SaveAs(Path.GetTempPath() + name);
                    uploadLabel.Text = name;

                    uploadControl.Visible = false;
                    uploadFacade.Visible = false;
                    uploadCancel.Visible = true;
                }
                catch (Exception ex)
                {
                    Plugin.writeLog(ex.Message, true);
                    uploadLabelError.Text = "Failed to upload file!";
                    uploadControl.Visible = true;
                    uploadFacade.Visible = true;
                    uploadCancel.Visible = false;
                }
            }
        }

        protected void uploadCancel_Click(object sender, EventArgs e)
        {
            // Reloading the same URL gives a fresh page with the upload controls visible again.
            Response.Redirect(Request.RawUrl);
        }
    }
}
