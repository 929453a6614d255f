<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.ScanProperties" %>
<h3><asp:Label ID="propHeader" runat="server" /></h3>
<table>
    <tr><td>Computer name</td><td><asp:Label ID="propComputerName" runat="server" /></td></tr>
    <tr><td>MAC address</td><td><asp:Label ID="propMacAddress" runat="server" /></td></tr>
    <tr><td>Primary server</td><td><asp:Label ID="propPrimaryServer" runat="server" /></td></tr>
    <tr><td>Scanned targets</td><td><asp:Label ID="propTarget" runat="server" /></td></tr>
    <tr><td>Scanned</td><td><asp:Label ID="propScanned" runat="server" /></td></tr>
    <tr><td>Infected</td><td><asp:Label ID="propInfected" runat="server" /></td></tr>
    <tr><td>Cleaned</td><td><asp:Label ID="propCleaned" runat="server" /></td></tr>
    <tr><td>Status</td><td><asp:Label ID="propStatus" runat="server" /></td></tr>
    <tr><td>User</td><td><asp:Label ID="propUser" runat="server" /></td></tr>
    <tr><td>Scanner</td><td><asp:Label ID="propScanner" runat="server" /></td></tr>
    <tr><td>Date occurred</td><td><asp:Label ID="propDateOccurred" runat="server" /></td></tr>
    <tr><td>Date received</td><td><asp:Label ID="propDateReceived" runat="server" /></td></tr>
</table>
