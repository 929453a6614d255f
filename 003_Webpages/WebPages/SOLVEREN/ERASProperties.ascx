<%@ Control Language="C#" EnableViewState="false" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.ERASProperties" %>
<h3><asp:Label ID="genMachineId" runat="server" /></h3>
<table>
    <tr><td>Hostname</td><td><asp:Label ID="genHostname" runat="server" /></td></tr>
    <tr><td>Port</td><td><asp:Label ID="genPort" runat="server" /></td></tr>
    <tr><td>Version</td><td><asp:Label ID="genVersion" runat="server" /></td></tr>
    <tr><td>Refresh interval</td><td><asp:Label ID="genRefreshInterval" runat="server" /></td></tr>
    <tr><td>Last refresh</td><td><asp:Label ID="genLastRefresh" runat="server" /></td></tr>
</table>
<h4>Licenses</h4>
<asp:GridView ID="licenseGrid" runat="server" />
<h4>License usage</h4>
<asp:GridView ID="licenseClientsGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="product_name" HeaderText="Product" />
        <asp:BoundField DataField="usageCount" HeaderText="Clients" />
    </Columns>
</asp:GridView>
<h4>Clients</h4>
<asp:GridView ID="clientGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="statusIcon" HtmlEncode="false" />
        <asp:BoundField DataField="MachineID" HeaderText="Machine ID" />
        <asp:BoundField DataField="client_name" HeaderText="Client Name" />
        <asp:BoundField DataField="last_connected_local" HeaderText="Last Connected" />
    </Columns>
</asp:GridView>
<h4>Unmatched clients</h4>
<asp:GridView ID="rogueGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="client_name" HeaderText="Client Name" />
        <asp:BoundField DataField="last_connected" HeaderText="Last Connected" />
    </Columns>
</asp:GridView>
