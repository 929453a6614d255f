/*
 * Fills a threat detail panel during Page_Load from the first row of solveren.fn_vThreats. The
 * rows are scoped to the session's AdminId and matched on threatId and eraServerId, which must
 * both be set before load. When no row matches, every label keeps its markup text.
 */
using System;
using System.Web.UI.WebControls;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class ThreatProperties : System.Web.UI.UserControl
	{
		AppSession appSession = ADOGateway.getAppSession();

		public string threatId { get; set; }
		public string eraServerId { get; set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			long eraServerNum;
			// A null or non-numeric eraServerId leaves eraServerNum at 0.
			Int64.TryParse(eraServerId, out eraServerNum);

			// A null threatId becomes an empty string, and each single quote is doubled so the
			// value stays inside the quoted literal.
			System.Data.DataTable threatData = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.fn_vThreats(" + appSession.AdminId + ") WHERE threat_id = '" + (threatId ?? "").Replace("'", "''") + "' AND eraServerId = " + eraServerNum);

			if (threatData != null && threatData.Rows.Count > 0)
			{
				// The header reads "threat ( machine )", for example "X ( M1 )".
				propHeader.Text = threatData.Rows[0]["threat"].ToString() + " ( " + threatData.Rows[0]["MachineId"].ToString() + " )";
				propComputerName.Text = threatData.Rows[0]["computer_name"].ToString();
				// A stored value such as "a|b" is shown as "a, b".
				propMacAddress.Text = threatData.Rows[0]["mac_address"].ToString().Replace("|", ", ");
				propPrimaryServer.Text = threatData.Rows[0]["primary_server"].ToString();
				propThreat.Text = threatData.Rows[0]["threat"].ToString();
				propAction.Text = threatData.Rows[0]["action"].ToString();
				propLevel.Text = threatData.Rows[0]["level"].ToString();
				propScanner.Text = threatData.Rows[0]["scanner"].ToString();
				propObject.Text = threatData.Rows[0]["object"].ToString();
				propName.Text = threatData.Rows[0]["name"].ToString();
				propInformation.Text = threatData.Rows[0]["information"].ToString();
				propUser.Text = threatData.Rows[0]["user"].ToString();
				propDateOccurred.Text = threatData.Rows[0]["date_occurred_local"].ToString();
				propDateReceived.Text = threatData.Rows[0]["date_received_local"].ToString();
			}
		}
	}
}
