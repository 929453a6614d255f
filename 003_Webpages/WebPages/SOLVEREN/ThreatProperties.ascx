<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.ThreatProperties" %>
<h3><asp:Label ID="propHeader" runat="server" /></h3>
<table>
    <tr><td>Computer name</td><td><asp:Label ID="propComputerName" runat="server" /></td></tr>
    <tr><td>MAC address</td><td><asp:Label ID="propMacAddress" runat="server" /></td></tr>
    <tr><td>Primary server</td><td><asp:Label ID="propPrimaryServer" runat="server" /></td></tr>
    <tr><td>Threat</td><td><asp:Label ID="propThreat" runat="server" /></td></tr>
    <tr><td>Action</td><td><asp:Label ID="propAction" runat="server" /></td></tr>
    <tr><td>Level</td><td><asp:Label ID="propLevel" runat="server" /></td></tr>
    <tr><td>Scanner</td><td><asp:Label ID="propScanner" runat="server" /></td></tr>
    <tr><td>Object</td><td><asp:Label ID="propObject" runat="server" /></td></tr>
    <tr><td>Name</td><td><asp:Label ID="propName" runat="server" /></td></tr>
    <tr><td>Information</td><td><asp:Label ID="propInformation" runat="server" /></td></tr>
    <tr><td>User</td><td><asp:Label ID="propUser" runat="server" /></td></tr>
    <tr><td>Date occurred</td><td><asp:Label ID="propDateOccurred" runat="server" /></td></tr>
    <tr><td>Date received</td><td><asp:Label ID="propDateReceived" runat="server" /></td></tr>
</table>
