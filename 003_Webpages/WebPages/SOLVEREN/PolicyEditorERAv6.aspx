<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyEditorERAv61" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Policy Editor</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h2><asp:Literal ID="policyEditPageHeader" runat="server" /></h2>
        Name: <asp:TextBox ID="policyEditPolicyName" runat="server" />
        Priority: <asp:DropDownList ID="policyEditPolicyPriority" runat="server" />
        <asp:HiddenField ID="policyEditPolicyData" runat="server" />
        <asp:HiddenField ID="policyEditPolicyProduct" runat="server" />
        <div>
            <asp:PlaceHolder ID="ERAv6PolicyEditor" runat="server" />
        </div>
        <asp:Button ID="policyEditFinishSave" runat="server" Text="Save" OnClick="policyEditFinishSave_Click" OnClientClick="return policyEditorSubmit(this);" />
        <asp:Button ID="policyEditCancel" runat="server" Text="Cancel" OnClick="policyEditCancel_Click" />
        <asp:Label ID="policyEditMessages" runat="server" />
    </form>
</body>
</html>
