/*
 * Creates or edits an ERA v6 policy, driven by the session keys "pe_action" ("new" or "edit"),
 * "pe_policyID" and "pe_serverID". Page_Load prepares the config editor and the priority list on
 * first load, then on every request hosts the PolicyEditorERAv6 user control, passing the policy
 * ID when editing. Saving reads the name, the priority and two hidden fields holding the policy
 * data and product, calls the common add or edit routine, records the priority, writes an audit
 * entry, clears the session keys and returns to Policy.aspx; cancelling just clears the keys and
 * returns.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Kaseya.DataAccess.ADO;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using EraApiWrapper;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public partial class PolicyEditorERAv61 : System.Web.UI.Page
    {
        AppSession appSession = ADOGateway.getAppSession();

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                //prepare configeditor
                try
                {
                    // The ERA server for "pe_serverID" is opened around editor setup; a missing
                    // key or any failure logs the exception, shows an error and returns before the
                    // priority list is filled and the editor control is added.
                    using (eraServer server = new eraServer(Session["pe_serverID"].ToString()))
                    {
                        G2_Server.Policy.initConfigEditor(HttpRuntime.AppDomainAppPath + "SOLVEREN\\");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.writeLog(ex.Message + " " + ex.StackTrace, false);
                    policyEditMessages.Text = "Error loading policy editor.";
                    return;
                }

                //clear dropdowns 
                policyEditPolicyPriority.Items.Clear();

                //populate the list of policy priorities (1-99)
                for (int i = 1; i < 100; i++)
                {
                    // Items 1 through 99 use the number as both text and value, so a stored
                    // priority is later found by its text.
                    policyEditPolicyPriority.Items.Add(new ListItem(i.ToString(), i.ToString()));
                }
            }

            // Loaded and added on every request, not only the first, because dynamically added
            // controls are not recreated on postback unless the page adds them again.
            PolicyEditorERAv6 policyEditor = LoadControl("PolicyEditorERAv6.ascx") as PolicyEditorERAv6;
            if (Session["pe_action"] != null && Session["pe_action"].ToString() == "new")
            {
                policyEditPageHeader.Text = "New Policy";
                ERAv6PolicyEditor.Controls.Add(policyEditor);
            }
            else if (Session["pe_policyID"] != null && Session["pe_action"] != null && Session["pe_action"].ToString() == "edit")
            {
                policyEditPageHeader.Text = "Edit Policy";
                long policyId;
                System.Data.DataTable dt = null;
                if (long.TryParse(Session["pe_policyID"].ToString(), out policyId))
                {
                    string sql_query = "SELECT [Name], [priority] FROM solveren.PolicyData WHERE [ID] = " + policyId;
                    dt = ADOGateway.InvokeSimpleQuery(sql_query);
                }
                if (dt != null && dt.Rows.Count == 1)
                {
                    // Name and priority are filled only on first load so a postback keeps what the
                    // user typed or chose.
                    if (!IsPostBack)
                    {
                        policyEditPolicyName.Text = dt.Rows[0]["Name"].ToString();
                        if (!String.IsNullOrEmpty(dt.Rows[0]["priority"].ToString()))
                        {
                            policyEditPolicyPriority.Items.FindByText(dt.Rows[0]["priority"].ToString()).Selected = true;
                        }
                    }
                    // Set before the control is added, since the control reads policyID in its own
                    // Page_Load.
                    policyEditor.policyID = Session["pe_policyID"].ToString();
                    ERAv6PolicyEditor.Controls.Add(policyEditor);
                }
                else
                {
                    policyEditMessages.Text = "Error loading policy editor.";
                }
            }
            else
            {
                policyEditMessages.Text = "Error loading policy editor.";
            }
        }

        protected void policyEditCancel_Click(object sender, EventArgs e)
        {
            Session.Remove("pe_policyID");
            Session.Remove("pe_action");
            Session.Remove("pe_serverID");
            Response.Redirect("Policy.aspx");
        }

        /// <summary>
        /// Saving needs an action in the session and a non-blank name, and both hidden fields must
        /// carry values; any failure leaves the user on the page with a message.
        /// </summary>
        protected void policyEditFinishSave_Click(object sender, EventArgs e)
        {
            if (Session["pe_action"] == null)
            {
                Plugin.writeLog("Unable to get session information.", false);
                policyEditMessages.Text = "Unable to get session information.";
                return;
            }
            if (!String.IsNullOrWhiteSpace(policyEditPolicyName.Text))
            {
                if (String.IsNullOrEmpty(policyEditPolicyData.Value) || String.IsNullOrEmpty(policyEditPolicyProduct.Value))
                {
                    Plugin.writeLog("Unable to read policy data.", false);
                    policyEditMessages.Text = "Unable to read policy data.";
                    return;
                }

                //create a new policy
                if (Session["pe_action"].ToString() == "new")
                {
                    // An empty string means success; any other text is shown as the error and
                    // nothing further is saved.
                    string errorString = Common.Policy.addV6Policy(policyEditPolicyName.Text, policyEditPolicyData.Value, policyEditPolicyProduct.Value, Session["pe_serverID"].ToString());
                    if (errorString == "")
                    {
                        System.Data.Common.DbParameter[] parameters = {
                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@PolicyName",               System.Data.DbType.String,  500,    System.Data.ParameterDirection.Input, policyEditPolicyName.Text),
                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@ERAServerID",              System.Data.DbType.Int64,   System.Data.ParameterDirection.Input, Session["pe_serverID"].ToString()),
                            Kaseya.Commons.DataAccess.ADO.ADOGateway.CreateParameter("@Priority",                 System.Data.DbType.Int32,   System.Data.ParameterDirection.Input, policyEditPolicyPriority.SelectedValue)
                        };
                        // The priority is recorded through a stored procedure given the policy
                        // name, server ID and chosen priority.
                        Kaseya.Commons.DataAccess.ADO.ADOGateway.ExecuteNonQuerySProc("solveren.spUpdatePolicyPriority", parameters);

                        Plugin.writeAuditLog(appSession.AdminId + "", "Created new ERA policy: " + policyEditPolicyName.Text);
                        Session.Remove("pe_action");
                        Session.Remove("pe_serverID");
                        // Response.Redirect ends the response here, so the page is not rendered
                        // after a successful save.
                        Response.Redirect("Policy.aspx");
                    }
                    else
                    {
                        policyEditMessages.Text = errorString;
                    }
                }

                //edit existing policy
                else if (Session["pe_action"].ToString() == "edit")
                {
                    string errorString = Common.Policy.editV6Policy(Session["pe_policyID"].ToString(), policyEditPolicyName.Text, policyEditPolicyData.Value, policyEditPolicyProduct.Value, Session["pe_serverID"].ToString());
                    if (errorString == "")
                    {
                        int priority;
                        long policyId, serverId;
                        // The priority update runs only if the priority and both IDs parse as
                        // numbers; otherwise the edit still counts as saved but the priority is
                        // left unchanged.
                        if (int.TryParse(policyEditPolicyPriority.SelectedValue, out priority) && long.TryParse(Session["pe_policyID"].ToString(), out policyId) && long.TryParse(Session["pe_serverID"].ToString(), out serverId))
                        {
                            string sqlquery = "UPDATE solveren.PolicyData SET priority = " + priority + " WHERE ID = " + policyId + " and ERAServerID = " + serverId;
                            ADOGateway.Execute(sqlquery);
                        }
            
                        Plugin.writeAuditLog(appSession.AdminId + "", "Modified ERA policy: " + policyEditPolicyName.Text);
                        Session.Remove("pe_policyID");
                        Session.Remove("pe_serverID");
                        Session.Remove("pe_action");
                        Response.Redirect("Policy.aspx");
                    }
                    else
                    {
                        policyEditMessages.Text = errorString;
                    }
                }
            }
            else
            {
                policyEditMessages.Text = "You must specify a name for this policy.";
            }
        }
    }
}
