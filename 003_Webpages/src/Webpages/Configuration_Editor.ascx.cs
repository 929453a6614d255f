/*
 * User control code-behind whose Page_Load is empty, so it adds no server-side behaviour.
 */
using System;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public class ConfigurationEditor : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
