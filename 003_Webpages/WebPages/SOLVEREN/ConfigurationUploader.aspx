<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.ConfigurationUploader" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Configuration Upload</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="uploadForm" runat="server" enctype="multipart/form-data">
        <asp:FileUpload ID="uploaderFile" runat="server" />
        <asp:Button ID="uploaderButton" runat="server" Text="Upload" OnClick="uploaderButton_Click" />
        <asp:Label ID="uploaderException" runat="server" />
        <asp:Label ID="uploaderFileName" runat="server" />
    </form>
</body>
</html>
