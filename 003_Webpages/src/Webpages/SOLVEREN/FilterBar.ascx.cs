/*
 * Shows the machine ID, machine group and view filters and stores any change for both the admin
 * and the current session. The first GET fills the view and group lists and the ID box from the
 * session. Each handler writes the new value into adminMachFil by AdminId and into appSession by
 * AppSessionId, then clears the cached list timestamps and paging through reloadLists. It finally
 * redirects to the same URL, so the page loads again as a fresh GET.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using Kaseya.Model.Session;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class FilterBar : UserControl
    {
        private AppSession appSession = ADOGateway.getAppSession();

        protected TextBox filterMachineID;
        protected Button filterMachineIDButton;
        protected DropDownList filterMachineGroup;
        protected DropDownList filterView;
        protected Button filterViewReset;

        protected void Page_Load(Object sender, EventArgs e)
        {
            // The lists are filled only on the first request; postbacks keep their items and
            // selection through view state.
            if (!IsPostBack)
            {
                foreach (KeyValuePair<String, String> r in KaseyaFiltering.getKaseyaFilterViews())
                {
                    filterView.Items.Add(new ListItem() { Text = r.Value, Value = r.Key});
                    // Selects the entry matching the session's current view; with no match, the
                    // first entry stays selected.
                    if (appSession.ViewId.ToString() == r.Key)
                        filterView.SelectedValue = r.Key;
                }

                foreach (String g in KaseyaFiltering.getKaseyaFilterGroups(true))
                {
                    filterMachineGroup.Items.Add(g);
                    if (appSession.GroupFilter == g)
                        filterMachineGroup.SelectedValue = g;
                }

                filterMachineID.Text = appSession.MachineFilter;
            }

        }

        // each list (Endpoint, Threat, Scan, Task) reloads its cached table when its own LastRefresh key is gone, and
        // starts at its first page
        private void reloadLists()
        {
            // Removes endpointLastRefresh, threatLastRefresh, scanLastRefresh and taskLastRefresh.
            foreach (string list in new[] { "endpoint", "threat", "scan", "task" })
                Session.Remove(list + "LastRefresh");
            Session.Remove("pagingStartIndex");
        }

        protected void filterMachineIDButton_Click(object sender, EventArgs e)
        {
            // Asterisks at the ends are stripped before surrounding spaces, then quotes are
            // doubled; e.g. *pc01* is stored as pc01 and a'b as a''b.
            String filterTerm = filterMachineID.Text.Trim('*').Trim().Replace("'", "''");

            // Both tables get the same value, so the admin's saved filter and the live session
            // agree.
            ADOGateway.Execute("UPDATE adminMachFil SET machineIdFil='" + filterTerm + "' WHERE adminId=" + appSession.AdminId);
            ADOGateway.Execute("UPDATE appSession SET machineIdFil='" + filterTerm + "' WHERE appSessionId=" + appSession.AppSessionId);

            reloadLists();
            // Redirecting to the same URL turns the postback into a GET, so Page_Load's
            // first-request branch fills the controls again.
            Response.Redirect(Request.RawUrl);
        }

        protected void filterMachineGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stores the selected group text with its quotes doubled, using the same two-table
            // write as the machine ID filter.
            String groupTerm = filterMachineGroup.SelectedValue.Replace("'", "''");

            ADOGateway.Execute("UPDATE adminMachFil SET groupIdFil='" + groupTerm + "' WHERE adminId=" + appSession.AdminId);
            ADOGateway.Execute("UPDATE appSession SET groupIdFil='" + groupTerm + "' WHERE appSessionId=" + appSession.AppSessionId);

            reloadLists();
            Response.Redirect(Request.RawUrl);
        }

        protected void filterView_SelectedIndexChanged(object sender, EventArgs e)
        {
            String viewTerm = filterView.SelectedValue.Replace("'", "''");

            ADOGateway.Execute("UPDATE adminMachFil SET activeViewId='" + viewTerm + "' WHERE adminId=" + appSession.AdminId);
            ADOGateway.Execute("UPDATE appSession SET activeViewId='" + viewTerm + "' WHERE appSessionId=" + appSession.AppSessionId);

            reloadLists();
            Response.Redirect(Request.RawUrl);
        }

        protected void filterViewReset_Click(object sender, EventArgs e)
        {
            // Reset clears the group and machine filters to empty strings and sets the view to 0
            // in both tables.
            ADOGateway.Execute("UPDATE adminMachFil SET groupIdFil='', machineIdFil='',activeViewId=0 WHERE adminId=" + appSession.AdminId);
            ADOGateway.Execute("UPDATE appSession SET groupIdFil='', machineIdFil='',activeViewId=0 WHERE appSessionId=" + appSession.AppSessionId);

            reloadLists();
            Response.Redirect(Request.RawUrl);
        }
    }
}
