/*
 * Shows the plugin log, newest first, in a paged grid, only when the function-access check passes
 * and PartitionStr is "1"; otherwise the page writes a denial message. Page_Load recomputes the
 * access flag before event handlers run.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using Kaseya.Commons.DataAccess;
using Kaseya.DataAccess.ADO;
using Kaseya.DataAccess;
using Kaseya.Model.Session;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN {
	public class DebugLog : System.Web.UI.Page {

		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected GridView pluginLog;

		AppSession appSession = ADOGateway.getAppSession();
		
        private bool funcOptionsEnabled { get; set; }

		protected void Page_Load(object sender, EventArgs e) {

			funcOptionsEnabled = Plugin.checkFuncAccess(1380305, 138, appSession.AppSessionId);
			if (funcOptionsEnabled && appSession.PartitionStr == "1") {
				if (!IsPostBack) {
					loadGridData();
				}
			} else {
				Page.Response.Write("Access Deined");
			}
		}

		private void loadGridData() {
			DataTable data = ADOGateway.InvokeSimpleQuery("SELECT [Date],[Message] FROM solveren.PluginLog ORDER BY [Date] DESC");
			pluginLog.DataSource = data;
			pluginLog.DataBind();
		}

		protected void pluginLog_PageIndexChanging(object sender, GridViewPageEventArgs e) {
			// Paging repeats the same gate and then rebinds, because the grid is bound only on the
			// first request.
			if (!funcOptionsEnabled || appSession.PartitionStr != "1")
				return;
			pluginLog.PageIndex = e.NewPageIndex;
			loadGridData();
		}
	}
}
