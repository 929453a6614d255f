<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.TaskProperties" %>
<h3><asp:Label ID="genHeader" runat="server" /></h3>
<table>
    <tr><td>Task name</td><td><asp:Label ID="genTaskName" runat="server" /></td></tr>
    <tr><td>Description</td><td><asp:Label ID="genTaskDescription" runat="server" /></td></tr>
    <tr><td>Type</td><td><asp:Label ID="genType" runat="server" /></td></tr>
    <tr><td>Client</td><td><asp:Label ID="genClientName" runat="server" /></td></tr>
    <tr><td>State</td><td><asp:Label ID="genClientState" runat="server" /></td></tr>
    <tr><td>State date</td><td><asp:Label ID="genStateDate" runat="server" /></td></tr>
    <tr><td>Details</td><td><asp:Label ID="genClientStateDetails" runat="server" /></td></tr>
</table>
