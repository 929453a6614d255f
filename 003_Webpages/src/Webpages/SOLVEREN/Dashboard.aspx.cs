/*
 * Serves a per-admin dashboard page with four fixed slots, each showing one chart or table part.
 * Page_Load sets the feedback button from a function-access check on every request. On the first
 * request it fills the dashboard drop-down and renders the selected dashboard; after that, the
 * button and selection handlers re-render. Parts are read from solveren.DashboardPart, and
 * loadDashboardPart builds each one into user controls placed by its Position column. The part
 * editor modal chains its lists: choosing X refills Y and the order-by list, and the chosen
 * settings are saved as one pipe-separated Data string of six fields.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Kaseya.DataAccess.ADO;
using Kaseya.DataAccess;
using Kaseya.Commons.DataAccess;
using Kaseya.Model.Session;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts;
using CommonsGateway = Kaseya.Commons.DataAccess.ADO.ADOGateway;


namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN {
	public class Dashboard : System.Web.UI.Page {

		protected System.Web.UI.HtmlControls.HtmlForm form1;
		protected ScriptManager ScriptManager1;
		protected UpdatePanel UpdatePanel1;
		protected Panel actionBar;
		protected DropDownList actionBarDashboardDdl;
		protected Button actionBarNew;
		protected Button actionBarDashboardNew;
		protected Button actionBarDelete;
		protected HiddenField currentDashPartID;
		protected Button actionBarDashboardPartAdd;
		protected Button actionBarDashboardPartDelete;
		protected Button actionBarDashboardPartEdit;
		protected Button showFeedbackForm;
		protected UpdatePanel position1UP;
		protected Panel dashboardPartPosition1;
		protected Button dashPartAdd1;
		protected UpdatePanel position2UP;
		protected Panel dashboardPartPosition2;
		protected Button dashPartAdd2;
		protected UpdatePanel position3UP;
		protected Panel dashboardPartPosition3;
		protected Button dashPartAdd3;
		protected UpdatePanel position4UP;
		protected Panel dashboardPartPosition4;
		protected Button dashPartAdd4;
		protected UpdatePanel UpdatePanel4;
		protected TextBox modalDashboardName;
		protected UpdatePanel UpdatePanel3;
		protected HiddenField modalDashboardPartPosition;
		protected TextBox modalDashboardPartName;
		protected DropDownList modalDashboardPartType;
		protected DropDownList modalDashboardPartX;
		protected DropDownList modalDashboardPartY;
		protected CheckBox modalDashboardIncludeNull;
		protected DropDownList modalDashboardLimit;
		protected DropDownList modalDashboardOrderBy;
		protected DropDownList modalDashboardOrderByDirection;

		/// <summary>
		/// Set when the page instance is constructed. It supplies the admin ID that scopes every
		/// dashboard query and the session ID used for the access check.
		/// </summary>
		AppSession appSession = ADOGateway.getAppSession();
		
	    private bool funcSendFeedback { get; set; }

		protected void Page_Load(object sender, EventArgs e) {

			funcSendFeedback = Plugin.checkFuncAccess(1380002, 138, appSession.AppSessionId);
			if (funcSendFeedback)
			{
			    showFeedbackForm.Enabled = true;
				showFeedbackForm.Visible = true;
			}
			else
			{
			    showFeedbackForm.Enabled = false;
				showFeedbackForm.Visible = false;
			}
			
            
			// Only the first request fills the list and renders here; on postbacks each handler
			// calls loadDashboard itself when the view must change.
			if (!IsPostBack) {
				populateActionBarDashboardDdl();
				loadDashboard();
			}
		}

		/// <summary>
		/// Rebinds the list to the current admin's dashboards in ID order. The Delete button shows
		/// only when at least one exists. With no explicit selection, SelectedValue falls back to
		/// the first item, the lowest ID.
		/// </summary>
		protected void populateActionBarDashboardDdl() {
			actionBarDashboardDdl.Items.Clear();
			actionBarDelete.Visible = false;
			DataTable data = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.Dashboard WHERE AdminID = " + appSession.AdminId + " ORDER BY ID ASC");
			if (data != null && data.Rows.Count > 0) {
				actionBarDelete.Visible = true;
				actionBarDashboardDdl.DataSource = data;
				actionBarDashboardDdl.DataTextField = "Name";
				actionBarDashboardDdl.DataValueField = "ID";
				actionBarDashboardDdl.DataBind();
			}
		}

		protected void actionBarDashboardDdl_SelectedIndexChanged(object sender, EventArgs e) {
			loadDashboard();
		}

		protected void actionBarNew_Click(object sender, EventArgs e) {
			modalDashboardName.Text = "";
		}

		protected void actionBarDelete_Click(object sender, EventArgs e) {
			DbParameter[] parms = new DbParameter[] {
				CommonsGateway.CreateParameter("@DashboardID", DbType.Int64, ParameterDirection.Input, actionBarDashboardDdl.SelectedValue)
			};
			// The list is rebound after the delete so the removed dashboard disappears.
			// ClearSelection then leaves the first remaining dashboard as the effective selection,
			// or an empty value when none remain, which makes loadDashboard hide all four slots.
			CommonsGateway.ExecuteScalarIntSProc("solveren.spDashboardDelete", parms);
			populateActionBarDashboardDdl();
			actionBarDashboardDdl.ClearSelection();
			loadDashboard();
		}

		protected void actionBarDashboardNew_Click(object sender, EventArgs e) {
			if (!String.IsNullOrEmpty(modalDashboardName.Text)) {
				DbParameter[] parms = new DbParameter[] {
				CommonsGateway.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, modalDashboardName.Text),
				CommonsGateway.CreateParameter("@AdminID", DbType.Decimal, ParameterDirection.Input, appSession.AdminId),
				CommonsGateway.CreateParameter("@InsertedID", DbType.Int64, ParameterDirection.Output, null)
			};
				CommonsGateway.ExecuteScalarIntSProc("solveren.spDashboardAdd", parms);
				if (parms[2].Value != null) {
					populateActionBarDashboardDdl();
					actionBarDashboardDdl.SelectedIndex = actionBarDashboardDdl.Items.IndexOf(actionBarDashboardDdl.Items.FindByValue(parms[2].Value.ToString()));
					loadDashboard();
				}
			}
		}

		/// <summary>
		/// Resets the part editor for a new part. Y and order-by are emptied rather than just
		/// deselected because their options depend on the X choice, and X is refilled from the item
		/// catalog.
		/// </summary>
		protected void dashPartAdd_Click(object sender, EventArgs e) {
			modalDashboardPartName.Text = "";
			modalDashboardPartType.ClearSelection();
			modalDashboardPartX.ClearSelection();
			modalDashboardPartY.Items.Clear();
			modalDashboardLimit.ClearSelection();
			modalDashboardOrderBy.Items.Clear();
			modalDashboardOrderByDirection.ClearSelection();
			modalDashboardIncludeNull.Checked = false;
			loadDashboardPartXItems();
		}

		/// <summary>
		/// Slots are shown only when a dashboard is selected. A selection that numericId rejects
		/// leaves the slots visible but queries no parts. Each row clears and replaces its slot, so
		/// when two rows share a position the later one wins, and rows with a Position outside 1 to
		/// 4 are ignored. The Update calls refresh the four slot panels on partial postbacks.
		/// </summary>
		protected void loadDashboard() {
			if (!String.IsNullOrEmpty(actionBarDashboardDdl.SelectedValue)) {
				dashboardPartPosition1.Visible = true;
				dashboardPartPosition2.Visible = true;
				dashboardPartPosition3.Visible = true;
				dashboardPartPosition4.Visible = true;
				string dashboardID = numericId(actionBarDashboardDdl.SelectedValue);
				DataTable data = dashboardID == null ? null : ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPart WHERE DashboardID = " + dashboardID);
				if (data != null && data.Rows.Count > 0) {
					foreach (DataRow row in data.Rows) {
						switch (row["Position"].ToString()) {
							case "1":
								dashboardPartPosition1.Controls.Clear();
								dashboardPartPosition1.Controls.Add(loadDashboardPart(row));
								break;
							case "2":
								dashboardPartPosition2.Controls.Clear();
								dashboardPartPosition2.Controls.Add(loadDashboardPart(row));
								break;
							case "3":
								dashboardPartPosition3.Controls.Clear();
								dashboardPartPosition3.Controls.Add(loadDashboardPart(row));
								break;
							case "4":
								dashboardPartPosition4.Controls.Clear();
								dashboardPartPosition4.Controls.Add(loadDashboardPart(row));
								break;
						}
					}
				}
			} else {
				dashboardPartPosition1.Visible = false;
				dashboardPartPosition2.Visible = false;
				dashboardPartPosition3.Visible = false;
				dashboardPartPosition4.Visible = false;
			}
			position1UP.Update();
			position2UP.Update();
			position3UP.Update();
			position4UP.Update();
		}

		/// <summary>
		/// Builds a Panel with a header control carrying the part's ID and Name, then a content
		/// control chosen by the type column. Each content control receives the raw Data string and
		/// the Position. Only pie, line, bar and table have a content control.
		/// </summary>
		protected Panel loadDashboardPart(DataRow partData) {
			
            Panel p = new Panel();
			partHeader head = LoadControl("dashparts/partHeader.ascx") as partHeader;
			head.PartID = partData["ID"].ToString();
			head.Title = partData["Name"].ToString();
			p.Controls.Add(head);
			UserControl content = null;
			switch (partData["type"].ToString()) {
				case "pie":
					content = LoadControl("dashparts/partPieChart.ascx") as partPieChart;
					(content as partPieChart).Data = partData["Data"].ToString();
					(content as partPieChart).Position = partData["Position"].ToString();
					break;
				case "line":
					content = LoadControl("dashparts/partLineChart.ascx") as partLineChart;
					(content as partLineChart).Data = partData["Data"].ToString();
					(content as partLineChart).Position = partData["Position"].ToString();
					break;
				case "bar":
					content = LoadControl("dashparts/partBarChart.ascx") as partBarChart;
					(content as partBarChart).Data = partData["Data"].ToString();
					(content as partBarChart).Position = partData["Position"].ToString();
					break;
				case "table":
					content = LoadControl("dashparts/partTable.ascx") as partTable;
					(content as partTable).Data = partData["Data"].ToString();
					(content as partTable).Position = partData["Position"].ToString();
					break;
			}
			p.Controls.Add(content);
			return p;
		}

		/// <summary>
		/// X determines both dependent lists, so both are rebuilt; a change to Y only affects
		/// order-by.
		/// </summary>
		protected void modalDashboardPartX_SelectedIndexChanged(object sender, EventArgs e) {
			loadDashboardPartYItems();
			loadOrderByItems();
		}

		protected void modalDashboardPartY_SelectedIndexChanged(object sender, EventArgs e) {
			loadOrderByItems();

		}

		/// <summary>
		/// currentDashPartID holds the part the action applies to. The delete matches only a part
		/// on one of the session admin's dashboards. A non-numeric value skips the delete but still
		/// re-renders.
		/// </summary>
		protected void actionBarDashboardPartDelete_Click(object sender, EventArgs e) {
			string partID = numericId(currentDashPartID.Value);
			if (partID != null) {
				ADOGateway.Execute("DELETE FROM solveren.DashboardPart WHERE ID = " + partID + " AND DashboardID IN (SELECT ID FROM solveren.Dashboard WHERE AdminID = " + appSession.AdminId + ")");
			}
			loadDashboard();
		}

		/// <summary>
		/// Loads one part into the modal, scoped to the admin's dashboards. Data is split in the
		/// order actionBarDashboardPartAdd_Click writes it: X, Y, limit, order-by, direction,
		/// include-null. Each dependent list is refilled just before its value is selected, so for
		/// "12|15|…" X selects item 12, Y is rebuilt from X's view and then selects item 15. A
		/// value not found gives IndexOf -1, which clears that list's selection.
		/// </summary>
		protected void actionBarDashboardPartEdit_Click(object sender, EventArgs e) {
			string partID = numericId(currentDashPartID.Value);
			DataTable data = partID == null ? null : ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPart WHERE ID = " + partID + " AND DashboardID IN (SELECT ID FROM solveren.Dashboard WHERE AdminID = " + appSession.AdminId + ")");
			if (data != null && data.Rows.Count == 1) {
				modalDashboardPartPosition.Value = data.Rows[0]["Position"].ToString();
				modalDashboardPartName.Text = data.Rows[0]["Name"].ToString();
				modalDashboardPartType.SelectedIndex = modalDashboardPartType.Items.IndexOf(modalDashboardPartType.Items.FindByValue(data.Rows[0]["Type"].ToString()));
				string[] split = data.Rows[0]["Data"].ToString().Split('|');
				// With fewer than six fields, only position, name and type are filled in.
				if (split.Length >= 6) {
					loadDashboardPartXItems();
					modalDashboardPartX.SelectedIndex = modalDashboardPartX.Items.IndexOf(modalDashboardPartX.Items.FindByValue(split[0]));
					loadDashboardPartYItems();
					modalDashboardPartY.SelectedIndex = modalDashboardPartY.Items.IndexOf(modalDashboardPartY.Items.FindByValue(split[1]));
					modalDashboardLimit.SelectedIndex = modalDashboardLimit.Items.IndexOf(modalDashboardLimit.Items.FindByValue(split[2]));
					loadOrderByItems();
					modalDashboardOrderBy.SelectedIndex = modalDashboardOrderBy.Items.IndexOf(modalDashboardOrderBy.Items.FindByValue(split[3]));
					modalDashboardOrderByDirection.SelectedIndex = modalDashboardOrderByDirection.Items.IndexOf(modalDashboardOrderByDirection.Items.FindByValue(split[4]));
					// The sixth field is written from bool.ToString, giving "True" or "False"; any
					// other text makes Parse throw.
					modalDashboardIncludeNull.Checked = Boolean.Parse(split[5]);
				}
			}
		}

		/// <summary>
		/// Builds X as a flat list with group headings. A heading valued "header" is added the
		/// first time a ViewName appears, before that view's items. The query has no ORDER BY, so
		/// items sit under their own heading only when rows arrive grouped by view. Choosing a
		/// heading fails numericId, which leaves Y and order-by empty.
		/// </summary>
		protected void loadDashboardPartXItems() {
			modalDashboardPartX.Items.Clear();
			modalDashboardPartX.Items.Add(new ListItem("Choose One", "header"));
			DataTable data = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPartItems");
			if (data != null && data.Rows.Count > 0) {

				foreach (DataRow row in data.Rows) {
					if (modalDashboardPartX.Items.FindByText(row["ViewName"].ToString()) == null) {
						ListItem x = new ListItem(row["ViewName"].ToString(), "header");
						modalDashboardPartX.Items.Add(x);
					}
					modalDashboardPartX.Items.Add(new ListItem(row["ItemName"].ToString(), row["ID"].ToString()));
				}
			}
		}

		protected void loadDashboardPartYItems() {
			modalDashboardPartY.Items.Clear();
			string xID = numericId(modalDashboardPartX.SelectedValue);
			// Y offers every item sharing X's ViewValue, X itself included.
			DataTable data = xID == null ? null : ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPartItems WHERE ViewValue IN (SELECT ViewValue FROM solveren.DashboardPartItems WHERE ID = " + xID + ")");
			if (data != null && data.Rows.Count > 0) {

				foreach (DataRow row in data.Rows) {
					modalDashboardPartY.Items.Add(new ListItem(row["ItemName"].ToString(), row["ID"].ToString()));
				}
			}
		}

		/// <summary>
		/// Order-by gets X's ItemValue plus, for Y, both its ItemValue and a COUNT aggregate of it.
		/// For example, a Y whose ItemValue is Status adds "Status" and "COUNT(Status)" after X's
		/// entry.
		/// </summary>
		protected void loadOrderByItems() {
			modalDashboardOrderBy.Items.Clear();
			string xID = numericId(modalDashboardPartX.SelectedValue);
			DataTable data = xID == null ? null : ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPartItems WHERE ID IN (" + xID + ")");
			if (data != null && data.Rows.Count > 0) {

				foreach (DataRow row in data.Rows) {
					modalDashboardOrderBy.Items.Add(new ListItem(row["ItemName"].ToString(), row["ItemValue"].ToString()));
				}
			}
			// Right after Y is refilled, SelectedValue is its first item, so order-by follows that
			// item until the user picks another.
			string yID = numericId(modalDashboardPartY.SelectedValue);
			data = yID == null ? null : ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DashboardPartItems WHERE ID IN (" + yID + ")");
			if (data != null && data.Rows.Count > 0) {

				foreach (DataRow row in data.Rows) {
					modalDashboardOrderBy.Items.Add(new ListItem(row["ItemName"].ToString(), row["ItemValue"].ToString()));
					modalDashboardOrderBy.Items.Add(new ListItem(row["ItemName"].ToString() + "(count)", "COUNT(" + row["ItemValue"].ToString() + ")"));
				}
			}
		}

		/// <summary>
		/// Requires a name. Only pie, line and bar are saved; table or any other type saves nothing
		/// but still re-renders. The fields are joined as X|Y|limit|orderBy|direction|includeNull,
		/// for example "12|15|10|COUNT(Status)|…|False". The position comes from the hidden field,
		/// and the dashboard is the one selected in the action bar.
		/// </summary>
		protected void actionBarDashboardPartAdd_Click(object sender, EventArgs e) {
			if (!String.IsNullOrEmpty(modalDashboardPartName.Text)) {
				String type = modalDashboardPartType.SelectedValue;
				if (type == "pie" || type == "line" || type == "bar") {
					String X = modalDashboardPartX.SelectedValue;
					String Y = modalDashboardPartY.SelectedValue;
					String limit = modalDashboardLimit.SelectedValue;
					String orderBy = modalDashboardOrderBy.SelectedValue;
					String orderByDirection = modalDashboardOrderByDirection.SelectedValue;
					String includeNull = modalDashboardIncludeNull.Checked.ToString();
					String data = X + "|" + Y + "|" + limit + "|" + orderBy + "|" + orderByDirection + "|" + includeNull;
					DbParameter[] parms = new DbParameter[] {
				CommonsGateway.CreateParameter("@DashboardID", DbType.Int64, ParameterDirection.Input, actionBarDashboardDdl.SelectedValue),
				CommonsGateway.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, modalDashboardPartName.Text),
					CommonsGateway.CreateParameter("@Type", DbType.String, 50, ParameterDirection.Input, type),
					CommonsGateway.CreateParameter("@Position", DbType.Int32, ParameterDirection.Input, modalDashboardPartPosition.Value),
					CommonsGateway.CreateParameter("@Data", DbType.String, ParameterDirection.Input, data)
			};
					CommonsGateway.ExecuteScalarIntSProc("solveren.spDashboardPartAdd", parms);
				}
				loadDashboard();
			}
		}

		/// <summary>
		/// Reparses the text as a long and returns it in canonical form, or null for empty,
		/// non-numeric or out-of-range text. For example, " 007" yields "7" and "header" yields
		/// null.
		/// </summary>
		private static string numericId(string value) {
			long id;
			return long.TryParse(value, out id) ? id.ToString() : null;
		}
	}
}
