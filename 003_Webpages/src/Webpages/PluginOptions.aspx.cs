/*
 * Renders and saves the plug-in's options page. On the first GET it reads the installed version
 * from the database, checks approval rows for the service script and the two deployment scripts,
 * and compares the installed version with a version string downloaded over HTTP. It also fills the
 * two settings dropdowns from app settings. Save writes both settings to the web configuration and
 * schedules an application restart, while the other buttons run repair procedures or clear client
 * match data and record an audit entry. Settings and repair controls stay usable only when the
 * session's partition string is "1".
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages
{
    public partial class PluginOptions : System.Web.UI.Page
    {
        /// <summary>
        /// Captured once per page instance, before any handler runs; every handler reads
        /// PartitionStr and AdminId from this one object.
        /// </summary>
        AppSession appSession = ADOGateway.getAppSession();

        /// <summary>
        /// Status checks and dropdown filling run only on the first request, so postbacks keep the
        /// user's unsaved dropdown choices. The partition lock at the end runs on every request,
        /// postbacks included.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Takes the single row that comes first in descending version order; with no
                // matching row the label gets no version text.
                String currentVersion = ADOGateway.ExecuteScalarString("SELECT top 1 version FROM dbo.partnerapp WHERE ref = 'SOLVEREN' order by version desc");

                //populate action bar at top of page
                actionBarVersion.Text = currentVersion;

                //check for service registration
                DataTable serviceScript = ADOGateway.InvokeSimpleQuery("select * from dbo.scriptapproval where ScriptId = 1380000001");
                // One approval row is enough to count the service as registered; a null table
                // counts as unregistered and reveals the repair button.
                if (serviceScript != null && serviceScript.Rows.Count > 0)
                {
                    optionService.Text = "SOLVEREN Plug-in service is registered.";
                }
                else
                {
                    optionService.Text = "SOLVEREN Plug-in service is not registered. ERA server sync will not run on scheduled interval! Press the \"Repair Service\" button to fix this issue. Note: Once the button is clicked it may take several minutes before the Kaseya VSA server repairs the service.";
                    optionRepairService.Visible = true;
                }

                // check for script registration
                DataTable deploymentScripts = ADOGateway.InvokeSimpleQuery("select * from dbo.scriptapproval where ScriptId = 1380000002 OR ScriptId = 1380000003");
                // Counts as registered only when exactly two rows return, one per script ID. The
                // repair button is shown in both branches, so on a first load it is always
                // visible.
                if (deploymentScripts != null && deploymentScripts.Rows.Count == 2)
                {
                    optionDeploymentScripts.Text = "SOLVEREN deployment scripts are registered. If deployment isn't working, please press the \"Repair Scripts\" button. Note: Once the button is clicked it may take several minutes before the Kaseya VSA server repairs the service.";
                    optionRepairDeploymentScripts.Visible = true;
                }
                else
                {
                    optionDeploymentScripts.Text = "SOLVEREN deployment scripts are not registered. Plug-in will be unable to fulfill SOLVEREN Deployment tasks! Press the \"Repair Scripts\" button to fix this issue. Note: Once the button is clicked it may take several minutes before the Kaseya VSA server repairs the service.";
                    optionRepairDeploymentScripts.Visible = true;
                }
                
                //check for the latest published version.
                String latestVersion = getLatestVersion();
                Version latest;
                // An empty download or text that Version.TryParse rejects leaves the notice blank.
                // Versions compare component by component: latest "2.1.10" against current "2.1.9"
                // is newer, so the notice appears.
                if (latestVersion != "" && Version.TryParse(latestVersion, out latest))
                {
                    Version current = new Version(currentVersion);
                    if (latest > current)
                    {
                        actionBarCurrentVersion.Text = "Latest public version (" + latestVersion + ") is available!";
                    }
                }

                //populate debug mode setting
                if (System.Web.Configuration.WebConfigurationManager.AppSettings["SOLVERENDebugMode"] != null)
                {
                    // When the stored value matches no item, FindByValue returns null and IndexOf
                    // gives -1, which clears the selection instead of throwing.
                    optionDebugMode.SelectedIndex = optionDebugMode.Items.IndexOf(optionDebugMode.Items.FindByValue(System.Web.Configuration.WebConfigurationManager.AppSettings["SOLVERENDebugMode"]));
                }
                else
                { 
                    //default to first option
                    optionDebugMode.SelectedIndex = 0;
                }

                //populate cleanup setting
                if (System.Web.Configuration.WebConfigurationManager.AppSettings["SOLVERENCleanupData"] != null)
                {
                    optionCleanup.SelectedIndex = optionCleanup.Items.IndexOf(optionCleanup.Items.FindByValue(System.Web.Configuration.WebConfigurationManager.AppSettings["SOLVERENCleanupData"]));
                }
                else
                { 
                    //default to first option
                    optionCleanup.SelectedIndex = 0;
                }

            }
            // disable changing settings if partition1 is not logged in.
            if (appSession.PartitionStr != "1")
            {
                // Other partitions see the settings read-only; repeating this on every postback
                // keeps the controls locked.
                optionDebugMode.Enabled = false;
                optionCleanup.Enabled = false;
                optionRepairDeploymentScripts.Enabled = false;
                optionRepairService.Enabled = false;

            }
        }

        /// <summary>
        /// Acts only for partition "1"; for any other partition the click changes nothing and
        /// writes no audit entry.
        /// </summary>
        protected void actionBarSave_Click(object sender, EventArgs e)
        {
            if (appSession.PartitionStr == "1")
            {
                actionBarLabel.Text = "Changes saved successfully";
                // The button stays hidden until optionChanged_SelectedIndexChanged shows it again.
                actionBarSave.Visible = false;

                // Opens the configuration of the plug-in's own sub-folder under the application
                // path, not the root configuration.
                System.Configuration.Configuration config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration(System.Web.HttpContext.Current.Request.ApplicationPath + "/SOLVEREN/");
                // Remove comes before Add because KeyValueConfigurationCollection.Add appends to
                // an existing key: a stored "1" followed by Add("0") would become "1,0".
                config.AppSettings.Settings.Remove("SOLVERENDebugMode");
                config.AppSettings.Settings.Add("SOLVERENDebugMode", optionDebugMode.SelectedValue);
                config.AppSettings.Settings.Remove("SOLVERENCleanupData");
                config.AppSettings.Settings.Add("SOLVERENCleanupData", optionCleanup.SelectedValue);
                config.Save();
                // IIS restarts the application for a changed web.config; Mono's host stops watching it after a Save: restart once this answer is out
                System.Threading.Tasks.Task.Delay(2000).ContinueWith(t => System.Web.HttpRuntime.UnloadAppDomain());

                // log plug-in options change
                Plugin.writeAuditLog(appSession.AdminId.ToString(), "Plug-in options modified.");
            }
        }

        /// <summary>
        /// Any selection change clears the last status text and brings back the save button that a
        /// previous save hid.
        /// </summary>
        protected void optionChanged_SelectedIndexChanged(object sender, EventArgs e)
        {
            //clear status label
            actionBarLabel.Text = "";

            //show save button
            actionBarSave.Visible = true;
        }

        /// <summary>
        /// Partition "1" empties the whole table, so every client returns to unchecked. Any other
        /// partition deletes only rows whose agents belong to its numeric partition id.
        /// </summary>
        protected void resetMatchesSubmit_Click(object sender, EventArgs e)
        {
            if(appSession.PartitionStr == "1")
            {
                //truncate client metadata table - this will reset all data to "not checked" for all clients
                ADOGateway.Execute("TRUNCATE TABLE solveren.ClientMetaData");

                //log event
                Plugin.writeAuditLog(appSession.AdminId.ToString(), "Client Match Data Reset for ALL CLIENTS.");
            }
            else
            {
                long partitionId;
                // A partition string that is not a number skips the delete and the audit entry.
                // Only the parsed number is placed into the SQL text.
                if (long.TryParse(appSession.PartitionStr, out partitionId))
                {
                    //delete client metadata table for agents in the partition 
                    ADOGateway.Execute("DELETE FROM solveren.ClientMetaData WHERE agentGuid IN (SELECT agentGuid FROM dbo.machNameTab WHERE partitionId = " + partitionId + ")");
 
                    //log event
                    Plugin.writeAuditLog(appSession.AdminId.ToString(), "Client Match Data Reset for partition " + appSession.PartitionStr);
                }
            }

        }

        /// <summary>
        /// Returns the text after the colon in a "label:version" reply, so "ver:2.1.5" gives
        /// "2.1.5". Two or more colons give "". A reply with no colon is returned whole and left
        /// for the caller's TryParse to judge.
        /// </summary>
        String getLatestVersion()
        {
            String fullversion = "";

            String ver_url = @"http://updates.example/RMM/Kaseya/Resources/";
            try
            {
                using (WebClient client = new WebClient())
                {
                    // ASCII decoding turns each byte above 127 into '?', so non-ASCII text cannot
                    // reach the version parser intact.
                    fullversion = System.Text.Encoding.ASCII.GetString(client.DownloadData(ver_url));
                    if (fullversion.Contains(':'))
                    {
                        String[] splitversion = fullversion.Split(':');
                        if (splitversion.Length == 2)
                        {
                            fullversion = splitversion[1];
                        }
                        else
                        {
                            fullversion = "";
                        }

                    }
                    client.Dispose();
                }
            }
            catch
            {
                /* doesn't matter much. We just weren't able to get the version */
            }

            // A failed download returns "", which Page_Load treats as no version available.
            return fullversion;
        }

        /// <summary>
        /// A failure message goes to the plug-in log, not to the page, and no audit entry is
        /// written in that case.
        /// </summary>
        protected void optionRepairService_Click(object sender, EventArgs e)
        {
            try
            {
                ADOGateway.Execute("EXEC solveren.spRepairServices");

                // log plug-in options change
                Plugin.writeAuditLog(appSession.AdminId.ToString(), "SOLVEREN Services Repaired.");
            }
            catch(Exception ex)
            { Plugin.writeLog(ex.Message, true); }
        }

        /// <summary>
        /// On success a startup script is registered through the ScriptManager, so the alert shows
        /// even after a partial postback. On failure the error is only logged.
        /// </summary>
        protected void optionRepairDeploymentScripts_Click(object sender, EventArgs e)
        {
            try
            {
                ADOGateway.Execute("EXEC solveren.spRepairDeploymentScripts");

                // log plug-in options change
                Plugin.writeAuditLog(appSession.AdminId.ToString(), "SOLVEREN Deployment Scripts Repaired.");

                // pop up a notice
                System.Web.UI.ScriptManager.RegisterStartupScript(this, typeof(System.Web.UI.Page), "ScriptRepair", "alert('Repairing deployment scripts. Please wait a few moments and try deploying again.');", true);
            }
            catch (Exception ex)
            { Plugin.writeLog(ex.Message, true); }
        }
    }
}
