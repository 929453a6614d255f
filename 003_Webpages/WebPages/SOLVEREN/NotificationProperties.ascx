<%@ Control Language="C#" EnableViewState="false" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.NotificationProperties" %>
<h3><asp:Label ID="genName" runat="server" /></h3>
<h4>Triggers</h4>
Cooldown: <asp:Label ID="propertiesTriggerCooldown" runat="server" />
<asp:GridView ID="propertiesTriggerGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="TableFriendlyName" HeaderText="Category" />
        <asp:BoundField DataField="ColumnFriendlyName" HeaderText="Field" />
        <asp:BoundField DataField="Operator" HeaderText="Operator" />
        <asp:BoundField DataField="Value" HeaderText="Value" />
    </Columns>
</asp:GridView>
<h4>Actions</h4>
<asp:GridView ID="propertiesActionSOLVERENGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="Type" HeaderText="SOLVEREN task" />
    </Columns>
</asp:GridView>
<asp:GridView ID="propertiesActionProcedureGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="Subject" HeaderText="Agent procedure" />
    </Columns>
</asp:GridView>
<asp:GridView ID="propertiesActionEmailGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="Parameters" HeaderText="E-mail to" />
        <asp:BoundField DataField="Subject" HeaderText="Subject" />
    </Columns>
</asp:GridView>
<asp:GridView ID="propertiesActionAlarmGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="Subject" HeaderText="Alarm" />
        <asp:BoundField DataField="Body" HeaderText="Message" />
    </Columns>
</asp:GridView>
<h4>Machines</h4>
<asp:GridView ID="propertiesMachineGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="MachineID" HeaderText="Machine ID" />
    </Columns>
</asp:GridView>
<h4>Log</h4>
<asp:GridView ID="propertiesLogGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="Date" HeaderText="Date" />
        <asp:BoundField DataField="MachineId" HeaderText="Machine ID" />
        <asp:BoundField DataField="Type" HeaderText="Action" />
    </Columns>
</asp:GridView>
