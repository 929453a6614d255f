/*
 * Lists the ERA server rows of the current partition in a grid and lets the user add, edit, delete
 * and test them through a modal wizard. Page_Load runs first on every request, setting the four
 * permission flags and rebinding the grid, so each click handler sees those flags already set.
 * Selecting a grid row posts through loadProperties_Click, which stores the chosen server id in
 * Session["erasIdCurrent"]. The edit and delete handlers read that id, so a row must be selected
 * first. The wizard's hidden server id is 0 after New and the row's ID after Edit, and Finish
 * sends it with the other fields to one stored procedure.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class ERAS : System.Web.UI.Page
	{
		/// <summary>
		/// Its PartitionStr scopes the grid query, the edit lookup and both stored-procedure calls
		/// to the user's partition, and its AppSessionId feeds the permission checks.
		/// </summary>
		AppSession appSession = ADOGateway.getAppSession();

		/// <summary>
		/// Permission flags are reset at the start of each Page_Load and read by handlers that run
		/// later in the same request to decide which action buttons to show.
		/// </summary>
		private bool funcNew { get; set; }
		private bool funcEdit { get; set; }
		private bool funcDelete { get; set; }
		private bool funcRefreshData { get; set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			funcNew = Plugin.checkFuncAccess(1380302, 138, appSession.AppSessionId);
			funcEdit = Plugin.checkFuncAccess(1380303, 138, appSession.AppSessionId);
			funcDelete = Plugin.checkFuncAccess(1380304, 138, appSession.AppSessionId);
			funcRefreshData = Plugin.checkFuncAccess(1380001, 138, appSession.AppSessionId);

			// Only New is enabled here; loadProperties_Click shows Edit and Delete once a row is
			// selected.
			if (funcNew)
			{
				actionBarNew.Enabled = true;
				actionBarNew.Visible = true;
			}

			DataTable erasData = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE PartitionId = '" + appSession.PartitionStr + "'");
			// With no rows the grid is left unbound and the Refresh button is not made visible.
			if (erasData.Rows.Count > 0)
			{
				if (funcRefreshData)
				{
					actionBarRefresh.Visible = true;
					actionBarRefresh.Enabled = true;
				}

				dataGrid.DataSource = erasData;
				dataGrid.DataBind();
				// This makes the header render inside a thead element, and it has to follow
				// DataBind, which creates HeaderRow.
				dataGrid.HeaderRow.TableSection = TableRowSection.TableHeader;
			}
		}

		/// <summary>
		/// Saves the wizard for both new and edited servers. The password is encrypted with
		/// Crypto.encryptString before it is sent, and actionBarEdit_Click reverses this with
		/// decryptString using the same key argument.
		/// </summary>
		protected void modalWizardFinish_Click(object sender, EventArgs e)
		{
			System.Data.Common.DbParameter[] dbParams = {
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@ID", DbType.Int32, ParameterDirection.Input, modalWizardServerID.Text),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Name", DbType.String, 500, ParameterDirection.Input, modalWizardName.Text),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Address", DbType.String, 255, ParameterDirection.Input, modalWizardAddress.Text),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Port", DbType.Int32, ParameterDirection.Input, modalWizardPort.Text),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Username", DbType.String, 255, ParameterDirection.Input, modalWizardUsername.Text),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Password", DbType.String, 500, ParameterDirection.Input, Crypto.encryptString(modalWizardPassword.Text, "XXXXXXXX")),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@RefreshInterval", DbType.Int32, ParameterDirection.Input, modalWizardRefreshInterval.SelectedValue),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Version", DbType.Int32, ParameterDirection.Input, modalWizardERAVersion.SelectedValue),
				Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@PartitionId", DbType.String, 26, ParameterDirection.Input, appSession.PartitionStr)
			};

			// The procedure's return value is not used; the audit entry, stats call and redirect
			// only run if this call does not throw.
			Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("solveren.spERAServerAdd", dbParams);

			Plugin.writeAuditLog(appSession.AdminId.ToString(), "ERA Server (" + modalWizardName.Text + ") added/modified.");
			Plugin.sendStats();
			
			// Redirecting to the same URL reloads the page with a plain request, so Page_Load
			// rebinds the grid with the saved row.
			Response.Redirect(Request.RawUrl);
		}

		/// <summary>
		/// Tests the typed settings without saving, passing the password as entered rather than
		/// encrypted. "OK" means success, and any other returned string is shown as the error text.
		/// </summary>
		protected void modalWizardTestConnection_Click(object sender, EventArgs e)
		{
			string result = Plugin.testConnection(
				modalWizardAddress.Text,
				modalWizardPort.Text,
				modalWizardUsername.Text,
				modalWizardPassword.Text,
				modalWizardERAVersion.SelectedValue
			);

			if(result == "OK")
			{
				modalWizardTestConnectionResult.Text = "Connection test successful!";
			}
			else
			{
				modalWizardTestConnectionResult.Text = result;
			}
		}

		protected void actionBarRefresh_Click(object sender, EventArgs e)
		{
			// Session.Abandon discards this user's session values, such as erasIdCurrent, and the
			// redirect then reloads the page against the refreshed data.
			Plugin.refreshData(true);
			Session.Abandon();
			Plugin.writeAuditLog(appSession.AdminId.ToString(), "Refresh Data triggered.");
			Response.Redirect(Request.RawUrl);
		}

		/// <summary>
		/// Resets the wizard like actionBarNew_Click, except that the second refresh interval is
		/// selected and the server id is left untouched. It then fills the wizard from the row
		/// whose id loadProperties_Click stored.
		/// </summary>
		protected void actionBarEdit_Click(object sender, EventArgs e)
		{
			modalWizardName.Enabled = true;
			modalWizardName.Text = "";
			modalWizardERAVersion.ClearSelection();
			modalWizardAddress.Text = "";
			modalWizardPort.Text = "2223";
			modalWizardUsername.Text = "";
			modalWizardPassword.Text = "";
			modalWizardRefreshInterval.SelectedIndex = 1;
			modalWizardTestConnectionResult.Text = "";

			long ID = 0;

			// Proceeds only when the stored id is a non-empty number, and fills the form only when
			// exactly one row in this partition matches.
			if ((!String.IsNullOrEmpty(Session["erasIdCurrent"].ToString()))
				&& (Int64.TryParse(Session["erasIdCurrent"].ToString(), out ID)))
			{
				DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE ID = " + ID + " and PartitionID = '" + appSession.PartitionStr + "'");
				if(dt.Rows.Count == 1)
				{
					modalWizardServerID.Text = dt.Rows[0]["ID"].ToString();
					modalWizardName.Text = dt.Rows[0]["Name"].ToString();
					// The name is locked while editing, so Finish resubmits the stored name.
					modalWizardName.Enabled = false;
					// If the stored version has no matching item, FindByValue returns null,
					// IndexOf gives -1, and SelectedIndex -1 clears the selection; the same
					// applies to the refresh interval below.
					modalWizardERAVersion.SelectedIndex = modalWizardERAVersion.Items.IndexOf(modalWizardERAVersion.Items.FindByValue(dt.Rows[0]["Version"].ToString()));
					modalWizardAddress.Text = dt.Rows[0]["Address"].ToString();
					modalWizardPort.Text = dt.Rows[0]["Port"].ToString();
					modalWizardUsername.Text = dt.Rows[0]["Username"].ToString();
					modalWizardPassword.Text = Crypto.decryptString(dt.Rows[0]["Password"].ToString(), "XXXXXXXX");
					modalWizardRefreshInterval.SelectedIndex = modalWizardRefreshInterval.Items.IndexOf(modalWizardRefreshInterval.Items.FindByValue(dt.Rows[0]["RefreshInterval"].ToString()));
				}
			}
		}

		protected void actionBarDelete_Click(object sender, EventArgs e)
		{
			long ID = 0;

			if ((!String.IsNullOrEmpty(Session["erasIdCurrent"].ToString()))
				&& (Int64.TryParse(Session["erasIdCurrent"].ToString(), out ID))
				&& (ID > 0))
			{
				// The name is read before the row is deleted so that the audit entry can still
				// name the server.
				string name = ADOGateway.ExecuteScalarString("SELECT TOP 1 Name FROM solveren.ERAServer WHERE ID = " + ID);

				System.Data.Common.DbParameter[] dbParams = {
					Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@EraID", DbType.Int64, ParameterDirection.Input, ID),
					Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@PartitionId", DbType.String, 26, ParameterDirection.Input, appSession.PartitionStr)
				};

				try
				{
					Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteScalarIntSProc("solveren.spERAServerDelete", dbParams);

					Plugin.writeAuditLog(appSession.AdminId.ToString(), "ERA Server (" + name + ") deleted.");
				}
				catch (Exception ex)
				{
					// On failure, returning skips the redirect so this response, which carries the
					// registered alert script, reaches the browser.
					Plugin.writeLog("Exception while deleting ERA server: " + ex.Message + " " + ex.StackTrace, true);
					ScriptManager.RegisterStartupScript(this, typeof(Page), "deleteFailed", "alert('The ERA server could not be deleted.');", true);
					return;
				}

				Response.Redirect(Request.RawUrl);
			}
		}

		/// <summary>
		/// Id 0 marks the wizard as a new server for modalWizardFinish_Click. Port 2223 matches the
		/// default used for any version other than "5".
		/// </summary>
		protected void actionBarNew_Click(object sender, EventArgs e)
		{
			modalWizardServerID.Text = "0";
			modalWizardName.Enabled = true;
			modalWizardName.Text = "";
			modalWizardERAVersion.ClearSelection();
			modalWizardAddress.Text = "";
			modalWizardPort.Text = "2223";
			modalWizardUsername.Text = "";
			modalWizardPassword.Text = "";
			modalWizardRefreshInterval.SelectedIndex = 0;
			modalWizardTestConnectionResult.Text = "";
		}

		protected void modalWizardERAVersion_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Version "5" switches to port 2226 and any other value to 2223, overwriting a port
			// typed before the version changed.
			if(modalWizardERAVersion.SelectedValue == "5")
			{
				modalWizardPort.Text = "2226";
			}
			else
			{
				modalWizardPort.Text = "2223";
			}
		}

		protected void loadProperties_Click(object sender, EventArgs e)
		{
			// Edit and Delete are hidden first so that they only reappear for a selected row and a
			// granted permission.
			actionBarEdit.Enabled = false;
			actionBarEdit.Visible = false;
			actionBarDelete.Enabled = false;
			actionBarDelete.Visible = false;

			// Entries are comma-separated and the id is the part before the first '|', so
			// "17|a,22|b" yields "17". Split always returns at least one element, so an empty
			// field stores an empty id, which the edit and delete handlers reject.
			string[] selected = selectedRows.Value.Split(',');
			if (selected.Length > 0)
			{
				string eraServerID = selected[0].Split('|')[0];
				Session.Add("erasIdCurrent", eraServerID);

				if (funcEdit)
				{
					actionBarEdit.Enabled = true;
					actionBarEdit.Visible = true;
				}
				if (funcDelete)
				{
					actionBarDelete.Enabled = true;
					actionBarDelete.Visible = true;
				}

				// The placeholder is cleared so that only one properties control shows, and Update
				// pushes the new content to that update panel.
				ERASProperties eraserverprop = (ERASProperties)(LoadControl("ERASProperties.ascx"));
				eraserverprop.ERAServerID = eraServerID;
				plDataProperties.Controls.Clear();
				plDataProperties.Controls.Add(eraserverprop);
				upDataProperties.Update();
			}
		}
	}
}
