<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts.partHeader" %>
<asp:Panel ID="dashPartHeader" runat="server">
    <asp:Label ID="dashPartHeaderTitle" runat="server" />
    <input type="button" value="Edit" onclick="dashPartCommand('<%= getPartID() %>', 'actionBarDashboardPartEdit');" />
    <input type="button" value="Delete" onclick="dashPartCommand('<%= getPartID() %>', 'actionBarDashboardPartDelete');" />
</asp:Panel>
