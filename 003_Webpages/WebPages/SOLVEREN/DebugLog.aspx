<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.DebugLog" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Debug Log</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:GridView ID="pluginLog" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="50" OnPageIndexChanging="pluginLog_PageIndexChanging">
            <Columns>
                <asp:BoundField DataField="Date" HeaderText="Date" />
                <asp:BoundField DataField="Message" HeaderText="Message" />
            </Columns>
        </asp:GridView>
    </form>
</body>
</html>
