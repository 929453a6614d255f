<%@ Control Language="C#" EnableViewState="false" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyProperties" %>
<h3><asp:Label ID="genMachineId" runat="server" /></h3>
<h4><asp:Literal ID="dataPropertiesNavMachines" runat="server" Text="Machines (0)" /></h4>
<asp:Label ID="propertiesMachineLabel" runat="server" Text="No machines assigned." Visible="false" />
<asp:GridView ID="propertiesMachineGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:BoundField DataField="MachineID" HeaderText="Machine ID" />
    </Columns>
</asp:GridView>
<h4><asp:Literal ID="dataPropertiesNavGroups" runat="server" Text="Groups (0)" /></h4>
<asp:Label ID="propertiesGroupLabel" runat="server" Text="No groups assigned." Visible="false" />
<asp:GridView ID="propertiesGroupGrid" runat="server" AutoGenerateColumns="false">
    <Columns>
        <asp:TemplateField HeaderText="Group ID">
            <ItemTemplate><%# Eval("Key") %></ItemTemplate>
        </asp:TemplateField>
        <asp:TemplateField HeaderText="Group">
            <ItemTemplate><%# Eval("Value.value") %></ItemTemplate>
        </asp:TemplateField>
    </Columns>
</asp:GridView>
