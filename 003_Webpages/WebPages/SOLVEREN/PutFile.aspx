<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PutFile" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Upload</title>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <Triggers>
                <asp:PostBackTrigger ControlID="uploadFacade" />
            </Triggers>
            <ContentTemplate>
                <asp:FileUpload ID="uploadControl" runat="server" />
                <asp:Button ID="uploadFacade" runat="server" Text="Upload" />
                <asp:Button ID="uploadCancel" runat="server" Text="Remove" Visible="false" OnClick="uploadCancel_Click" />
                <asp:Label ID="uploadLabel" runat="server" />
                <asp:Label ID="uploadLabelError" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
