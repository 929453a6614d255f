<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.Task" %>
<%@ Register Src="PagingBar.ascx" TagPrefix="solveren" TagName="PagingBar" %>
<%@ Register Src="FilterBar.ascx" TagPrefix="solveren" TagName="FilterBar" %>
<%@ Register Src="ColumnSetManager.ascx" TagPrefix="solveren" TagName="ColumnSetManager" %>
<%@ Register Src="FeedbackForm.ascx" TagPrefix="solveren" TagName="FeedbackForm" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Tasks</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <solveren:FilterBar ID="filterBar" runat="server" />
        <div>
            <asp:Button ID="actionBarRefresh" runat="server" Text="Refresh Data" OnClick="actionBarRefresh_Click" />
            <asp:Button ID="showFeedbackForm" runat="server" Text="Feedback" OnClientClick="return showDialog('feedbackDialog');" />
            <asp:HiddenField ID="selectedRows" runat="server" />
            <asp:Button ID="loadProperties" runat="server" CssClass="ui-helper-hidden" OnClick="loadProperties_Click" />
            Columns:
            <ul onclick="columnManagerMenu(event.target.closest('li'));">
                <asp:Literal ID="columnManagerMenuItems" runat="server" />
            </ul>
        </div>

        <div id="columnManagerDialog" class="ui-helper-hidden">
            <solveren:ColumnSetManager ID="columnSetManager" runat="server" ColumnSetType="4" />
            <input type="button" value="Close" onclick="location.reload();" />
        </div>

        <div id="feedbackDialog" class="ui-helper-hidden">
            <solveren:FeedbackForm ID="feedbackForm" runat="server" />
            <input type="button" value="Close" onclick="hideDialog('feedbackDialog');" />
        </div>

        <solveren:PagingBar ID="pagingBar" runat="server" viewType="task" />
        <asp:GridView ID="dataGrid" runat="server" AutoGenerateColumns="false" AllowSorting="true" ShowHeaderWhenEmpty="true" OnSorting="dataGrid_Sorting" data-select="3" />

        <asp:UpdatePanel ID="upDataProperties" runat="server" UpdateMode="Conditional">
            <Triggers>
                <asp:AsyncPostBackTrigger ControlID="loadProperties" EventName="Click" />
            </Triggers>
            <ContentTemplate>
                <asp:PlaceHolder ID="plDataProperties" runat="server" />
                <asp:Label ID="genMachineId" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
