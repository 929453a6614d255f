/*
 * Accepts one configuration file upload, allowing only .xml or .dat files by extension. The file
 * is saved in the application's configurations folder under a name that starts with a UTC
 * timestamp, and that stored name is shown. Success or failure is reported in the two labels.
 */
using System;
using System.Linq;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class ConfigurationUploader : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        { }

        protected void uploaderButton_Click(object sender, EventArgs e)
        {
            // The extension check ignores case, so "Config.XML" passes, while a file without an
            // extension or with any other extension is refused.
            if (uploaderFile.HasFile && new[] { ".xml", ".dat" }.Contains(System.IO.Path.GetExtension(uploaderFile.FileName).ToLowerInvariant()))
            {
                // The new name is the month, day, four-digit year and 24-hour time with no
                // separators, then "_" and the original file name. Uploads of the same name in
                // different seconds are kept apart.
                try
                {
                    //create a new time stamped filename with the time at UTC
                    String timeStampNewName = DateTime.UtcNow.ToString("MMddyyyyHHmmss") + "_" + uploaderFile.FileName;
                    
                    //upload file
                    uploaderFile.SaveAs(Server.MapPath("~/SOLVEREN/configurations/") + timeStampNewName);

                    //update status labels
                    uploaderException.Text = "Successfully uploaded configuration.";
                    uploaderFileName.Text = timeStampNewName;

                    // After a successful save the picker and button are hidden, so a second upload
                    // needs the page reloaded.
                    uploaderFile.Visible = false;
                    uploaderButton.Visible = false;
                }
                catch (Exception ex)
                {
                    // Any save failure shows the exception text and clears the stored name so no
                    // stale name stays on the page.
                    uploaderException.Text = ex.Message;
                    uploaderFileName.Text = "";
                }

            }
            else
            {
                uploaderException.Text = "You must choose a configuration file to upload!";
                uploaderFileName.Text = "";
            }
        }
    }
}
