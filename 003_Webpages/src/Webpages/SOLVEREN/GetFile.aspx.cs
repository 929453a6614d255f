/*
 * Sends a file from the system temp directory as an XML attachment, named by a Base64-encoded
 * UTF-8 fileName query parameter. The decoded name is joined to the temp path and fully resolved.
 * The file is written only when the result still starts with that directory; any exception inside
 * the try is swallowed, so the page then returns no file.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class GetFile : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            //decode the filename to something usable
            string encodedFileName = Request.QueryString["fileName"];

            if(!String.IsNullOrEmpty(encodedFileName)) {
                string fileName = Encoding.UTF8.GetString(Convert.FromBase64String(encodedFileName));

                try
                {
                    string tempDir = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                    // The trailing separator makes the prefix check below match only paths inside
                    // the directory, so a sibling such as Temp2 does not match Temp.
                    if (!tempDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    {
                        tempDir += System.IO.Path.DirectorySeparatorChar;
                    }
                    string filePath = System.IO.Path.GetFullPath(tempDir + fileName);
                    if (!filePath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    Response.ContentType = "text/xml";
                    // Only the last name segment of the decoded value is used as the download
                    // name.
                    Response.AddHeader("Content-Disposition", "attachment; filename=" + System.IO.Path.GetFileName(fileName));
                    Response.WriteFile(filePath);
                    Response.Flush();
                    // Ends the response after the file so no page markup follows it.
                    Response.End();
                }
                catch
                {
                }
            }
        }
    }
}
