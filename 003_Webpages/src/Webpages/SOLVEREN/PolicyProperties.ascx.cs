/*
 * Fills a policy properties panel during Page_Load with the policy's name, its assigned machines
 * and its groups, read from the solveren policy tables. policyId must be set before load. An empty
 * id, or one containing "eras", leaves the panel as it is. An id with '|' only sets a fixed
 * default name. Each grid writes its row count into a nav label, or shows an empty-state label
 * when it has no rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;

using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
	public partial class PolicyProperties : System.Web.UI.UserControl
	{
		AppSession appSession = ADOGateway.getAppSession();

		public string policyId { get; set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			if (!(String.IsNullOrEmpty(policyId) || policyId.Contains("eras")))
			{
				if(policyId.Contains('|'))
				{
					genMachineId.Text = "DEFAULT UPPER SERVER POLICY";
				}
				else
				{
					long policyNum;
					// The parse result is not checked, so a non-numeric id leaves policyNum at 0
					// and the queries look up ID 0.
					Int64.TryParse(policyId, out policyNum);

					DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT Name FROM solveren.PolicyData WHERE ID = " + policyNum);
					if (dt != null && dt.Rows.Count > 0)
					{
						genMachineId.Text = dt.Rows[0]["Name"].ToString();

						DataTable machinesData = ADOGateway.InvokeSimpleQuery("SELECT MachineID FROM solveren.PolicyMachine WHERE policy_id = " + policyNum + " ORDER BY MachineID");
						if (machinesData != null && machinesData.Rows.Count > 0)
						{
							// Only a literal "(0)" in the label is rewritten, so three machine
							// rows turn "(0)" into "(3)".
							dataPropertiesNavMachines.Text = dataPropertiesNavMachines.Text.Replace("(0)", ("(" + machinesData.Rows.Count + ")"));
							propertiesMachineGrid.DataSource = machinesData;
							propertiesMachineGrid.DataBind();
						}
						else
						{
							propertiesMachineLabel.Visible = true;
						}

						Dictionary<string, Common.Classes.AssignmentTarget> groupData = Common.Policy.getPolicyGroupTargets(policyId);
						List<string> filteredGroups = Common.KaseyaFiltering.getKaseyaFilterGroups(false);

						if (groupData != null && groupData.Count > 0)
						{
							// ToList takes a snapshot so entries can be removed from groupData
							// inside the loop, which enumerating the dictionary itself would not
							// allow.
							foreach (KeyValuePair<string, Common.Classes.AssignmentTarget> kvp in groupData.ToList())
							{
								if (!filteredGroups.Contains(kvp.Value.value))
								{
									groupData.Remove(kvp.Key);
								}
							}
							// The count is taken after filtering, so it can be "(0)" with an empty
							// grid when every target was filtered out. The empty label appears
							// only when no targets came back at all.
							dataPropertiesNavGroups.Text = dataPropertiesNavGroups.Text.Replace("(0)", ("(" + groupData.Count + ")"));
							propertiesGroupGrid.DataSource = groupData;
							propertiesGroupGrid.DataBind();
						}
						else
						{
							propertiesGroupLabel.Visible = true;
						}
					}
				}
			}
		}
	}
}
