/*
 * Builds a tree of policy servers and their policies from database tables, then reacts to the
 * action buttons for whichever node is selected. The selected node reaches the server through two
 * hidden fields, selectedNodePolicyId and selectedNodeServerId, which every click handler reads.
 * loadProperties_Click uses them, the per-request permission flags and the server's version to
 * decide which buttons to show. Other handlers then edit, toggle, download, delete or assign the
 * policy. Version 6/7 editing moves to another page through session keys. Assignment stores
 * targets under the session key "AssignedTargets", shows them in an iframe, and a save handler
 * writes them back and reloads the properties control.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kaseya.DataAccess.ADO;
using System.Web.UI.WebControls;
using System.Web.UI;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

using System.IO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    /// <summary>
    /// Zobrazenie policy objektu a manipulacia s nimi.
    /// </summary>
    public partial class Policy : System.Web.UI.Page
    {
        /// <summary>
        /// Session of the current user, read once per page instance; it supplies the partition
        /// string that scopes the server list and the delete check, the session id for permission
        /// checks, and the admin id for audit log entries.
        /// </summary>
        private Kaseya.Model.Session.AppSession appSession = ADOGateway.getAppSession();

        /// <summary>
        /// Permission flags, recomputed on every request in Page_Load; loadProperties_Click uses
        /// them to decide which action buttons become visible, and actionBarDeleteSubmit_Click
        /// checks funcDelete again before deleting.
        /// </summary>
        private bool funcNew { get; set; }
        private bool funcEdit { get; set; }
        private bool funcDelete { get; set; }
        private bool funcEnable { get; set; }
        private bool funcDisable { get; set; }
        private bool funcDownload { get; set; }
        private bool funcAssignment { get; set; }
        
        protected void Page_Load(object sender, EventArgs e)
        {
            // Each flag comes from Plugin.checkFuncAccess with its own numeric function code, the
            // shared value 138 and the session id; this runs before the IsPostBack test, so click
            // handlers, which run after Page_Load, always see flags evaluated for the current
            // request.
            funcNew      = Plugin.checkFuncAccess(1380202, 138, appSession.AppSessionId);
            funcEdit     = Plugin.checkFuncAccess(1380203, 138, appSession.AppSessionId);
            funcDelete   = Plugin.checkFuncAccess(1380204, 138, appSession.AppSessionId);
            funcEnable   = Plugin.checkFuncAccess(1380205, 138, appSession.AppSessionId);
            funcDisable  = Plugin.checkFuncAccess(1380206, 138, appSession.AppSessionId);
            funcDownload = Plugin.checkFuncAccess(1380207, 138, appSession.AppSessionId);
            funcAssignment = Plugin.checkFuncAccess(1380212, 138, appSession.AppSessionId);

            // The tree is built only when the page is not a postback; click handlers never rebuild
            // it and instead end with a redirect or a partial update when the tree must reflect a
            // change.
            if (!IsPostBack)
            {
                // Loads the servers of the current partition ordered by name; each one becomes a
                // root node, and the nested version branches below hang its policies under it.
                DataTable eras = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE PartitionID = '" + appSession.PartitionStr + "' ORDER BY Name");

                // One pass per server row; the server's ID is copied into every node created for
                // it, so later code can tell from any node which server it belongs to.
                foreach (DataRow era in eras.Rows)
                {
                    // Root nodes get the marker value "eras" instead of a policy id, which
                    // loadProperties_Click reads as "not a policy" and answers by offering only
                    // the New button for that server.
                    CustomTreeNode tvEra = CreateNode(era["Name"].ToString(), "eras", era["ID"].ToString());
                    // Selection through the TreeView itself is switched off for every node in this
                    // method, so the selected node is carried by the hidden fields instead.
                    tvEra.SelectAction = TreeNodeSelectAction.None;
                    policyTree.Nodes.Add(tvEra);

                    // Version is compared as text; a server whose version is none of "5", "6" or
                    // "7" gets only its root node here, and only the later recalculation pass can
                    // add children under it.
                    if (era["Version"].ToString() == "5")
                    {
                        // The "dusp" marker behaves like "eras" in loadProperties_Click, and
                        // actionBarNewSaveV5_Click joins it with the server id, for example "dusp"
                        // and "12" give "dusp12".
                        CustomTreeNode tvDefaultServerPolicies = CreateNode("Default Upper Server Policy", "dusp", era["ID"].ToString());
                        tvDefaultServerPolicies.SelectAction = TreeNodeSelectAction.None;
                        tvDefaultServerPolicies.ImageUrl = "images/eratree-policy.png";
                        tvEra.ChildNodes.Add(tvDefaultServerPolicies);

                        // Only top-level rows, those whose parent_policy is 'N/A', are added here;
                        // rows naming a parent are attached later by the recalculation pass, which
                        // finds the parent by node text.
                        DataTable policyData = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ERAServerID = " + era["ID"].ToString() + " AND parent_policy = 'N/A' ORDER BY Name");
                        foreach (DataRow policyRow in policyData.Rows)
                        {
                            // The text format Name(primary_server) matters: the recalculation pass
                            // matches a child's parent_policy against this text, so a parent named
                            // "Office" with primary server "srv1" becomes "Office(srv1)", and only
                            // children whose parent_policy is exactly "Office(srv1)" land under
                            // it.
                            String nodeText = Server.HtmlEncode(policyRow["Name"].ToString() + "(" + policyRow["primary_server"].ToString() + ")");
                            CustomTreeNode tvPolicy = CreateNode(nodeText, policyRow["ID"].ToString(), era["ID"].ToString());
                            tvPolicy.ImageUrl = "images/eratree-policy.png";
                            tvPolicy.SelectAction = TreeNodeSelectAction.None;
                            tvEra.ChildNodes.Add(tvPolicy);
                        }
                    }
                    else if (era["Version"].ToString() == "6" || era["Version"].ToString() == "7")
                    {
                        // Group node for custom policies; like the root, it carries the "eras"
                        // marker and the server id, so selecting it only offers New for this
                        // server.
                        CustomTreeNode tvCustomPolicies = CreateNode("Custom Policies", "eras", era["ID"].ToString());
                        tvCustomPolicies.SelectAction = TreeNodeSelectAction.None;
                        tvCustomPolicies.ImageUrl = "images/eratree-policy-custom.png";
                        tvEra.ChildNodes.Add(tvCustomPolicies);

                        // Product group nodes are created here but not attached; the switch
                        // further down adds each group to the custom policies node only when the
                        // first policy of that product appears, so empty product groups never
                        // show. The text is wrapped in left-to-right embedding and
                        // pop-directional-formatting characters.
                        CustomTreeNode tvCP_SolverenSecurityWin = CreateNode("\u202AESET Security Product for Windows\u202C", "eras", era["ID"].ToString());
                        tvCP_SolverenSecurityWin.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SolverenSecurityWin.ImageUrl = "images/eratree-policy-product.png";

                        // The ampersand in this label is already written as an entity, in line
                        // with policy names that pass through HtmlEncode before becoming node
                        // text.
                        CustomTreeNode tvCP_SolverenSecurityMac = CreateNode("\u202AESET Security Product for OS X &amp; Linux\u202C", "eras", era["ID"].ToString());
                        tvCP_SolverenSecurityMac.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SolverenSecurityMac.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_SolverenSharedLocationCache = CreateNode("\u202AESET Shared Local Cache\u202C", "eras", era["ID"].ToString());
                        tvCP_SolverenSharedLocationCache.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SolverenSharedLocationCache.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_SolverenMobilSecurity = CreateNode("\u202AESET Mobile Device Management for iOS\u202C", "eras", era["ID"].ToString());
                        tvCP_SolverenMobilSecurity.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SolverenMobilSecurity.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_SolverenRogueDetection = CreateNode("\u202AESET Rogue Detection Sensor\u202C", "eras", era["ID"].ToString());
                        tvCP_SolverenRogueDetection.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SolverenRogueDetection.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_RemoteAdminAgent = CreateNode("\u202AESET Remote Administrator Agent\u202C", "eras", era["ID"].ToString());
                        tvCP_RemoteAdminAgent.SelectAction = TreeNodeSelectAction.None;
                        tvCP_RemoteAdminAgent.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_RemoteAdminProxy = CreateNode("\u202AESET Remote Administrator Proxy\u202C", "eras", era["ID"].ToString());
                        tvCP_RemoteAdminProxy.SelectAction = TreeNodeSelectAction.None;
                        tvCP_RemoteAdminProxy.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_SolverenSecurityAndroid = CreateNode("\u202AESET Security Product for Android (V2+)\u202C", "eras", era["ID"].ToString());
                        tvCP_SolverenSecurityAndroid.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SolverenSecurityAndroid.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_MobileDeviceConnector = CreateNode("\u202AESET Remote Administrator Mobile Device Connector\u202C", "eras", era["ID"].ToString());
                        tvCP_MobileDeviceConnector.SelectAction = TreeNodeSelectAction.None;
                        tvCP_MobileDeviceConnector.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_AgentHost = CreateNode("\u202AESET Remote Administrator Virtual Agent Host\u202C", "eras", era["ID"].ToString());
                        tvCP_AgentHost.SelectAction = TreeNodeSelectAction.None;
                        tvCP_AgentHost.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_MailSecurityMSV6 = CreateNode("\u202AESET Mail Security for Microsoft Exchange (V6+)\u202C", "eras", era["ID"].ToString());
                        tvCP_MailSecurityMSV6.SelectAction = TreeNodeSelectAction.None;
                        tvCP_MailSecurityMSV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_MailSecurityMSV4 = CreateNode("\u202AESET Mail Security for Microsoft Exchange (V4)\u202C", "eras", era["ID"].ToString());
                        tvCP_MailSecurityMSV4.SelectAction = TreeNodeSelectAction.None;
                        tvCP_MailSecurityMSV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_FileSecurityWinServerV6 = CreateNode("\u202AESET File Security for Windows Server (V6+)\u202C", "eras", era["ID"].ToString());
                        tvCP_FileSecurityWinServerV6.SelectAction = TreeNodeSelectAction.None;
                        tvCP_FileSecurityWinServerV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_FileSecurityWinServerV4 = CreateNode("\u202AESET File Security for Windows Server (V4)\u202C", "eras", era["ID"].ToString());
                        tvCP_FileSecurityWinServerV4.SelectAction = TreeNodeSelectAction.None;
                        tvCP_FileSecurityWinServerV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_MailSecurityIBMV6 = CreateNode("\u202AESET Mail Security for IBM Lotus Domino (V6+)\u202C", "eras", era["ID"].ToString());
                        tvCP_MailSecurityIBMV6.SelectAction = TreeNodeSelectAction.None;
                        tvCP_MailSecurityIBMV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_MailSecurityIBMV4 = CreateNode("\u202AESET Mail Security for IBM Lotus Domino (V4)\u202C", "eras", era["ID"].ToString());
                        tvCP_MailSecurityIBMV4.SelectAction = TreeNodeSelectAction.None;
                        tvCP_MailSecurityIBMV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_MailSecurityKerioV4 = CreateNode("\u202AESET Security for Kerio (V4)\u202C", "eras", era["ID"].ToString());
                        tvCP_MailSecurityKerioV4.SelectAction = TreeNodeSelectAction.None;
                        tvCP_MailSecurityKerioV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_SharePointServerV6 = CreateNode("\u202AESET Security for Microsoft SharePoint Server (V6+)\u202C", "eras", era["ID"].ToString());
                        tvCP_SharePointServerV6.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SharePointServerV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_SharePointServerV4 = CreateNode("\u202AESET Security for Microsoft SharePoint Server (V4)\u202C", "eras", era["ID"].ToString());
                        tvCP_SharePointServerV4.SelectAction = TreeNodeSelectAction.None;
                        tvCP_SharePointServerV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_ServerUnixV4 = CreateNode("\u202AESET Mail/File/Gateway Security for Linux/BSD/Solaris (V4)\u202C", "eras", era["ID"].ToString());
                        tvCP_ServerUnixV4.SelectAction = TreeNodeSelectAction.None;
                        tvCP_ServerUnixV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_EvsServer = CreateNode("\u202AESET Virtualization Security - Security Appliance\u202C", "eras", era["ID"].ToString());
                        tvCP_EvsServer.SelectAction = TreeNodeSelectAction.None;
                        tvCP_EvsServer.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvCP_EvsVM = CreateNode("\u202AESET Virtualization Security - Protected VM\u202C", "eras", era["ID"].ToString());
                        tvCP_EvsVM.SelectAction = TreeNodeSelectAction.None;
                        tvCP_EvsVM.ImageUrl = "images/eratree-policy-product.png";

                        // Target of the default case in the custom switch: any product string not
                        // listed there ends up under this group.
                        CustomTreeNode tvCP_OtherProduct = CreateNode("\u202AOther SOLVEREN Product", "eras", era["ID"].ToString());
                        tvCP_OtherProduct.SelectAction = TreeNodeSelectAction.None;
                        tvCP_OtherProduct.ImageUrl = "images/eratree-policy-product.png";

                        // Built-in policies get a second, separate set of product group nodes (the
                        // tvP_ ones), because a tree node can sit under only one parent, so the
                        // custom set cannot be reused.
                        CustomTreeNode tvBuiltinPolicies = CreateNode("Builtin Policies", "eras", era["ID"].ToString());
                        tvBuiltinPolicies.SelectAction = TreeNodeSelectAction.None;
                        tvBuiltinPolicies.ImageUrl = "images/eratree-policy-builtin.png";
                        tvEra.ChildNodes.Add(tvBuiltinPolicies);

                        // Built-in counterpart of the custom product groups above; it is likewise
                        // attached to the built-in node lazily by the switch, on the first
                        // matching policy.
                        CustomTreeNode tvP_SolverenSecurityWin = CreateNode("\u202AESET Security Product for Windows\u202C", "eras", era["ID"].ToString());
                        tvP_SolverenSecurityWin.SelectAction = TreeNodeSelectAction.None;
                        tvP_SolverenSecurityWin.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SolverenSecurityMac = CreateNode("\u202AESET Security Product for OS X &amp; Linux\u202C", "eras", era["ID"].ToString());
                        tvP_SolverenSecurityMac.SelectAction = TreeNodeSelectAction.None;
                        tvP_SolverenSecurityMac.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SolverenSharedLocationCache = CreateNode("\u202AESET Shared Local Cache\u202C", "eras", era["ID"].ToString());
                        tvP_SolverenSharedLocationCache.SelectAction = TreeNodeSelectAction.None;
                        tvP_SolverenSharedLocationCache.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SolverenMobilSecurity = CreateNode("\u202AESET Mobile Device Management for iOS\u202C", "eras", era["ID"].ToString());
                        tvP_SolverenMobilSecurity.SelectAction = TreeNodeSelectAction.None;
                        tvP_SolverenMobilSecurity.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SolverenRogueDetection = CreateNode("\u202AESET Rogue Detection Sensor\u202C", "eras", era["ID"].ToString());
                        tvP_SolverenRogueDetection.SelectAction = TreeNodeSelectAction.None;
                        tvP_SolverenRogueDetection.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_RemoteAdminAgent = CreateNode("\u202AESET Remote Administrator Agent\u202C", "eras", era["ID"].ToString());
                        tvP_RemoteAdminAgent.SelectAction = TreeNodeSelectAction.None;
                        tvP_RemoteAdminAgent.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_RemoteAdminProxy = CreateNode("\u202AESET Remote Administrator Proxy\u202C", "eras", era["ID"].ToString());
                        tvP_RemoteAdminProxy.SelectAction = TreeNodeSelectAction.None;
                        tvP_RemoteAdminProxy.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SolverenSecurityAndroid = CreateNode("\u202AESET Security Product for Android (V2+)\u202C", "eras", era["ID"].ToString());
                        tvP_SolverenSecurityAndroid.SelectAction = TreeNodeSelectAction.None;
                        tvP_SolverenSecurityAndroid.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_MobileDeviceConnector = CreateNode("\u202AESET Remote Administrator Mobile Device Connector\u202C", "eras", era["ID"].ToString());
                        tvP_MobileDeviceConnector.SelectAction = TreeNodeSelectAction.None;
                        tvP_MobileDeviceConnector.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_AgentHost = CreateNode("\u202AESET Remote Administrator Virtual Agent Host\u202C", "eras", era["ID"].ToString());
                        tvP_AgentHost.SelectAction = TreeNodeSelectAction.None;
                        tvP_AgentHost.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_MailSecurityMSV6 = CreateNode("\u202AESET Mail Security for Microsoft Exchange (V6+)\u202C", "eras", era["ID"].ToString());
                        tvP_MailSecurityMSV6.SelectAction = TreeNodeSelectAction.None;
                        tvP_MailSecurityMSV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_MailSecurityMSV4 = CreateNode("\u202AESET Mail Security for Microsoft Exchange (V4)\u202C", "eras", era["ID"].ToString());
                        tvP_MailSecurityMSV4.SelectAction = TreeNodeSelectAction.None;
                        tvP_MailSecurityMSV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_FileSecurityWinServerV6 = CreateNode("\u202AESET File Security for Windows Server (V6+)\u202C", "eras", era["ID"].ToString());
                        tvP_FileSecurityWinServerV6.SelectAction = TreeNodeSelectAction.None;
                        tvP_FileSecurityWinServerV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_FileSecurityWinServerV4 = CreateNode("\u202AESET File Security for Windows Server (V4)\u202C", "eras", era["ID"].ToString());
                        tvP_FileSecurityWinServerV4.SelectAction = TreeNodeSelectAction.None;
                        tvP_FileSecurityWinServerV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_MailSecurityIBMV6 = CreateNode("\u202AESET Mail Security for IBM Lotus Domino (V6+)\u202C", "eras", era["ID"].ToString());
                        tvP_MailSecurityIBMV6.SelectAction = TreeNodeSelectAction.None;
                        tvP_MailSecurityIBMV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_MailSecurityIBMV4 = CreateNode("\u202AESET Mail Security for IBM Lotus Domino (V4)\u202C", "eras", era["ID"].ToString());
                        tvP_MailSecurityIBMV4.SelectAction = TreeNodeSelectAction.None;
                        tvP_MailSecurityIBMV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_MailSecurityKerioV4 = CreateNode("\u202AESET Security for Kerio (V4)\u202C", "eras", era["ID"].ToString());
                        tvP_MailSecurityKerioV4.SelectAction = TreeNodeSelectAction.None;
                        tvP_MailSecurityKerioV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SharePointServerV6 = CreateNode("\u202AESET Security for Microsoft SharePoint Server (V6+)\u202C", "eras", era["ID"].ToString());
                        tvP_SharePointServerV6.SelectAction = TreeNodeSelectAction.None;
                        tvP_SharePointServerV6.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_SharePointServerV4 = CreateNode("\u202AESET Security for Microsoft SharePoint Server (V4)\u202C", "eras", era["ID"].ToString());
                        tvP_SharePointServerV4.SelectAction = TreeNodeSelectAction.None;
                        tvP_SharePointServerV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_ServerUnixV4 = CreateNode("\u202AESET Mail/File/Gateway Security for Linux/BSD/Solaris (V4)\u202C", "eras", era["ID"].ToString());
                        tvP_ServerUnixV4.SelectAction = TreeNodeSelectAction.None;
                        tvP_ServerUnixV4.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_EvsServer = CreateNode("\u202AESET Virtualization Security - Security Appliance\u202C", "eras", era["ID"].ToString());
                        tvP_EvsServer.SelectAction = TreeNodeSelectAction.None;
                        tvP_EvsServer.ImageUrl = "images/eratree-policy-product.png";

                        CustomTreeNode tvP_EvsVM = CreateNode("\u202AESET Virtualization Security - Protected VM\u202C", "eras", era["ID"].ToString());
                        tvP_EvsVM.SelectAction = TreeNodeSelectAction.None;
                        tvP_EvsVM.ImageUrl = "images/eratree-policy-product.png";

                        // Default target of the built-in switch for product strings not listed in
                        // its cases.
                        CustomTreeNode tvP_OtherProduct = CreateNode("\u202AOther SOLVEREN Product", "eras", era["ID"].ToString());
                        tvP_OtherProduct.SelectAction = TreeNodeSelectAction.None;
                        tvP_OtherProduct.ImageUrl = "images/eratree-policy-product.png";

                        // Unlike the version 5 branch, this query has no parent_policy filter, so
                        // every policy of the server is placed in a product group here; ordering
                        // by priority descending, then name, fixes the sibling order inside each
                        // group because nodes are appended in row order.
                        DataTable policyData = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ERAServerID = " + era["ID"].ToString() + " ORDER BY Priority DESC, Name ASC");
                        foreach (DataRow policyRow in policyData.Rows)
                        {
                            // Node text here is the encoded name alone, without the primary server
                            // suffix used in the version 5 branch and in the recalculation pass.
                            String nodeText = Server.HtmlEncode(policyRow["Name"].ToString());
                            CustomTreeNode tvPolicy = CreateNode(nodeText, policyRow["ID"].ToString(), era["ID"].ToString());
                            // The enabled column is compared as the text "1"; any other value,
                            // including an empty one, gets the plain icon.
                            if (policyRow["enabled"].ToString() == "1")
                            {
                                tvPolicy.ImageUrl = "images/eratree-policy-enabled.png";
                            }
                            else
                            {
                                tvPolicy.ImageUrl = "images/eratree-policy.png";
                            }
                            tvPolicy.SelectAction = TreeNodeSelectAction.None;

                            //Builtin policies
                            if (policyRow["policy_id"].ToString().StartsWith("00000000-0000"))
                            {
                                // Rows whose policy_id starts with the prefix checked just above
                                // count as built-in, and all others as custom. The product string
                                // picks the group; the Contains check attaches the group only
                                // once. For example, the first "endpoint" policy adds its group
                                // under the built-in node, and a second one only adds its own node
                                // beneath that group.
                                switch (policyRow["product"].ToString())
                                {
                                    case "solveren.local.products.endpoint":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SolverenSecurityWin)) tvBuiltinPolicies.ChildNodes.Add(tvP_SolverenSecurityWin);
                                        tvP_SolverenSecurityWin.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.endpoint_mac":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SolverenSecurityMac)) tvBuiltinPolicies.ChildNodes.Add(tvP_SolverenSecurityMac);
                                        tvP_SolverenSecurityMac.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eslc_linux":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SolverenSharedLocationCache)) tvBuiltinPolicies.ChildNodes.Add(tvP_SolverenSharedLocationCache);
                                        tvP_SolverenSharedLocationCache.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.mdm.ios":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SolverenMobilSecurity)) tvBuiltinPolicies.ChildNodes.Add(tvP_SolverenMobilSecurity);
                                        tvP_SolverenMobilSecurity.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.rdsensor":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SolverenRogueDetection)) tvBuiltinPolicies.ChildNodes.Add(tvP_SolverenRogueDetection);
                                        tvP_SolverenRogueDetection.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.agent":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_RemoteAdminAgent)) tvBuiltinPolicies.ChildNodes.Add(tvP_RemoteAdminAgent);
                                        tvP_RemoteAdminAgent.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.proxy":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_RemoteAdminProxy)) tvBuiltinPolicies.ChildNodes.Add(tvP_RemoteAdminProxy);
                                        tvP_RemoteAdminProxy.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eesa":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SolverenSecurityAndroid)) tvBuiltinPolicies.ChildNodes.Add(tvP_SolverenSecurityAndroid);
                                        tvP_SolverenSecurityAndroid.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.mdmcore":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_MobileDeviceConnector)) tvBuiltinPolicies.ChildNodes.Add(tvP_MobileDeviceConnector);
                                        tvP_MobileDeviceConnector.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.vagenthost":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_AgentHost)) tvBuiltinPolicies.ChildNodes.Add(tvP_AgentHost);
                                        tvP_AgentHost.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsx":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_MailSecurityMSV6)) tvBuiltinPolicies.ChildNodes.Add(tvP_MailSecurityMSV6);
                                        tvP_MailSecurityMSV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsx4":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_MailSecurityMSV4)) tvBuiltinPolicies.ChildNodes.Add(tvP_MailSecurityMSV4);
                                        tvP_MailSecurityMSV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.efsw":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_FileSecurityWinServerV6)) tvBuiltinPolicies.ChildNodes.Add(tvP_FileSecurityWinServerV6);
                                        tvP_FileSecurityWinServerV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.efsw4":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_FileSecurityWinServerV4)) tvBuiltinPolicies.ChildNodes.Add(tvP_FileSecurityWinServerV4);
                                        tvP_FileSecurityWinServerV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsl":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_MailSecurityIBMV6)) tvBuiltinPolicies.ChildNodes.Add(tvP_MailSecurityIBMV6);
                                        tvP_MailSecurityIBMV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsl4":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_MailSecurityIBMV4)) tvBuiltinPolicies.ChildNodes.Add(tvP_MailSecurityIBMV4);
                                        tvP_MailSecurityIBMV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsk4":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_MailSecurityKerioV4)) tvBuiltinPolicies.ChildNodes.Add(tvP_MailSecurityKerioV4);
                                        tvP_MailSecurityKerioV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eshp":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SharePointServerV6)) tvBuiltinPolicies.ChildNodes.Add(tvP_SharePointServerV6);
                                        tvP_SharePointServerV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eshp4":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_SharePointServerV4)) tvBuiltinPolicies.ChildNodes.Add(tvP_SharePointServerV4);
                                        tvP_SharePointServerV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.server_unix4":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_ServerUnixV4)) tvBuiltinPolicies.ChildNodes.Add(tvP_ServerUnixV4);
                                        tvP_ServerUnixV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.evs_server":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_EvsServer)) tvBuiltinPolicies.ChildNodes.Add(tvP_EvsServer);
                                        tvP_EvsServer.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.evs_vm":
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_EvsVM)) tvBuiltinPolicies.ChildNodes.Add(tvP_EvsVM);
                                        tvP_EvsVM.ChildNodes.Add(tvPolicy);
                                        break;
                                    // Every product string not matched by a case above lands here,
                                    // so every built-in row is placed somewhere in the tree.
                                    default:
                                        if (!tvBuiltinPolicies.ChildNodes.Contains(tvP_OtherProduct)) tvBuiltinPolicies.ChildNodes.Add(tvP_OtherProduct);
                                        tvP_OtherProduct.ChildNodes.Add(tvPolicy);
                                        break;
                                }

                            }
                            //Custom policies
                            else
                            {
                                // Same product-to-group mapping as the built-in switch, but aimed
                                // at the tvCP_ nodes under the custom policies group; a new
                                // product value has to be added to both switches and needs a node
                                // in both sets.
                                switch (policyRow["product"].ToString())
                                {
                                    case "solveren.local.products.endpoint":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SolverenSecurityWin)) tvCustomPolicies.ChildNodes.Add(tvCP_SolverenSecurityWin);
                                        tvCP_SolverenSecurityWin.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.endpoint_mac":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SolverenSecurityMac)) tvCustomPolicies.ChildNodes.Add(tvCP_SolverenSecurityMac);
                                        tvCP_SolverenSecurityMac.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eslc_linux":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SolverenSharedLocationCache)) tvCustomPolicies.ChildNodes.Add(tvCP_SolverenSharedLocationCache);
                                        tvCP_SolverenSharedLocationCache.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.mdm.ios":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SolverenMobilSecurity)) tvCustomPolicies.ChildNodes.Add(tvCP_SolverenMobilSecurity);
                                        tvCP_SolverenMobilSecurity.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.rdsensor":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SolverenRogueDetection)) tvCustomPolicies.ChildNodes.Add(tvCP_SolverenRogueDetection);
                                        tvCP_SolverenRogueDetection.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.agent":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_RemoteAdminAgent)) tvCustomPolicies.ChildNodes.Add(tvCP_RemoteAdminAgent);
                                        tvCP_RemoteAdminAgent.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.proxy":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_RemoteAdminProxy)) tvCustomPolicies.ChildNodes.Add(tvCP_RemoteAdminProxy);
                                        tvCP_RemoteAdminProxy.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eesa":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SolverenSecurityAndroid)) tvCustomPolicies.ChildNodes.Add(tvCP_SolverenSecurityAndroid);
                                        tvCP_SolverenSecurityAndroid.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.mdmcore":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_MobileDeviceConnector)) tvCustomPolicies.ChildNodes.Add(tvCP_MobileDeviceConnector);
                                        tvCP_MobileDeviceConnector.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.era.vagenthost":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_AgentHost)) tvCustomPolicies.ChildNodes.Add(tvCP_AgentHost);
                                        tvCP_AgentHost.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsx":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_MailSecurityMSV6)) tvCustomPolicies.ChildNodes.Add(tvCP_MailSecurityMSV6);
                                        tvCP_MailSecurityMSV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsx4":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_MailSecurityMSV4)) tvCustomPolicies.ChildNodes.Add(tvCP_MailSecurityMSV4);
                                        tvCP_MailSecurityMSV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.efsw":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_FileSecurityWinServerV6)) tvCustomPolicies.ChildNodes.Add(tvCP_FileSecurityWinServerV6);
                                        tvCP_FileSecurityWinServerV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.efsw4":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_FileSecurityWinServerV4)) tvCustomPolicies.ChildNodes.Add(tvCP_FileSecurityWinServerV4);
                                        tvCP_FileSecurityWinServerV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsl":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_MailSecurityIBMV6)) tvCustomPolicies.ChildNodes.Add(tvCP_MailSecurityIBMV6);
                                        tvCP_MailSecurityIBMV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsl4":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_MailSecurityIBMV4)) tvCustomPolicies.ChildNodes.Add(tvCP_MailSecurityIBMV4);
                                        tvCP_MailSecurityIBMV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.emsk4":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_MailSecurityKerioV4)) tvCustomPolicies.ChildNodes.Add(tvCP_MailSecurityKerioV4);
                                        tvCP_MailSecurityKerioV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eshp":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SharePointServerV6)) tvCustomPolicies.ChildNodes.Add(tvCP_SharePointServerV6);
                                        tvCP_SharePointServerV6.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.eshp4":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_SharePointServerV4)) tvCustomPolicies.ChildNodes.Add(tvCP_SharePointServerV4);
                                        tvCP_SharePointServerV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.server_unix4":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_ServerUnixV4)) tvCustomPolicies.ChildNodes.Add(tvCP_ServerUnixV4);
                                        tvCP_ServerUnixV4.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.evs_server":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_EvsServer)) tvCustomPolicies.ChildNodes.Add(tvCP_EvsServer);
                                        tvCP_EvsServer.ChildNodes.Add(tvPolicy);
                                        break;
                                    case "solveren.local.products.evs_vm":
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_EvsVM)) tvCustomPolicies.ChildNodes.Add(tvCP_EvsVM);
                                        tvCP_EvsVM.ChildNodes.Add(tvPolicy);
                                        break;
                                    // Unknown product strings of custom policies collect under the
                                    // custom "Other" group, which is attached the first time such
                                    // a row appears.
                                    default:
                                        if (!tvCustomPolicies.ChildNodes.Contains(tvCP_OtherProduct)) tvCustomPolicies.ChildNodes.Add(tvCP_OtherProduct);
                                        tvCP_OtherProduct.ChildNodes.Add(tvPolicy);
                                        break;
                                }
                            }
                        }
                    }
                    //End of v6
                }
                //Recalculating tree
                foreach (CustomTreeNode tvEra in policyTree.Nodes)
                {
                    // Second pass over every root node: child policies are hung under the node
                    // whose text equals their parent_policy; the server id stored on the root by
                    // CreateNode picks which rows apply.
                    String tvEraId = tvEra.ERAServerId;
                    // All rows of the server are read again without any parent filter or ordering;
                    // rows whose parent text matches no node are never attached by this pass.
                    DataTable childNodesTable = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ERAServerID = " + tvEraId);

                    // The outer loop repeats the whole scan (row count plus one times) so that
                    // deeper chains resolve: with A top-level, B under A and C under B, C finds no
                    // parent while B is still unattached, but on a later round B exists in the
                    // tree and C attaches. The inner loop runs backwards, so RemoveAt(j) never
                    // shifts rows that this round still has to visit.
                    for (int i = childNodesTable.Rows.Count; i >= 0; i--)
                    {
                        for (int j = childNodesTable.Rows.Count - 1; j >= 0; j--)
                        {
                            // The parent text is encoded the same way node texts were encoded, so
                            // the strings compare equal; FindChildNode returns the first match in
                            // depth-first order, and a row with parent 'N/A' matches only a node
                            // whose text is literally "N/A".
                            CustomTreeNode tvMatchNode = FindChildNode(tvEra, Server.HtmlEncode(childNodesTable.Rows[j]["parent_policy"].ToString()));
                            if (tvMatchNode != null)
                            {
                                // The child's text uses the same Name(primary_server) format as
                                // top-level version 5 nodes, so it can in turn be found as the
                                // parent of a deeper row in a later round.
                                CustomTreeNode tvPolicy = CreateNode(Server.HtmlEncode(childNodesTable.Rows[j]["Name"].ToString() + "(" + childNodesTable.Rows[j]["primary_server"].ToString() + ")"), childNodesTable.Rows[j]["id"].ToString(), tvEraId);
                                tvPolicy.SelectAction = TreeNodeSelectAction.None;

                                if (childNodesTable.Rows[j]["enabled"].ToString() == "1")
                                {
                                    tvPolicy.ImageUrl = "images/eratree-policy-enabled.png";
                                }
                                else
                                {
                                    tvPolicy.ImageUrl = "images/eratree-policy.png";
                                }

                                // The new node goes under the matched node, which can be any
                                // descendant of this server's root, including product groups or
                                // other policies.
                                tvMatchNode.ChildNodes.Add(tvPolicy);
                                // Removing the matched row keeps it from being attached again in
                                // later rounds; rows left over are tried again on every remaining
                                // outer round.
                                childNodesTable.Rows.RemoveAt(j);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rekurzivne hladanie patricneho node-u v strome
        /// </summary>
        /// <param name="tvSelection"></param>
        /// <param name="matchText"></param>
        /// <returns></returns>
        private CustomTreeNode FindChildNode(CustomTreeNode tvSelection, string matchText)
        {
            // Depth-first, pre-order search below tvSelection (the node itself is never compared).
            // A node's own text is checked before its subtree, and the first match wins, so
            // duplicate texts resolve to the earliest node found. A node with no children yields
            // null.
            foreach (CustomTreeNode childNode in tvSelection.ChildNodes)
            {
                if (childNode.Text == matchText)
                {
                    return childNode;
                }
                else
                {
                    // A miss on this child goes down into its subtree before moving to the next
                    // sibling; a non-null result from any depth ends the whole search at once.
                    CustomTreeNode newNode = FindChildNode(childNode, matchText);
                    if (newNode != null)
                    {
                        return newNode;
                    }
                }
            }
            // Reached only when no descendant matches; callers treat null as "parent not placed
            // yet".
            return null;
        }
        /// <summary>
        /// Vytvori novy node pre policy strom
        /// </summary>
        /// <param name="nodeText"></param>
        /// <param name="policyId"></param>
        /// <param name="eraServerId"></param>
        /// <returns></returns>
        private CustomTreeNode CreateNode(string nodeText, string policyId, string eraServerId)
        {
            // Value and PolicyID both receive policyId, so group nodes carry a marker such as
            // "eras" in both; ERAServerId is what the recalculation pass reads from each root
            // node.
            return new CustomTreeNode() { Text = nodeText, Value = policyId, PolicyID = policyId, ERAServerId = eraServerId };
        }

        /// <summary>
        /// Prevedie hodnotu na cislo pre SQL prikaz, neplatna hodnota sa zmeni na NULL.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlNumber(string value)
        {
            // Turns input into a numeric SQL literal. For example "42" stays "42", surrounding
            // whitespace is accepted (" 7" gives "7"), and "", "eras" or a number beyond the long
            // range gives NULL, so a comparison such as ID = NULL matches no rows.
            long number;
            return long.TryParse(value, out number) ? number.ToString() : "NULL";
        }

        /// <summary>
        /// Zdvoji apostrofy v texte pre SQL prikaz.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles single quotes for use inside a quoted SQL literal, so "a'b" becomes "a''b";
            // null becomes an empty string, which then compares as an empty literal.
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Nacitanie a zobrazenie vlastnosti selectnuteho polozky v strome
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void loadProperties_Click(object sender, EventArgs e)
        {
            // Every action button is hidden and disabled first, so buttons from the previous
            // selection do not carry over; only the checks below turn individual buttons back on.
            actionBarNewV5.Enabled = false;
            actionBarNewV5.Visible = false;
            actionBarEditV5.Enabled = false;
            actionBarEditV5.Visible = false;
            actionBarNewV6.Enabled = false;
            actionBarNewV6.Visible = false;
            actionBarEditV6.Enabled = false;
            actionBarEditV6.Visible = false;
            actionBarDelete.Enabled = false;
            actionBarDelete.Visible = false;
            actionBarEnable.Enabled = false;
            actionBarEnable.Visible = false;
            actionBarDisable.Enabled = false;
            actionBarDisable.Visible = false;
            actionBarDownload.Enabled = false;
            actionBarDownload.Visible = false;
            actionBarAssignPolicy.Visible = false;
            actionBarAssignPolicy.Enabled = false;
            actionBarAssignPolicyGroup.Visible = false;
            actionBarAssignPolicyGroup.Enabled = false;

            // The hidden fields hold the selected node's value (a policy row ID or a marker such
            // as "eras"/"dusp") and its server id, as posted with the form.
            string policyId = selectedNodePolicyId.Value;
            string eraServerId = selectedNodeServerId.Value;
            

            // Real policy nodes take this branch; empty values and the two group markers fall
            // through to the else branch, which can offer only New.
            if (!String.IsNullOrEmpty(policyId) && policyId != "eras" && policyId != "dusp")
            {
                
                // The join brings in the server's version, which decides whether the version 5 or
                // the version 6/7 buttons apply; SqlNumber makes a non-numeric id become NULL, so
                // no row is found.
                DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT a.ID, a.policy_id, a.name, a.ERAServerID, a.[enabled], b.[Version] FROM solveren.PolicyData a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID WHERE a.ID = " + SqlNumber(policyId));
                // Buttons are enabled only when exactly one row matches; if none does, all buttons
                // stay hidden, but the properties control below is still loaded with the id.
                if (dt != null && dt.Rows.Count == 1) 
                {
                    if (funcNew)
                    {
                        // Each permission is combined with the version: "5" enables the version 5
                        // variant of a button and "6" or "7" the version 6 variant, and any other
                        // version leaves both hidden.
                        if (dt.Rows[0]["version"].ToString() == "5")
                        {
                            actionBarNewV5.Enabled = true;
                            actionBarNewV5.Visible = true;
                        }
                        else if (dt.Rows[0]["version"].ToString() == "6" || dt.Rows[0]["version"].ToString() == "7")
                        {
                            actionBarNewV6.Enabled = true;
                            actionBarNewV6.Visible = true;
                        }
                    }

                    if (funcEdit)
                    {
                        if (dt.Rows[0]["version"].ToString() == "5")
                        {
                            actionBarEditV5.Enabled = true;
                            actionBarEditV5.Visible = true;
                        }
                        else if (dt.Rows[0]["version"].ToString() == "6" || dt.Rows[0]["version"].ToString() == "7")
                        {
                            actionBarEditV6.Enabled = true;
                            actionBarEditV6.Visible = true;
                        }
                    }

                    // Delete is offered only for version 6 or 7 servers; version 5 policies never
                    // get a Delete button here.
                    if (funcDelete)
                    {
                        if (dt.Rows[0]["version"].ToString() == "6" || dt.Rows[0]["version"].ToString() == "7")
                        {
                            actionBarDelete.Enabled = true;
                            actionBarDelete.Visible = true;
                        }
                    }

                    // Download depends only on the permission, not on the server version.
                    if (funcDownload)
                    {
                        actionBarDownload.Enabled = true;
                        actionBarDownload.Visible = true;
                    }

                    // Disable appears only for a policy whose enabled value is "1" when the user
                    // has that right; in every other case the else branch offers Enable if the
                    // user has that right.
                    if (funcDisable && dt.Rows[0]["enabled"].ToString() == "1")
                    {
                        actionBarDisable.Enabled = true;
                        actionBarDisable.Visible = true;
                    }
                    else
                    {
                        if (funcEnable)
                        {
                            actionBarEnable.Enabled = true;
                            actionBarEnable.Visible = true;
                        }
                    }

                    // Both assignment buttons, for single machines and for groups, share the one
                    // assignment permission.
                    if (funcAssignment)
                    {
                        actionBarAssignPolicy.Enabled = true;
                        actionBarAssignPolicy.Visible = true;
                        actionBarAssignPolicyGroup.Visible = true;
                        actionBarAssignPolicyGroup.Enabled = true;
                    }
                }

                // A fresh properties control is created on every call and given the id before it
                // joins the page, so it renders the selected policy.
                PolicyProperties pp = this.LoadControl("PolicyProperties.ascx") as PolicyProperties;
                pp.policyId = policyId;

                // Clearing first leaves exactly one properties control in the placeholder instead
                // of stacking one per selection.
                plDataProperties.Controls.Clear();
                plDataProperties.Controls.Add(pp);

                // Sends the changed properties panel back to the browser in this partial postback.
                upDataProperties.Update();
            }
            else
            {
                // Group nodes can only lead to creating a policy, so nothing is shown without the
                // New permission.
                if (funcNew)
                {
                    if (policyId == "eras" || policyId == "dusp")
                    {
                        // The version comes from the server record here, because the marker node
                        // has no policy row; SqlNumber turns an empty or non-numeric server id
                        // into NULL, which matches nothing.
                        DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT a.[Version] FROM solveren.ERAServer a WHERE a.ID = " + SqlNumber(eraServerId));
                        if (dt != null && dt.Rows.Count == 1)
                        {
                            if (dt.Rows[0]["Version"].ToString() == "5")
                            {
                                actionBarNewV5.Enabled = true;
                                actionBarNewV5.Visible = true;
                            }
                            else if (dt.Rows[0]["Version"].ToString() == "6" || dt.Rows[0]["Version"].ToString() == "7")
                            {
                                actionBarNewV6.Enabled = true;
                                actionBarNewV6.Visible = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Click udalost na tlacidlo akcie pre novu policu v ERA v5 zaradenim do property zoznamu formu pre pridanie policy.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarNewV5_Click(object sender, EventArgs e)
        {
            // Clears the new-policy form so values from an earlier attempt do not reappear; the
            // actual save is done by actionBarNewSaveV5_Click.
            modalNewNameV5.Text = "";
            modalNewIsDefaultV5.Checked = false;
            modalNewErrorV5.Text = "";
        }

        /// <summary>
        /// Click udalost na tlacidlo akcie pre editaciu policy v ERA v5, zaradenim do property zoznamu formu pre editaciu policy.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarEditV5_Click(object sender, EventArgs e)
        {
            // Fills the edit form from the selected policy row; if no row matches, the form keeps
            // its previous contents.
            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.PolicyData WHERE ID = " + SqlNumber(selectedNodePolicyId.Value));
            if (dt != null && dt.Rows.Count > 0)
            {
                // The name is HTML-encoded before going into a Label, which is why
                // actionBarEditSaveV5_Click decodes it again before writing the audit log.
                modalEditNameV5.Text = Server.HtmlEncode(dt.Rows[0]["name"].ToString());
                modalEditErrorV5.Text = "";

                // A policy whose flags text contains "Default Clients Policy" shows the box ticked
                // and locked; the save handler ignores a locked box, so the default status cannot
                // be toggled off here.
                if (dt.Rows[0]["flags"].ToString().Contains("Default Clients Policy"))
                {
                    modalEditIsDefaultV5.Checked = true;
                    modalEditIsDefaultV5.Enabled = false;
                }
                else
                {
                    modalEditIsDefaultV5.Checked = false;
                    modalEditIsDefaultV5.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Stiahnutie xml exportu vybranej polisy.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarDownload_Click(object sender, EventArgs e)
        {
            // exportPolicy returns a file name that is expected inside the temp directory; the
            // redirect happens only if that file exists there, otherwise the click does nothing
            // visible.
            string fileName = Common.Policy.exportPolicy(selectedNodePolicyId.Value);
            if (!string.IsNullOrEmpty(fileName) && File.Exists(Path.GetTempPath() + fileName))
            {
                // The file name travels as Base64 of its UTF-8 bytes, for example "p.xml" becomes
                // "cC54bWw="; passing false to Redirect keeps the rest of the request from being
                // aborted.
                string redirFileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fileName));
                Response.Redirect("GetFile.aspx?fileName=" + redirFileName, false);
            }
        }
        /// <summary>
        /// Na aktualne selectnutu policy v strome setne priznak enabled na 1.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarEnable_Click(object sender, EventArgs e)
        {
            string policyId = selectedNodePolicyId.Value;

            if (!string.IsNullOrEmpty(policyId))
            {
                // After the update, redirecting to the same URL reloads the page as a fresh
                // request, so the tree is rebuilt and shows the new icon.
                ADOGateway.Execute("UPDATE solveren.PolicyData SET enabled = 1 WHERE ID = " + SqlNumber(policyId));
                Response.Redirect(Request.RawUrl);
            }
        }
        /// <summary>
        /// Na aktualne selectnutu policy v strome setne priznak enabled na 0.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarDisable_Click(object sender, EventArgs e)
        {
            string policyId = selectedNodePolicyId.Value;

            if (!string.IsNullOrEmpty(policyId))
            {
                // Same flow as Enable: the update sets the value to 0, then the reload redraws the
                // tree with the plain icon.
                ADOGateway.Execute("UPDATE solveren.PolicyData SET enabled = 0 WHERE ID = " + SqlNumber(policyId));
                Response.Redirect(Request.RawUrl);
            }
        }
        /// <summary>
        /// Nova policy v V5. Kontroluje sa validita formularu a nasledne vytvori policy vo vybranom konkretnom pripojenom servri.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarNewSaveV5_Click(object sender, EventArgs e)
        {
            string selectedNodeValue = "";

            // For a group node the target passed on is the marker joined with the server id, for
            // example "eras12" or "dusp12"; for a policy node it is the policy's own id.
            if (selectedNodePolicyId.Value == "eras" || selectedNodePolicyId.Value == "dusp")
            {
                selectedNodeValue = selectedNodePolicyId.Value + selectedNodeServerId.Value;
            }
            else
            {
                selectedNodeValue = selectedNodePolicyId.Value;
            }

            // The same message appears whether the name is empty or no node is selected, because
            // both conditions are checked together.
            if (!string.IsNullOrEmpty(selectedNodeValue) && !string.IsNullOrEmpty(modalNewNameV5.Text))
            {
                // Path.GetFileName keeps only the last segment of the posted name, so the file is
                // always looked up directly in the temp directory, for example "..\x\p.dat"
                // becomes "p.dat" there.
                string error = Common.Policy.addV5Policy(modalNewNameV5.Text, Path.GetTempPath() + Path.GetFileName(uploadFileName.Value), selectedNodeValue, modalNewIsDefaultV5.Checked);
                // An empty string from addV5Policy means success: the creation is logged and the
                // page reloads; any other text is shown in the form as the error.
                if (error == "")
                {
                    Plugin.writeAuditLog(appSession.AdminId.ToString(), "Created new ERA policy: " + modalNewNameV5.Text);
                    Response.Redirect(Request.RawUrl);
                }
                else
                {
                    modalNewErrorV5.Text = error;
                }
            }
            else
            {
                modalNewErrorV5.Text = "You must specify a name for this policy.";
            }
        }
        /// <summary>
        /// Editacia policy v ERA v5. Kontroluje sa validita formularu. V pripade, ze policy manazera nemeno vykona editaciu, ak je meno platne.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarEditSaveV5_Click(object sender, EventArgs e)
        {
            string policyId = selectedNodePolicyId.Value;
            if (!string.IsNullOrEmpty(policyId) && !string.IsNullOrEmpty(modalEditNameV5.Text))
            {
                string error = "";
                bool isDefault = false;

                // A ticked but locked box (a policy that is already the default) gives false, so
                // only a newly ticked box asks for the default status.
                if (modalEditIsDefaultV5.Checked && modalEditIsDefaultV5.Enabled)
                {
                    isDefault = true;
                }

                // An empty upload field passes null instead of a path, so editV5Policy gets no
                // file and the policy's data is not replaced by a file.
                if (uploadFileName.Value != "")
                {
                    error = Common.Policy.editV5Policy(modalEditNameV5.Text, Path.GetTempPath() + Path.GetFileName(uploadFileName.Value), policyId, isDefault);
                }
                else
                {
                    error = Common.Policy.editV5Policy(modalEditNameV5.Text, null, policyId, isDefault);
                }

                if (error == "")
                {
                    // The Label holds encoded text, so it is decoded to log the readable name;
                    // success ends in a reload, while failures stay on the page with the error
                    // shown.
                    Plugin.writeAuditLog(appSession.AdminId.ToString(), "Modified ERA policy: " + Server.HtmlDecode(modalEditNameV5.Text));
                    Response.Redirect(Request.RawUrl);
                }
                else
                {
                    modalEditErrorV5.Text = error;
                }
            }
            else
            {
                modalEditErrorV5.Text = "Selected policy invalid!";
            }
        }

        /// <summary>
        /// Zaregistruje session premenne, ktore su informativne pre V6 policy editor. Ide najma o to, ako policy vytvarame alebo editujeme.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarNewV6_Click(object sender, EventArgs e)
        {
            // The editor page reads these session keys; Session.Add replaces an existing value,
            // and "new" as the action tells it to create a policy on the given server. No policy
            // id is set on this path.
            Session.Add("pe_serverID", selectedNodeServerId.Value);
            Session.Add("pe_action", "new");

            // Writes the session id to the plugin log, passing false as the second argument.
            Plugin.writeLog("Session ID" + Session.SessionID, false);

            Response.Redirect("PolicyEditorERAv6.aspx");
        }

        /// <summary>
        /// Zaregistruje session premenne, ktore su informativne pre V6 policy editor. Ide najma o to, ako policy vytvarame alebo editujeme.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarEditV6_Click(object sender, EventArgs e)
        {
            // The edit path also stores the policy id, together with the action "edit", before
            // leaving for the same editor page.
            Session.Add("pe_policyID", selectedNodePolicyId.Value);
            Session.Add("pe_serverID", selectedNodeServerId.Value);
            Session.Add("pe_action", "edit");

            Response.Redirect("PolicyEditorERAv6.aspx");
        }

        /// <summary>
        /// Otvori formular pre assignment za klientov pre aktualnu policy
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarAssignPolicy_Click(object sender, EventArgs e)
        {
            // The targets in session are replaced by the policy's current assignments, so the
            // assignment page in the iframe starts from the saved state instead of an earlier
            // edit.
            Session.Remove("AssignedTargets");
            Session.Remove("eraServerID");
            Session.Add("eraServerID", selectedNodeServerId.Value);
            Session.Add("AssignedTargets", Common.Policy.getPolicyTargets(selectedNodePolicyId.Value));

            // Registered through ScriptManager so it also runs after a partial postback; it points
            // the modal iframe at the assignment page, which works with the session data prepared
            // just above.
            ScriptManager.RegisterStartupScript(this, typeof(Page), "UpdateAssignPolicy", "$(\"#modalAssignPolicyIframe\").attr('src', 'PolicyAssignment.aspx');", true);
        }

        /// <summary>
        /// Ulozi assignment skupinu klientov pre aktualnu selectnutu policy
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void actionBarAssignPolicySave_Click(object sender, EventArgs e)
        {
            // Without targets in session (for example after a save already removed them) nothing
            // is written and the properties view is not refreshed.
            if (Session["AssignedTargets"] != null)
            {
                //
                // Set flag 'pending_policy' on previously assigned machines
                //
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid IN (SELECT agentGuid from solveren.PolicyMachine WHERE policy_id = '" + SqlText(selectedNodePolicyId.Value) + "')");

                //
                // Delete all of the PolicyMachine entries
                //
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachine WHERE policy_id = '" + SqlText(selectedNodePolicyId.Value) + "'");

                // The order matters: machines holding the policy are flagged as pending before
                // their rows are deleted, so machines that lose the policy are flagged too; then
                // every target is inserted fresh.
                Dictionary<string, Classes.AssignmentTarget> assignedTarget = (Dictionary<string, Classes.AssignmentTarget>)Session["AssignedTargets"];
                foreach (KeyValuePair<string, Classes.AssignmentTarget> target in assignedTarget)
                {
                    // Only targets of type AGENT are written; targets of any other type are
                    // skipped without a message.
                    switch (target.Value.assignmentType)
                    {
                        case Classes.AssignmentType.AGENT:
                            // Each target has its own try block, so a failing insert or update for
                            // one machine is swallowed and the loop goes on with the rest.
                            try
                            {
                                ADOGateway.Execute("INSERT INTO solveren.PolicyMachine(policy_id,AgentGuid,MachineID) VALUES('" + SqlText(selectedNodePolicyId.Value) + "','" + SqlText(target.Value.agentGuid) + "','" + SqlText(target.Value.value) + "')");
                                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid = '" + SqlText(target.Value.agentGuid) + "'");
                            }
                            catch { }
                            break;
                    }
                }


                //
                // Zmaze asignement targettov v session, aby nebol nabuduce nacitany znova.
                //
                Session.Remove("AssignedTargets");
                // Clearing these keys makes the next assignment dialog load fresh data instead of
                // this finished edit.
                Session.Remove("selectAllAgents");
                Session.Remove("filterbyAssigned");


                //
                // Znovu hodi na screen(Updatne property paul), aby boli vidiet asignementy.
                //
                PolicyProperties pp = this.LoadControl("PolicyProperties.ascx") as PolicyProperties;
                // The properties control is rebuilt with the same policy id so the new assignments
                // show without a full page reload.
                pp.policyId = selectedNodePolicyId.Value;

                plDataProperties.Controls.Clear();
                plDataProperties.Controls.Add(pp);

                upDataProperties.Update();
            }
       }

        protected void actionBarDeleteSubmit_Click(object sender, EventArgs e)
        {
            // Delete runs only with the permission and when exactly one row links this policy to a
            // server in the user's partition; the redirect afterwards happens in every case, so a
            // refused delete simply reloads the page.
            if (funcDelete && ADOGateway.ExecuteScalarInt("SELECT COUNT(*) FROM solveren.PolicyData a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID WHERE a.ID = " + SqlNumber(selectedNodePolicyId.Value) + " AND b.PartitionID = '" + appSession.PartitionStr + "'") == 1)
            {
                Common.Policy.deletePolicy(selectedNodePolicyId.Value);
            }

            Response.Redirect(Request.RawUrl);
        }

        protected void actionBarAssignPolicyGroup_Click(object sender, EventArgs e)
        {
            // Group counterpart of actionBarAssignPolicy_Click: it stores the policy's current
            // group assignments as the targets and loads the group assignment page into the same
            // iframe.
            Session.Remove("AssignedTargets");
            Session.Remove("eraServerID");
            Session.Add("eraServerID", selectedNodeServerId.Value);
            Session.Add("AssignedTargets", Common.Policy.getPolicyGroupTargets(selectedNodePolicyId.Value));

            ScriptManager.RegisterStartupScript(this, typeof(Page), "UpdateAssignPolicy", "$(\"#modalAssignPolicyIframe\").attr('src', 'PolicyAssignmentGroup.aspx');", true);
        }

        protected void actionBarAssignPolicyGroupSave_Click(object sender, EventArgs e)
        {
            // Returns without doing anything when the session no longer holds targets, for example
            // after an earlier save already removed them.
            Dictionary<string, Classes.AssignmentTarget> assignedTarget = (Dictionary<string, Classes.AssignmentTarget>)Session["AssignedTargets"];
            if (assignedTarget == null)
            {
                return;
            }

            //
            // Unassign groups that were passed
            //
            DataTable agentGroupsDt = KaseyaFiltering.getKaseyaMachineGroups(false);
            // The GUIDs of the groups returned by the filtering call are joined with commas; for
            // example "g1" and "g2" give "g1,g2," and the trailing comma is trimmed before the
            // list goes into the IN clause.
            string groupGuidList = "";

            foreach (DataRow dr in agentGroupsDt.Rows)
            {
                groupGuidList += dr["groupGuid"].ToString() + ",";
            }

            // With no groups in that list, flagging and removal are skipped, and the new targets
            // are added on top of the existing assignments.
            if (groupGuidList != "")
            {
                // Agents in groups that hold this policy are flagged before the rows go away, so
                // machines that lose the policy through their group are flagged too.
                ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid IN (SELECT agentGuid FROM dbo.machNameTab WHERE machGroupGuid IN (SELECT Groupname FROM solveren.policymachinegroup where policy_id = " + SqlNumber(selectedNodePolicyId.Value) + "))");
                // Only assignments of groups in the returned list are removed; rows for other
                // groups holding this policy stay.
                ADOGateway.Execute("DELETE FROM solveren.PolicyMachineGroup WHERE GroupName IN (" + groupGuidList.TrimEnd(',') + ") AND policy_id = " + SqlNumber(selectedNodePolicyId.Value));
            }
            
            //
            // Do a new assignment
            //
            foreach (KeyValuePair<string, Classes.AssignmentTarget> target in assignedTarget)
            {
                // Each target's agentGuid value is stored as the group name of a new assignment
                // row.
                ADOGateway.Execute("INSERT INTO solveren.PolicyMachineGroup(policy_id,GroupName) VALUES('" + SqlText(selectedNodePolicyId.Value) + "','" + SqlText(target.Value.agentGuid) + "')");
            }
            // After inserting, agents in every group now assigned are flagged, so both groups that
            // keep the policy and newly added ones are marked pending.
            ADOGateway.Execute("UPDATE solveren.ClientMetaData SET pending_policy = 1 WHERE agentGuid IN (SELECT agentGuid FROM dbo.machNameTab WHERE machGroupGuid IN (SELECT Groupname FROM solveren.policymachinegroup where policy_id = " + SqlNumber(selectedNodePolicyId.Value) + "))");

            // Clearing these keys makes the next dialog start fresh instead of from this save.
            Session.Remove("AssignedTargets");
            Session.Remove("selectAllAgents");
            Session.Remove("filterbyAssigned");

            // Reloads the properties control for the same policy so the group assignments just
            // saved appear in the partial update.
            PolicyProperties pp = this.LoadControl("PolicyProperties.ascx") as PolicyProperties;
            pp.policyId = selectedNodePolicyId.Value;

            plDataProperties.Controls.Clear();
            plDataProperties.Controls.Add(pp);

            upDataProperties.Update();
        }
    }
}
