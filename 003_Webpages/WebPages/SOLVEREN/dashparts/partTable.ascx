<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts.partTable" %>
<asp:GridView ID="dashPartTable" runat="server" />
