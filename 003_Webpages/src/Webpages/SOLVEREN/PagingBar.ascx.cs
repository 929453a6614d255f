/*
 * Paging bar shared by several list views, selected by viewType. It reads that view's DataTable
 * from session and fills the go-to list with one entry per page. The page size comes from
 * Common.DataPaging, falling back to 10. The current page is kept as a row index in
 * Session["pagingStartIndex"], which all views share. The lists are only built on the first
 * request; each handler records its change and redirects to the same URL, so the next Page_Load
 * rebuilds the lists from the stored values.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class PagingBar : UserControl
	{
		/// <summary>
		/// Only "endpoint", "threat", "scan" and "task" load a table; any other value leaves the
		/// count at 0.
		/// </summary>
		public string viewType { get; set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			// Seeds the shared start index at row 0 the first time any paging bar loads in the
			// session.
			if (Session["pagingStartIndex"] == null)
			{
				Session.Add("pagingStartIndex", 0);
			}

			int showCount = 10;
			if (!Int32.TryParse(Common.DataPaging.getPageSize(), out showCount))
			{
				showCount = 10;
			}

			// On postbacks the lists keep the items restored from the previous render instead of
			// being rebuilt.
			if (!IsPostBack)
			{
				DataTable dt = null;
				pagingCount.Text = "0";
				switch (viewType)
				{
					case "endpoint":
						pagingCountLabel.InnerText = "Machines:";
						if (Session["endpointData"] != null) { dt = (DataTable)Session["endpointData"]; }
						break;
					case "threat":
						pagingCountLabel.InnerText = "Threats:";
						if (Session["threatData"] != null) { dt = (DataTable)Session["threatData"]; }
						break;
					case "scan":
						pagingCountLabel.InnerText = "Scans:";
						// Casting a missing session value yields null, which the dt != null check
						// below handles.
						dt = (DataTable)Session["scanData"];
						break;
					case "task":
						pagingCountLabel.InnerText = "Tasks:";
						dt = (DataTable)Session["taskData"];
						break;
				}

				if (dt != null)
				{
					setPagingValues(dt, showCount);
					pagingShow.SelectedValue = showCount.ToString();
					pagingCount.Text = dt.Rows.Count.ToString();
				}
			}
		}

		/// <summary>
		/// Rebuilds the go-to list with one item per page. Each item's value is the row index where
		/// the page starts, and its text is a column value from that row.
		/// </summary>
		private void setPagingValues(DataTable Table, int numRows)
		{
			int startPos;

			if (Session["pagingStartIndex"] != null)
			{
				if (!Int32.TryParse(Session["pagingStartIndex"].ToString(), out startPos))
				{
					startPos = 0;
				}
			}
			else
			{
				startPos = 0;
			}

			string columnToUse = "";
			switch (viewType)
			{
				case "endpoint":
					columnToUse = "MachineId";
					break;
				case "threat":
					columnToUse = "date_occurred_local";
					break;
				case "scan":
					columnToUse = "date_occurred_local";
					break;
				case "task":
					columnToUse = "client_state_date_local";
					break;
			}

			// A session sort column replaces the view's default label column, but only if the
			// table actually has that column.
			if (Session["sortColumn"] != null)
			{
				if (Table.Columns.Contains(Session["sortColumn"].ToString()))
				{
					columnToUse = Session["sortColumn"].ToString();
				}
			}

			pagingGoTo.Items.Clear();
			foreach (DataRow dr in Table.Rows)
			{
				// With numRows 10 and 25 rows, the rows at indices 0, 10 and 20 start pages and
				// give three items.
				if ((Table.Rows.IndexOf(dr) % numRows) == 0)
				{
					pagingGoTo.Items.Add(new ListItem { Text = dr[columnToUse].ToString(), Value = Table.Rows.IndexOf(dr).ToString() });
					// If the stored start index is not a multiple of numRows, no item matches and
					// the list keeps its default first selection.
					if (Table.Rows.IndexOf(dr).ToString() == startPos.ToString())
					{
						pagingGoTo.SelectedValue = startPos.ToString();
					}
				}
			}
		}

		protected void pagingShow_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The stored start index is not reset, so after the reload it is only reselected if it
			// is a multiple of the new size.
			Common.DataPaging.setPageSize(pagingShow.SelectedValue);
			Response.Redirect(Request.RawUrl);
		}

		/// <summary>
		/// Stores the start index of the chosen page and reloads so that the view and this bar
		/// rebuild at that position.
		/// </summary>
		protected void pagingGoTo_SelectedIndexChanged(object sender, EventArgs e)
		{
			DataTable Table = null;
			switch (viewType)
			{
				case "endpoint":
					if (Session["endpointData"] != null) { Table = (DataTable)Session["endpointData"]; }
					break;
				case "threat":
					if (Session["threatData"] != null) { Table = (DataTable)Session["threatData"]; }
					break;
				case "scan":
					if (Session["scanData"] != null) { Table = (DataTable)Session["scanData"]; }
					break;
				case "task":
					if (Session["taskData"] != null) { Table = (DataTable)Session["taskData"]; }
					break;
			}

			int startIndex;
			if (!Int32.TryParse(pagingGoTo.SelectedValue, out startIndex))
			{
				startIndex = 0;
			}

			int numRows;
			if (!Int32.TryParse(pagingShow.SelectedValue, out numRows))
			{
				numRows = 10;
			}

			// setPagingValues clears and refills the items, so the chosen index is reselected
			// after it.
			if (Table != null) { setPagingValues(Table, numRows); }
			Session["pagingStartIndex"] = startIndex;
			pagingGoTo.SelectedValue = startIndex.ToString();

			Response.Redirect(Request.RawUrl);
		}

		protected void pagingButtonBack_Click(object sender, EventArgs e)
		{
			DataTable Table = null;
			switch (viewType)
			{
				case "endpoint":
					if (Session["endpointData"] != null) { Table = (DataTable)Session["endpointData"]; }
					break;
				case "threat":
					if (Session["threatData"] != null) { Table = (DataTable)Session["threatData"]; }
					break;
				case "scan":
					if (Session["scanData"] != null) { Table = (DataTable)Session["scanData"]; }
					break;
				case "task":
					if (Session["taskData"] != null) { Table = (DataTable)Session["taskData"]; }
					break;
			}

			// Moving back stops at the first item; with items 0, 10 and 20 and "10" selected, this
			// selects "0" and stores 0.
			if ((pagingGoTo.SelectedIndex - 1) >= 0)
			{
				pagingGoTo.SelectedIndex -= 1;
			}

			int startIndex;
			if (!Int32.TryParse(pagingGoTo.SelectedValue, out startIndex))
			{
				startIndex = 0;
			}

			int numRows;
			if (!Int32.TryParse(pagingShow.SelectedValue, out numRows))
			{
				numRows = 10;
			}

			if (Table != null) { setPagingValues(Table, numRows); }
			Session["pagingStartIndex"] = startIndex;
			pagingGoTo.SelectedValue = startIndex.ToString();

			Response.Redirect(Request.RawUrl);
		}

		protected void pagingButtonNext_Click(object sender, EventArgs e)
		{
			DataTable Table = null;
			switch (viewType)
			{
				case "endpoint":
					if (Session["endpointData"] != null) { Table = (DataTable)Session["endpointData"]; }
					break;
				case "threat":
					if (Session["threatData"] != null) { Table = (DataTable)Session["threatData"]; }
					break;
				case "scan":
					if (Session["scanData"] != null) { Table = (DataTable)Session["scanData"]; }
					break;
				case "task":
					if (Session["taskData"] != null) { Table = (DataTable)Session["taskData"]; }
					break;
			}

			// Moving forward stops at the last item, so clicking Next on the final page stores the
			// same start index again.
			if ((pagingGoTo.SelectedIndex + 1) < pagingGoTo.Items.Count)
			{
				pagingGoTo.SelectedIndex += 1;
			}

			int startIndex;
			if (!Int32.TryParse(pagingGoTo.SelectedValue, out startIndex))
			{
				startIndex = 0;
			}

			int numRows;
			if (!Int32.TryParse(pagingShow.SelectedValue, out numRows))
			{
				numRows = 10;
			}

			if (Table != null) { setPagingValues(Table, numRows); }
			Session["pagingStartIndex"] = startIndex;
			pagingGoTo.SelectedValue = startIndex.ToString();

			Response.Redirect(Request.RawUrl);
		}
	}
}
