<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.Endpoint" %>
<%@ Register Src="PagingBar.ascx" TagPrefix="solveren" TagName="PagingBar" %>
<%@ Register Src="FilterBar.ascx" TagPrefix="solveren" TagName="FilterBar" %>
<%@ Register Src="ColumnSetManager.ascx" TagPrefix="solveren" TagName="ColumnSetManager" %>
<%@ Register Src="FeedbackForm.ascx" TagPrefix="solveren" TagName="FeedbackForm" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Endpoints</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <solveren:FilterBar ID="filterBar" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div>
                    <asp:Button ID="actionBarScan" runat="server" Text="Scan" Visible="false" Enabled="false" OnClick="actionBarScan_Click" />
                    <asp:Button ID="actionBarUpdate" runat="server" Text="Update" Visible="false" Enabled="false" OnClick="actionBarUpdate_Click" />
                    <asp:Button ID="actionBarActivate" runat="server" Text="Activate..." Visible="false" Enabled="false" OnClientClick="return showDialog('activationDialog');" />
                    <asp:Button ID="actionBarAssignPolicy" runat="server" Text="Assign Policy" Visible="false" Enabled="false" OnClientClick="return toggleDialog('assignPolicyMenu');" />
                    <asp:Button ID="actionbarClientMatching" runat="server" Text="Client Matching..." Visible="false" Enabled="false" OnClientClick="return showDialog('clientMatchingDialog');" />
                    <asp:Button ID="actionBarDeployment" runat="server" Text="Deployment" Visible="false" Enabled="false" OnClientClick="return toggleDialog('deploymentMenu');" />
                    <asp:Button ID="actionBarRefresh" runat="server" Text="Refresh Data" OnClick="actionBarRefresh_Click" />
                    <asp:Button ID="showFeedbackForm" runat="server" Text="Feedback" OnClientClick="return showDialog('feedbackDialog');" />
                    <asp:Button ID="actionBarPolicySubmit" runat="server" CssClass="ui-helper-hidden" OnClick="actionBarPolicySubmit_Click" />
                    <asp:HiddenField ID="selectedPolicy" runat="server" />
                    <asp:HiddenField ID="selectedRows" runat="server" />
                    <asp:Button ID="loadProperties" runat="server" CssClass="ui-helper-hidden" OnClick="loadProperties_Click" />
                    Columns:
                    <ul onclick="columnManagerMenu(event.target.closest('li'));">
                        <asp:Literal ID="columnManagerMenuItems" runat="server" />
                    </ul>
                </div>
            </ContentTemplate>
        </asp:UpdatePanel>

        <asp:UpdatePanel ID="UpdatePanel2" runat="server">
            <ContentTemplate>
                <ul id="assignPolicyMenu" class="ui-helper-hidden" onclick="assignPolicyMenu(event.target.closest('li'));">
                    <asp:Literal ID="assignPolicyMenuItems" runat="server" />
                </ul>
                <ul id="deploymentMenu" class="ui-helper-hidden" onclick="deploymentMenu(event.target.closest('li'));">
                    <asp:Literal ID="deploymentMenuItems" runat="server" />
                </ul>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="activationDialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel5" runat="server">
                <ContentTemplate>
                    License: <asp:DropDownList ID="modalActivationLicense" runat="server" />
                    <asp:Button ID="actionBarActivateSubmit" runat="server" Text="Activate" OnClick="actionBarActivateSubmit_Click" OnClientClick="hideDialog('activationDialog');" />
                    <input type="button" value="Cancel" onclick="hideDialog('activationDialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="installDialogPanel" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel3" runat="server">
                <ContentTemplate>
                    Deployment package:
                    <asp:DropDownList ID="modalDeploymentPackage" runat="server" AutoPostBack="true" OnSelectedIndexChanged="modalDeploymentPackage_SelectedIndexChanged" OnDataBound="modalDeploymentPackage_DataBound" />
                    Server: <asp:Label ID="modalDeploymentServer" runat="server" />
                    Product: <asp:Label ID="modalDeploymentProduct" runat="server" />
                    <asp:Label ID="modalDeploymentError" runat="server" />
                    <asp:Button ID="actionBarInstallSubmit" runat="server" Text="Install" OnClick="actionBarInstallSubmit_Click" />
                    <input type="button" value="Cancel" onclick="hideDialog('installDialogPanel');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="uninstallDialogPanel" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel4" runat="server">
                <ContentTemplate>
                    SOLVEREN uninstall password: <asp:TextBox ID="modalDeploymentUninstallPassword" runat="server" TextMode="Password" />
                    ERA agent uninstall password: <asp:TextBox ID="modalDeploymentAgentUninstallPassword" runat="server" TextMode="Password" />
                    <asp:Button ID="actionBarUninstallSubmit" runat="server" Text="Uninstall" OnClick="actionBarUnInstallSubmit_Click" OnClientClick="hideDialog('uninstallDialogPanel');" />
                    <input type="button" value="Cancel" onclick="hideDialog('uninstallDialogPanel');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="clientMatchingDialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="clientMatchingUp" runat="server">
                <ContentTemplate>
                    Kaseya agent: <asp:Label ID="clientMatchingCurrentAgent" runat="server" />
                    SOLVEREN client: <asp:DropDownList ID="clientMatchingDdl" runat="server" />
                    <asp:Button ID="clientMatchingSaveButton" runat="server" Text="Save" OnClick="clientMatchingSaveButton_Click" />
                    <input type="button" value="Cancel" onclick="hideDialog('clientMatchingDialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="columnManagerDialog" class="ui-helper-hidden">
            <solveren:ColumnSetManager ID="columnSetManager" runat="server" ColumnSetType="1" />
            <input type="button" value="Close" onclick="location.reload();" />
        </div>

        <div id="feedbackDialog" class="ui-helper-hidden">
            <solveren:FeedbackForm ID="feedbackForm" runat="server" />
            <input type="button" value="Close" onclick="hideDialog('feedbackDialog');" />
        </div>

        <solveren:PagingBar ID="pagingBar" runat="server" viewType="endpoint" />
        <asp:GridView ID="dataGrid" runat="server" AutoGenerateColumns="false" AllowSorting="true" ShowHeaderWhenEmpty="true" OnSorting="dataGrid_Sorting" data-select="3" />

        <asp:UpdatePanel ID="upDataProperties" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:PlaceHolder ID="plDataProperties" runat="server" />
                <asp:Label ID="genMachineId" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
