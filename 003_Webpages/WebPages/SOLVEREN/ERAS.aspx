<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.ERAS" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>ERA Servers</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div>
                    <asp:Button ID="actionBarNew" runat="server" Text="New" Visible="false" Enabled="false" OnClick="actionBarNew_Click" OnClientClick="showDialog('wizardDialog');" />
                    <asp:Button ID="actionBarEdit" runat="server" Text="Edit" Visible="false" Enabled="false" OnClick="actionBarEdit_Click" OnClientClick="showDialog('wizardDialog');" />
                    <asp:Button ID="actionBarDelete" runat="server" Text="Delete" Visible="false" Enabled="false" OnClientClick="return showDialog('deleteDialog');" />
                    <asp:Button ID="actionBarRefresh" runat="server" Text="Refresh Data" Visible="false" Enabled="false" OnClick="actionBarRefresh_Click" />
                    <asp:HiddenField ID="selectedRows" runat="server" />
                    <asp:Button ID="loadProperties" runat="server" CssClass="ui-helper-hidden" OnClick="loadProperties_Click" />
                </div>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="deleteDialog" class="ui-helper-hidden">
            Delete the selected ERA server and all of its data?
            <asp:Button ID="actionBarDeleteSubmit" runat="server" Text="Delete" OnClick="actionBarDelete_Click" />
            <input type="button" value="Cancel" onclick="hideDialog('deleteDialog');" />
        </div>

        <div id="wizardDialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel3" runat="server">
                <ContentTemplate>
                    Name: <asp:TextBox ID="modalWizardName" runat="server" />
                    <asp:TextBox ID="modalWizardServerID" runat="server" CssClass="ui-helper-hidden" Text="0" />
                </ContentTemplate>
            </asp:UpdatePanel>
            <asp:UpdatePanel ID="UpdatePanel2" runat="server">
                <ContentTemplate>
                    ERA version:
                    <asp:DropDownList ID="modalWizardERAVersion" runat="server" AutoPostBack="true" OnSelectedIndexChanged="modalWizardERAVersion_SelectedIndexChanged">
                        <asp:ListItem Value="7" Text="ERA 7" />
                        <asp:ListItem Value="6" Text="ERA 6" />
                        <asp:ListItem Value="5" Text="ERA 5" />
                    </asp:DropDownList>
                    Address: <asp:TextBox ID="modalWizardAddress" runat="server" />
                    Port: <asp:TextBox ID="modalWizardPort" runat="server" Text="2223" />
                    Username: <asp:TextBox ID="modalWizardUsername" runat="server" />
                    Password: <asp:TextBox ID="modalWizardPassword" runat="server" />
                    <asp:Button ID="modalWizardTestConnection" runat="server" Text="Test Connection" OnClick="modalWizardTestConnection_Click" />
                    <asp:Label ID="modalWizardTestConnectionResult" runat="server" />
                </ContentTemplate>
            </asp:UpdatePanel>
            <asp:UpdatePanel ID="UpdatePanel4" runat="server">
                <ContentTemplate>
                    Refresh interval:
                    <asp:DropDownList ID="modalWizardRefreshInterval" runat="server">
                        <asp:ListItem Value="5" Text="5 Minutes" />
                        <asp:ListItem Value="10" Text="10 Minutes" />
                        <asp:ListItem Value="15" Text="15 Minutes" />
                        <asp:ListItem Value="30" Text="30 Minutes" />
                        <asp:ListItem Value="60" Text="60 Minutes" />
                    </asp:DropDownList>
                    <asp:Button ID="modalWizardFinish" runat="server" Text="Finish" OnClick="modalWizardFinish_Click" />
                    <input type="button" value="Cancel" onclick="hideDialog('wizardDialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <asp:GridView ID="dataGrid" runat="server" AutoGenerateColumns="false" data-select="3">
            <Columns>
                <asp:BoundField DataField="ID" HeaderStyle-CssClass="ui-helper-hidden" ItemStyle-CssClass="ui-helper-hidden" />
                <asp:BoundField DataField="Name" HeaderText="Name" />
                <asp:BoundField DataField="Address" HeaderText="Address" />
                <asp:BoundField DataField="Port" HeaderText="Port" />
                <asp:BoundField DataField="Version" HeaderText="Version" />
                <asp:BoundField DataField="RefreshInterval" HeaderText="Refresh Interval" />
                <asp:BoundField DataField="LastRefresh" HeaderText="Last Refresh" />
            </Columns>
        </asp:GridView>

        <asp:UpdatePanel ID="upDataProperties" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Label ID="genMachineId" runat="server" />
                <asp:PlaceHolder ID="plDataProperties" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
