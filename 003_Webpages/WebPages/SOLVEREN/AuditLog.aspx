<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.AuditLog" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Audit Log</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:GridView ID="dataGrid" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:BoundField DataField="adminName" HeaderText="Administrator" />
                <asp:BoundField DataField="Action" HeaderText="Action" />
                <asp:BoundField DataField="Date" HeaderText="Date" />
            </Columns>
        </asp:GridView>
    </form>
</body>
</html>
