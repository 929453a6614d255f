/*
 * Shows a dashboard part's header: on load it copies Title into the header label, and it exposes
 * PartID to the markup through getPartID.
 */
using System;
using System.Web;
using Kaseya.DataAccess.ADO;
using Kaseya.Commons.DataAccess.ADO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts
{
    public partial class partHeader : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every load, so Title must be set before Page_Load for the label to show it.
            dashPartHeaderTitle.Text = this.Title;
        }

        //Public control exposed Title, PartID, and Position  Properties
        public string Title { get; set; }
        public string PartID { get; set; }
        public string Position { get; set; }

        protected string getPartID()
        {
            return PartID;
        }
    }
}
