<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.dashparts.partLineChart" %>
<asp:Panel ID="dashPartChart" runat="server" />
<script type="text/x-dashchart">
    dashChart('<%= dashPartChart.ClientID %>', [<asp:Literal ID="ChartData" runat="server" />], '<asp:Literal ID="xTooltip" runat="server" />', '<asp:Literal ID="yTooltip" runat="server" />');
</script>
