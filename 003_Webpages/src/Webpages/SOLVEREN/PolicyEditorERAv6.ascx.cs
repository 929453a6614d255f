/*
 * User control that hands a policy's product and data to client script as two JavaScript literals,
 * each either null or a quoted, JavaScript-encoded string. When policyID is set the values come
 * from the matching solveren.PolicyData row; otherwise the Product and policyData properties are
 * used.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EraApiWrapper;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyEditorERAv6 : System.Web.UI.UserControl
    {
        public string Product { get; set; }
        public string policyData { get; set; }
        /// <summary>
        /// Set by the host page after LoadControl and before the control is added, so it is in
        /// place when this control's Page_Load runs.
        /// </summary>
        public string policyID { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            productParameter.Text = "null";
            policyDataParameter.Text = "null";

            if (!String.IsNullOrEmpty(policyID))
            {
                long id;
                System.Data.DataTable dt = null;
                if (long.TryParse(policyID, out id))
                {
                    string sql_query = "SELECT * FROM solveren.PolicyData WHERE ID = " + id;
                    dt = ADOGateway.InvokeSimpleQuery(sql_query);
                }
                // Exactly one row is required; a non-numeric ID, no match or several matches logs
                // an error and leaves both literals as null.
                if (dt != null && dt.Rows.Count == 1)
                {
                    productParameter.Text = "'" + HttpUtility.JavaScriptStringEncode(dt.Rows[0]["product"].ToString()) + "'";
                    policyDataParameter.Text = "'" + HttpUtility.JavaScriptStringEncode(dt.Rows[0]["data"].ToString()) + "'";
                }
                else
                {
                    Plugin.writeLog("Error loading policy with ID of " + policyID, false);
                }
            }
            else
            {
                if (!String.IsNullOrEmpty(Product))
                {
                    productParameter.Text = "'" + HttpUtility.JavaScriptStringEncode(Product) + "'";
                }
                if (!String.IsNullOrEmpty(policyData))
                {
                    policyDataParameter.Text = "'" + HttpUtility.JavaScriptStringEncode(policyData) + "'";
                }
            }
        }
    }
}
