<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.FilterBar" %>
<div>
    Machine ID: <asp:TextBox ID="filterMachineID" runat="server" />
    <asp:Button ID="filterMachineIDButton" runat="server" Text="Apply" OnClick="filterMachineIDButton_Click" />
    Machine group:
    <asp:DropDownList ID="filterMachineGroup" runat="server" AutoPostBack="true" OnSelectedIndexChanged="filterMachineGroup_SelectedIndexChanged">
        <asp:ListItem Value="" Text="All Groups" />
    </asp:DropDownList>
    View:
    <asp:DropDownList ID="filterView" runat="server" AutoPostBack="true" OnSelectedIndexChanged="filterView_SelectedIndexChanged">
        <asp:ListItem Value="0" Text="No View" />
    </asp:DropDownList>
    <asp:Button ID="filterViewReset" runat="server" Text="Reset" OnClick="filterViewReset_Click" />
</div>
