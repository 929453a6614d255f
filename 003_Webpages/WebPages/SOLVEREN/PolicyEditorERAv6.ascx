<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyEditorERAv6" %>
<%-- ESET's configuration editor: configEngine/configEditor.js, its stand-in (stubs/Era/configEditor.js) --%>
Product: <select id="configEditorProduct"></select>
<br />
Settings:
<br />
<textarea id="configEditorSettings" rows="20" cols="100"></textarea>
<span id="configEditorMessage"></span>
<script type="text/javascript" src="configEngine/configEditor.js"></script>
<script type="text/javascript">
    var productParameter = <asp:Literal ID="productParameter" runat="server" />;
    var policyDataParameter = <asp:Literal ID="policyDataParameter" runat="server" />;
    configEditorStart(productParameter, policyDataParameter);
</script>
