<%@ Control Language="C#" EnableViewState="false" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.EndpointProperties" %>
<h3><asp:Label ID="genMachineId" runat="server" /></h3>
<ul>
    <li><asp:Literal ID="dataPropertiesNavGeneral" runat="server" Text="General" /></li>
    <li><asp:Literal ID="dataPropertiesNavNoClient" runat="server" Text="No Client" Visible="false" /></li>
    <li><asp:Literal ID="dataPropertiesNavThreats" runat="server" Text="Threats ()" /></li>
    <li><asp:Literal ID="dataPropertiesNavScans" runat="server" Text="Scans ()" /></li>
    <li><asp:Literal ID="dataPropertiesNavTasks" runat="server" Text="Tasks ()" /></li>
    <li><asp:Literal ID="dataPropertiesNavPolicies" runat="server" Text="Policies" /></li>
</ul>
<asp:Panel ID="NoClient" runat="server" Visible="false">
    This Kaseya agent is not matched to a SOLVEREN client. Use Client Matching to match it.
</asp:Panel>
<asp:Panel ID="General" runat="server">
    <table>
        <tr><td>Client name</td><td><asp:Label ID="genClientName" runat="server" /></td></tr>
        <tr><td>Computer name</td><td><asp:Label ID="genComputerName" runat="server" /></td></tr>
        <tr><td>Domain</td><td><asp:Label ID="genDomain" runat="server" /></td></tr>
        <tr><td>MAC address</td><td><asp:Label ID="genMacAddress" runat="server" /></td></tr>
        <tr><td>IP address</td><td><asp:Label ID="genIP" runat="server" /></td></tr>
        <tr><td>Operating system</td><td><asp:Label ID="genOS" runat="server" /></td></tr>
        <tr><td>Product</td><td><asp:Label ID="genProductName" runat="server" /></td></tr>
        <tr><td>Product version</td><td><asp:Label ID="genProductVersion" runat="server" /></td></tr>
        <tr><td>Virus signature database</td><td><asp:Label ID="genVirusSignatureDB" runat="server" /></td></tr>
        <tr><td>Protection status</td><td><asp:Label ID="genProtectionStatusText" runat="server" /></td></tr>
        <tr><td>Last scan</td><td><asp:Label ID="genLastScanDate" runat="server" /></td></tr>
        <tr><td>Last files scanned</td><td><asp:Label ID="genLastFilesScanned" runat="server" /></td></tr>
        <tr><td>Last files infected</td><td><asp:Label ID="genLastFilesInfected" runat="server" /></td></tr>
        <tr><td>Last files cleaned</td><td><asp:Label ID="genLastFilesCleaned" runat="server" /></td></tr>
        <tr><td>Primary server</td><td><asp:Label ID="genPrimaryServer" runat="server" /></td></tr>
        <tr><td>Last connected</td><td><asp:Label ID="genLastConnected" runat="server" /></td></tr>
    </table>
</asp:Panel>
<asp:Panel ID="Threats" runat="server">
    <asp:Label ID="threatMessage" runat="server" />
    <asp:GridView ID="threatGrid" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="date_occurred_local" HeaderText="Date" />
            <asp:BoundField DataField="threat" HeaderText="Threat" />
            <asp:BoundField DataField="action" HeaderText="Action" />
            <asp:BoundField DataField="object" HeaderText="Object" />
        </Columns>
    </asp:GridView>
</asp:Panel>
<asp:Panel ID="Scans" runat="server">
    <asp:Label ID="scanMessage" runat="server" />
    <asp:GridView ID="scanGrid" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="date_occurred_local" HeaderText="Date" />
            <asp:BoundField DataField="scanned_targets" HeaderText="Targets" />
            <asp:BoundField DataField="scanned" HeaderText="Scanned" />
            <asp:BoundField DataField="infected" HeaderText="Infected" />
            <asp:BoundField DataField="cleaned" HeaderText="Cleaned" />
        </Columns>
    </asp:GridView>
</asp:Panel>
<asp:Panel ID="Tasks" runat="server">
    <asp:Label ID="taskMessage" runat="server" />
    <asp:GridView ID="taskGrid" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="client_state_date_local" HeaderText="Date" />
            <asp:BoundField DataField="name" HeaderText="Task" />
            <asp:BoundField DataField="type" HeaderText="Type" />
            <asp:BoundField DataField="client_state" HeaderText="State" />
        </Columns>
    </asp:GridView>
</asp:Panel>
<asp:Panel ID="Policies" runat="server">
    <asp:Label ID="policyMessage" runat="server" />
    <asp:GridView ID="policyGrid" runat="server" AutoGenerateColumns="false" OnRowDataBound="policyGrid_RowDataBound">
        <Columns>
            <asp:BoundField DataField="policyAssignment" HeaderText="Assigned policies" />
        </Columns>
    </asp:GridView>
    <h4>Actual policies</h4>
    <asp:GridView ID="actualPolicyGrid" runat="server" />
    <h4>Requested policies</h4>
    <asp:GridView ID="requestedPolicyGrid" runat="server" />
</asp:Panel>
