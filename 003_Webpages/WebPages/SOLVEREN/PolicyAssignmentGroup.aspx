<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyAssignmentGroup" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Assignment</title>
    <link href="css/solveren.css" rel="stylesheet" />
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:CheckBox ID="filterbyAssigned" runat="server" Text="Show assigned only" AutoPostBack="true" OnCheckedChanged="filterbyAssigned_CheckedChanged" />
        <asp:Panel ID="assignmentSelector" runat="server">
            <asp:UpdatePanel ID="upnlAssignmentSelector" runat="server">
                <ContentTemplate>
                    <asp:GridView ID="assignmentSelectorGV" runat="server" AutoGenerateColumns="false" OnRowDataBound="assignmentSelectorGV_RowDataBound">
                        <Columns>
                            <asp:TemplateField>
                                <HeaderTemplate><asp:CheckBox ID="selectAllGroups" runat="server" AutoPostBack="true" OnCheckedChanged="selectAllGroups_CheckedChanged" /></HeaderTemplate>
                                <ItemTemplate><asp:CheckBox ID="groupIsSelected" runat="server" AutoPostBack="true" OnCheckedChanged="groupIsSelected_CheckedChanged" /></ItemTemplate>
                            </asp:TemplateField>
                            <asp:BoundField DataField="groupGuid" HeaderStyle-CssClass="ui-helper-hidden" ItemStyle-CssClass="ui-helper-hidden" />
                            <asp:BoundField DataField="groupId" HeaderText="Group" />
                        </Columns>
                    </asp:GridView>
                </ContentTemplate>
            </asp:UpdatePanel>
        </asp:Panel>
    </form>
</body>
</html>
