<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyEditorERAv6_iframe" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Policy Editor</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <iframe src="PolicyEditorERAv6.aspx?r=<%= getRandom() %>"></iframe>
    </form>
</body>
</html>
