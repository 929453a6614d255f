<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PagingBar" %>
<div>
    Go to: <asp:DropDownList ID="pagingGoTo" runat="server" AutoPostBack="true" OnSelectedIndexChanged="pagingGoTo_SelectedIndexChanged" />
    <asp:Button ID="pagingButtonBack" runat="server" Text="Back" OnClick="pagingButtonBack_Click" />
    <asp:Button ID="pagingButtonNext" runat="server" Text="Next" OnClick="pagingButtonNext_Click" />
    Show:
    <asp:DropDownList ID="pagingShow" runat="server" AutoPostBack="true" OnSelectedIndexChanged="pagingShow_SelectedIndexChanged">
        <asp:ListItem Value="10" Text="10" />
        <asp:ListItem Value="25" Text="25" />
        <asp:ListItem Value="50" Text="50" />
        <asp:ListItem Value="100" Text="100" />
    </asp:DropDownList>
    <span id="pagingCountLabel" runat="server"></span>
    <asp:Label ID="pagingCount" runat="server" Text="0" />
</div>
