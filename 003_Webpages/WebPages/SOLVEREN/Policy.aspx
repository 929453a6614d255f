<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.Policy" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Policies</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div>
                    <asp:Button ID="actionBarNewV5" runat="server" Text="New" Visible="false" Enabled="false" OnClick="actionBarNewV5_Click" OnClientClick="showDialog('newV5Dialog');" />
                    <asp:Button ID="actionBarEditV5" runat="server" Text="Edit" Visible="false" Enabled="false" OnClick="actionBarEditV5_Click" OnClientClick="showDialog('editV5Dialog');" />
                    <asp:Button ID="actionBarNewV6" runat="server" Text="New" Visible="false" Enabled="false" OnClick="actionBarNewV6_Click" />
                    <asp:Button ID="actionBarEditV6" runat="server" Text="Edit" Visible="false" Enabled="false" OnClick="actionBarEditV6_Click" />
                    <asp:Button ID="actionBarDelete" runat="server" Text="Delete" Visible="false" Enabled="false" OnClientClick="return showDialog('deleteDialog');" />
                    <asp:Button ID="actionBarAssignPolicy" runat="server" Text="Assign Machines" Visible="false" Enabled="false" OnClick="actionBarAssignPolicy_Click" OnClientClick="showDialog('assignPolicyDialog'); el('assignPolicySaveGroup').classList.add('ui-helper-hidden'); el('assignPolicySaveAgent').classList.remove('ui-helper-hidden');" />
                    <asp:Button ID="actionBarAssignPolicyGroup" runat="server" Text="Assign Groups" Visible="false" Enabled="false" OnClick="actionBarAssignPolicyGroup_Click" OnClientClick="showDialog('assignPolicyDialog'); el('assignPolicySaveAgent').classList.add('ui-helper-hidden'); el('assignPolicySaveGroup').classList.remove('ui-helper-hidden');" />
                    <asp:Button ID="actionBarDisable" runat="server" Text="Disable" Visible="false" Enabled="false" OnClick="actionBarDisable_Click" />
                    <asp:Button ID="actionBarEnable" runat="server" Text="Enable" Visible="false" Enabled="false" OnClick="actionBarEnable_Click" />
                    <asp:Button ID="actionBarDownload" runat="server" Text="Download" Visible="false" Enabled="false" OnClick="actionBarDownload_Click" />
                    <asp:HiddenField ID="selectedNodeServerId" runat="server" />
                    <asp:HiddenField ID="selectedNodePolicyId" runat="server" />
                    <asp:HiddenField ID="uploadFileName" runat="server" />
                    <asp:HiddenField ID="v6PolicyProduct" runat="server" />
                    <asp:HiddenField ID="v6PolicyData" runat="server" />
                    <asp:Button ID="loadProperties" runat="server" CssClass="ui-helper-hidden" OnClick="loadProperties_Click" />
                </div>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="deleteDialog" class="ui-helper-hidden">
            Delete the selected policy?
            <asp:Button ID="actionBarDeleteSubmit" runat="server" Text="Delete" OnClick="actionBarDeleteSubmit_Click" />
            <input type="button" value="Cancel" onclick="hideDialog('deleteDialog');" />
        </div>

        <div id="assignPolicyDialog" class="ui-helper-hidden">
            <iframe id="modalAssignPolicyIframe" src="about:blank"></iframe>
            <span id="assignPolicySaveAgent"><asp:Button ID="actionBarAssignPolicySave" runat="server" Text="Save" OnClick="actionBarAssignPolicySave_Click" OnClientClick="hideDialog('assignPolicyDialog');" /></span>
            <span id="assignPolicySaveGroup"><asp:Button ID="actionBarAssignPolicyGroupSave" runat="server" Text="Save" OnClick="actionBarAssignPolicyGroupSave_Click" OnClientClick="hideDialog('assignPolicyDialog');" /></span>
            <input type="button" value="Cancel" onclick="hideDialog('assignPolicyDialog');" />
        </div>

        <div id="newV5Dialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel2" runat="server">
                <ContentTemplate>
                    Name: <asp:TextBox ID="modalNewNameV5" runat="server" />
                    <asp:CheckBox ID="modalNewIsDefaultV5" runat="server" Text="Default clients policy" />
                    <asp:Label ID="modalNewErrorV5" runat="server" />
                    <asp:Button ID="actionBarNewSaveV5" runat="server" Text="Save" OnClick="actionBarNewSaveV5_Click" />
                    <input type="button" value="Cancel" onclick="hideDialog('newV5Dialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
            Policy file: <iframe src="PutFile.aspx" onload="putFileLoaded(this, 'uploadFileName');"></iframe>
        </div>

        <div id="editV5Dialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel3" runat="server">
                <ContentTemplate>
                    Name: <asp:Label ID="modalEditNameV5" runat="server" />
                    <asp:CheckBox ID="modalEditIsDefaultV5" runat="server" Text="Default clients policy" />
                    <asp:Label ID="modalEditErrorV5" runat="server" />
                    <asp:Button ID="actionBarEditSaveV5" runat="server" Text="Save" OnClick="actionBarEditSaveV5_Click" />
                    <input type="button" value="Cancel" onclick="hideDialog('editV5Dialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
            Policy file: <iframe src="PutFile.aspx" onload="putFileLoaded(this, 'uploadFileName');"></iframe>
        </div>

        <asp:TreeView ID="policyTree" runat="server" ExpandDepth="1" />

        <asp:UpdatePanel ID="upDataProperties" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:PlaceHolder ID="plDataProperties" runat="server" />
                <asp:Label ID="genMachineId" runat="server" />
            </ContentTemplate>
            <Triggers>
                <asp:AsyncPostBackTrigger ControlID="actionBarAssignPolicySave" EventName="Click" />
                <asp:AsyncPostBackTrigger ControlID="actionBarAssignPolicyGroupSave" EventName="Click" />
            </Triggers>
        </asp:UpdatePanel>
    </form>
</body>
</html>
