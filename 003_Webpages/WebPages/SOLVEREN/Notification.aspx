<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.Notification" %>
<%@ Register Src="FeedbackForm.ascx" TagPrefix="solveren" TagName="FeedbackForm" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Notifications</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <div>
                    <asp:Button ID="actionBarNew" runat="server" Text="New" Visible="false" Enabled="false" OnClick="actionBarNew_Click" />
                    <asp:Button ID="actionBarEdit" runat="server" Text="Edit" Visible="false" Enabled="false" OnClick="actionBarEdit_Click" />
                    <asp:Button ID="actionBarDelete" runat="server" Text="Delete" Visible="false" Enabled="false" OnClick="actionBarDelete_Click" OnClientClick="return confirm('Delete the selected notification?');" />
                    <asp:HiddenField ID="selectedRows" runat="server" />
                    <asp:Button ID="loadProperties" runat="server" CssClass="ui-helper-hidden" OnClick="loadProperties_Click" />
                    <asp:Button ID="showFeedbackForm" runat="server" Text="Feedback" OnClientClick="return showDialog('feedbackDialog');" />
                </div>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="feedbackDialog" class="ui-helper-hidden">
            <solveren:FeedbackForm ID="feedbackForm" runat="server" />
            <input type="button" value="Close" onclick="hideDialog('feedbackDialog');" />
        </div>

        <asp:GridView ID="dataGrid" runat="server" AutoGenerateColumns="false" data-select="3">
            <Columns>
                <asp:BoundField DataField="ID" HeaderStyle-CssClass="ui-helper-hidden" ItemStyle-CssClass="ui-helper-hidden" />
                <asp:BoundField DataField="Name" HeaderText="Name" />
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
