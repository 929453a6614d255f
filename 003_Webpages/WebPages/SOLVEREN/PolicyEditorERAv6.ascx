<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyEditorERAv6" %>
<%-- ESET's configuration editor is not available here: the policy product and data are edited as text;
     policyEditorSubmit() (js/solveren.js) copies them into the page's hidden fields before saving. --%>
Product: <input type="text" id="policyEditorProduct" />
<br />
Policy data:
<br />
<textarea id="policyEditorData" rows="20" cols="100"></textarea>
<script type="text/javascript">
    var productParameter = <asp:Literal ID="productParameter" runat="server" />;
    var policyDataParameter = <asp:Literal ID="policyDataParameter" runat="server" />;
    document.getElementById('policyEditorProduct').value = productParameter || '';
    document.getElementById('policyEditorData').value = policyDataParameter || '';
</script>
