<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PolicyAssignment" %>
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
                                <HeaderTemplate><asp:CheckBox ID="selectAllAgents" runat="server" AutoPostBack="true" OnCheckedChanged="selectAllAgents_CheckedChanged" /></HeaderTemplate>
                                <ItemTemplate><asp:CheckBox ID="agentIsSelected" runat="server" AutoPostBack="true" OnCheckedChanged="agentIsSelected_CheckedChanged" /></ItemTemplate>
                            </asp:TemplateField>
                            <asp:BoundField DataField="agentGuid" HeaderStyle-CssClass="ui-helper-hidden" ItemStyle-CssClass="ui-helper-hidden" />
                            <asp:BoundField DataField="MachineID" HeaderText="Machine ID" />
                        </Columns>
                    </asp:GridView>
                </ContentTemplate>
            </asp:UpdatePanel>
        </asp:Panel>
    </form>
</body>
</html>
