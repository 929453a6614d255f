<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.PluginOptions" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Plug-in Options</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div>
                    <asp:Button ID="actionBarSave" runat="server" Text="Save" Visible="false" OnClick="actionBarSave_Click" />
                    <asp:Label ID="actionBarLabel" runat="server" />
                    Version: <asp:Label ID="actionBarVersion" runat="server" />
                    <asp:Label ID="actionBarCurrentVersion" runat="server" />
                </div>
                <table>
                    <tr><td>Debug mode</td><td>
                        <asp:DropDownList ID="optionDebugMode" runat="server" AutoPostBack="true" OnSelectedIndexChanged="optionChanged_SelectedIndexChanged">
                            <asp:ListItem Value="0" Text="Off" />
                            <asp:ListItem Value="1" Text="On" />
                        </asp:DropDownList></td></tr>
                    <tr><td>Clean up data older than</td><td>
                        <asp:DropDownList ID="optionCleanup" runat="server" AutoPostBack="true" OnSelectedIndexChanged="optionChanged_SelectedIndexChanged">
                            <asp:ListItem Value="0" Text="Never" />
                            <asp:ListItem Value="7" Text="7 Days" />
                            <asp:ListItem Value="14" Text="14 Days" />
                            <asp:ListItem Value="30" Text="30 Days" />
                            <asp:ListItem Value="60" Text="60 Days" />
                            <asp:ListItem Value="90" Text="90 Days" />
                            <asp:ListItem Value="180" Text="180 Days" />
                            <asp:ListItem Value="365" Text="365 Days" />
                        </asp:DropDownList></td></tr>
                    <tr><td>Service</td><td>
                        <asp:Label ID="optionService" runat="server" />
                        <asp:Button ID="optionRepairService" runat="server" Text="Repair Service" Visible="false" OnClick="optionRepairService_Click" /></td></tr>
                    <tr><td>Deployment scripts</td><td>
                        <asp:Label ID="optionDeploymentScripts" runat="server" />
                        <asp:Button ID="optionRepairDeploymentScripts" runat="server" Text="Repair Scripts" Visible="false" OnClick="optionRepairDeploymentScripts_Click" /></td></tr>
                    <tr><td>Client matching</td><td>
                        <input type="button" id="resetMatches" runat="server" value="Reset Matches" onclick="showDialog('resetMatchesDialog');" /></td></tr>
                </table>
                <div id="resetMatchesDialog" class="ui-helper-hidden">
                    Reset the matches of all Kaseya agents to SOLVEREN clients?
                    <asp:Button ID="resetMatchesSubmit" runat="server" Text="Reset" OnClick="resetMatchesSubmit_Click" OnClientClick="hideDialog('resetMatchesDialog');" />
                    <input type="button" value="Cancel" onclick="hideDialog('resetMatchesDialog');" />
                </div>
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
