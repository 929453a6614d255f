<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.Dashboard" %>
<%@ Register Src="FeedbackForm.ascx" TagPrefix="solveren" TagName="FeedbackForm" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Dashboard</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <asp:Panel ID="actionBar" runat="server">
                    <asp:DropDownList ID="actionBarDashboardDdl" runat="server" AutoPostBack="true" OnSelectedIndexChanged="actionBarDashboardDdl_SelectedIndexChanged" />
                    <asp:Button ID="actionBarNew" runat="server" Text="New Dashboard" OnClick="actionBarNew_Click" OnClientClick="showDialog('dashboardDialog');" />
                    <asp:Button ID="actionBarDelete" runat="server" Text="Delete Dashboard" Visible="false" OnClick="actionBarDelete_Click" OnClientClick="return confirm('Delete this dashboard?');" />
                    <asp:HiddenField ID="currentDashPartID" runat="server" />
                    <asp:Button ID="actionBarDashboardPartDelete" runat="server" CssClass="ui-helper-hidden" OnClick="actionBarDashboardPartDelete_Click" />
                    <asp:Button ID="actionBarDashboardPartEdit" runat="server" CssClass="ui-helper-hidden" OnClick="actionBarDashboardPartEdit_Click" />
                    <asp:Button ID="showFeedbackForm" runat="server" Text="Feedback" OnClientClick="return showDialog('feedbackDialog');" />
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="feedbackDialog" class="ui-helper-hidden">
            <solveren:FeedbackForm ID="feedbackForm" runat="server" />
            <input type="button" value="Close" onclick="hideDialog('feedbackDialog');" />
        </div>

        <asp:UpdatePanel ID="position1UP" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Panel ID="dashboardPartPosition1" runat="server" Visible="false">
                    <asp:Button ID="dashPartAdd1" runat="server" Text="Add Part" OnClick="dashPartAdd_Click" OnClientClick="dashPartAdd(1);" />
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <asp:UpdatePanel ID="position2UP" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Panel ID="dashboardPartPosition2" runat="server" Visible="false">
                    <asp:Button ID="dashPartAdd2" runat="server" Text="Add Part" OnClick="dashPartAdd_Click" OnClientClick="dashPartAdd(2);" />
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <asp:UpdatePanel ID="position3UP" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Panel ID="dashboardPartPosition3" runat="server" Visible="false">
                    <asp:Button ID="dashPartAdd3" runat="server" Text="Add Part" OnClick="dashPartAdd_Click" OnClientClick="dashPartAdd(3);" />
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <asp:UpdatePanel ID="position4UP" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Panel ID="dashboardPartPosition4" runat="server" Visible="false">
                    <asp:Button ID="dashPartAdd4" runat="server" Text="Add Part" OnClick="dashPartAdd_Click" OnClientClick="dashPartAdd(4);" />
                </asp:Panel>
            </ContentTemplate>
        </asp:UpdatePanel>

        <div id="dashboardDialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel4" runat="server">
                <ContentTemplate>
                    Name: <asp:TextBox ID="modalDashboardName" runat="server" />
                    <asp:Button ID="actionBarDashboardNew" runat="server" Text="Create" OnClick="actionBarDashboardNew_Click" OnClientClick="hideDialog('dashboardDialog');" />
                    <input type="button" value="Cancel" onclick="hideDialog('dashboardDialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="dashboardPartDialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel3" runat="server">
                <ContentTemplate>
                    <asp:HiddenField ID="modalDashboardPartPosition" runat="server" />
                    Name: <asp:TextBox ID="modalDashboardPartName" runat="server" />
                    Type:
                    <asp:DropDownList ID="modalDashboardPartType" runat="server">
                        <asp:ListItem Value="pie" Text="Pie Chart" />
                        <asp:ListItem Value="line" Text="Line Chart" />
                        <asp:ListItem Value="bar" Text="Bar Chart" />
                    </asp:DropDownList>
                    X: <asp:DropDownList ID="modalDashboardPartX" runat="server" AutoPostBack="true" OnSelectedIndexChanged="modalDashboardPartX_SelectedIndexChanged" />
                    Y: <asp:DropDownList ID="modalDashboardPartY" runat="server" AutoPostBack="true" OnSelectedIndexChanged="modalDashboardPartY_SelectedIndexChanged" />
                    <asp:CheckBox ID="modalDashboardIncludeNull" runat="server" Text="Include empty values" />
                    Limit:
                    <asp:DropDownList ID="modalDashboardLimit" runat="server">
                        <asp:ListItem Value="5" Text="Top 5" />
                        <asp:ListItem Value="10" Text="Top 10" />
                        <asp:ListItem Value="25" Text="Top 25" />
                        <asp:ListItem Value="50" Text="Top 50" />
                        <asp:ListItem Value="100" Text="Top 100" />
                    </asp:DropDownList>
                    Order by: <asp:DropDownList ID="modalDashboardOrderBy" runat="server" />
                    <asp:DropDownList ID="modalDashboardOrderByDirection" runat="server">
                        <asp:ListItem Value="ASC" Text="Ascending" />
                        <asp:ListItem Value="DESC" Text="Descending" />
                    </asp:DropDownList>
                    <asp:Button ID="actionBarDashboardPartAdd" runat="server" Text="Save" OnClick="actionBarDashboardPartAdd_Click" OnClientClick="hideDialog('dashboardPartDialog');" />
                    <input type="button" value="Cancel" onclick="hideDialog('dashboardPartDialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>
    </form>
</body>
</html>
