<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.DeploymentPackage" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Deployment Packages</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div id="actionBar" runat="server">
                    <asp:Button ID="actionBarNew" runat="server" Text="New" Visible="false" Enabled="false" OnClick="actionBarNew_Click" />
                    <asp:Button ID="actionBarEdit" runat="server" Text="Edit" Visible="false" Enabled="false" OnClick="actionBarEdit_Click" />
                    <asp:Button ID="actionBarDelete" runat="server" Text="Delete" Visible="false" Enabled="false" OnClientClick="return showDialog('deleteDialog');" />
                    <asp:Button ID="actionBarShare" runat="server" Text="Share" Visible="false" Enabled="false" OnClick="actionBarShare_Click" OnClientClick="showDialog('shareDialog');" />
                    <asp:HiddenField ID="selectedRows" runat="server" />
                    <asp:Button ID="loadProperties" runat="server" CssClass="ui-helper-hidden" OnClick="loadProperties_Click" />
                </div>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="deleteDialog" class="ui-helper-hidden">
            Delete the selected deployment package?
            <asp:Button ID="actionBarDeleteSubmit" runat="server" Text="Delete" OnClick="actionBarDelete_Click" />
            <input type="button" value="Cancel" onclick="hideDialog('deleteDialog');" />
        </div>

        <asp:UpdatePanel ID="UpdatePanel3" runat="server">
            <ContentTemplate>
                <asp:Panel ID="pnEditPackage" runat="server" Visible="false">
                    <h3><asp:Label ID="lbEditPackageHeader" runat="server" /></h3>
                    <table>
                        <tr><td>Name</td><td><asp:TextBox ID="tbEditPackageName" runat="server" /></td></tr>
                        <tr><td>ERA server</td><td><asp:DropDownList ID="ddlEditPackageServer" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlEditPackageServer_SelectedIndexChanged" /></td></tr>
                        <tr id="trEditPackageServerAddress" runat="server"><td>Server address</td><td><asp:TextBox ID="tbEditPackageServerAddress" runat="server" /></td></tr>
                        <tr id="trEditPackageAgentPort" runat="server"><td>Agent port</td><td><asp:TextBox ID="tbEditPackageAgentPort" runat="server" /></td></tr>
                        <tr id="trEditPackageProductRow" runat="server"><td>Product</td><td><asp:DropDownList ID="ddlEditPackageProduct" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlEditPackageProduct_SelectedIndexChanged" /></td></tr>
                        <tr id="trEditPackageLanguage" runat="server"><td>Language</td><td>
                            <asp:DropDownList ID="ddlEditPackageLanguage" runat="server">
                                <asp:ListItem Value="enu" Text="English" />
                                <asp:ListItem Value="deu" Text="German" />
                                <asp:ListItem Value="fra" Text="French" />
                                <asp:ListItem Value="esn" Text="Spanish" />
                                <asp:ListItem Value="ita" Text="Italian" />
                                <asp:ListItem Value="plk" Text="Polish" />
                                <asp:ListItem Value="rus" Text="Russian" />
                                <asp:ListItem Value="sky" Text="Slovak" />
                            </asp:DropDownList></td></tr>
                        <tr id="trEditPackagev6License" runat="server"><td>License</td><td><asp:DropDownList ID="ddlEditPackageLicense" runat="server" /></td></tr>
                        <tr id="trEditPackagev6Cert" runat="server"><td>Agent certificate</td><td><asp:DropDownList ID="ddlEditPackageCert" runat="server" /></td></tr>
                        <tr id="trEditPackagev6CertPass" runat="server"><td>Certificate passphrase</td><td><asp:TextBox ID="tbEditPackageCertPassphrase" runat="server" /></td></tr>
                        <tr id="trEditPackagev5EAVUser" runat="server"><td>Update username</td><td><asp:TextBox ID="tbEditPackageEAVUser" runat="server" /></td></tr>
                        <tr id="trEditPackagev5EAVPass" runat="server"><td>Update password</td><td><asp:TextBox ID="tbEditPackageEAVPass" runat="server" /></td></tr>
                        <tr id="trEditPackageWindows32" runat="server"><td>Windows 32-bit installer</td><td>
                            <iframe src="PutFile.aspx" onload="putFileLoaded(this, 'upEditPackageWindows32Installer');"></iframe>
                            <asp:HiddenField ID="upEditPackageWindows32Installer" runat="server" /></td></tr>
                        <tr id="trEditPackageWindows64" runat="server"><td>Windows 64-bit installer</td><td>
                            <iframe src="PutFile.aspx" onload="putFileLoaded(this, 'upEditPackageWindows64Installer');"></iframe>
                            <asp:HiddenField ID="upEditPackageWindows64Installer" runat="server" /></td></tr>
                        <tr id="trEditPackageMac" runat="server"><td>macOS installer</td><td>
                            <iframe src="PutFile.aspx" onload="putFileLoaded(this, 'upEditPackageMacInstaller');"></iframe>
                            <asp:HiddenField ID="upEditPackageMacInstaller" runat="server" /></td></tr>
                    </table>
                    <asp:HiddenField ID="hfEditPackageCurrentID" runat="server" />
                    <asp:Button ID="btnEditPackageSave" runat="server" Text="Save" OnClick="btnEditPackageSave_Click" />
                    <asp:Button ID="btnEditPackageCancel" runat="server" Text="Cancel" OnClick="btnEditPackageCancel_Click" />
                    <span id="lbEditPackageError" runat="server"></span>
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <asp:Panel ID="dataPanel" runat="server">
            <asp:GridView ID="dataGrid" runat="server" AutoGenerateColumns="false" ShowHeaderWhenEmpty="true" data-select="1">
                <Columns>
                    <asp:BoundField DataField="ID" HeaderStyle-CssClass="ui-helper-hidden" ItemStyle-CssClass="ui-helper-hidden" />
                    <asp:BoundField DataField="Name" HeaderText="Name" />
                    <asp:BoundField DataField="primary_server" HeaderText="ERA Server" />
                    <asp:TemplateField HeaderText="Product">
                        <ItemTemplate><%# getProductFromCode(Eval("Product").ToString()) %></ItemTemplate>
                    </asp:TemplateField>
                </Columns>
            </asp:GridView>
        </asp:Panel>

        <div id="shareDialog" class="ui-helper-hidden">
            <asp:PlaceHolder ID="PlaceHolder1" runat="server" />
            <input type="button" value="Close" onclick="hideDialog('shareDialog');" />
        </div>
    </form>
</body>
</html>
