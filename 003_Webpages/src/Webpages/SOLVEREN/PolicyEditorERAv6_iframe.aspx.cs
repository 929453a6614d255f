/*
 * Page with an empty load handler; its only member with logic, getRandom, returns a random
 * non-negative integer as text.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using EraApiWrapper;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyEditorERAv6_iframe : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
            
        public string getRandom()
        {
            return new Random().Next().ToString();
        }

    }
}
