<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.ColumnSetManager" %>
<asp:UpdatePanel ID="UpdatePanel1" runat="server">
    <ContentTemplate>
        Column set:
        <asp:DropDownList ID="columnManagerSetSelection" runat="server" AutoPostBack="true" OnSelectedIndexChanged="columnManagerSetSelection_SelectedIndexChanged" />
        <input type="button" value="New..." onclick="showDialog('columnManagerNewDialog');" />
        <asp:Button ID="columnManagerDelete" runat="server" Text="Delete" OnClick="columnManagerDelete_Click" />
        <table>
            <tr>
                <td>Available<br /><asp:ListBox ID="columnManagerAvailable" runat="server" /></td>
                <td>
                    <asp:Button ID="columnManagerAddColumn" runat="server" Text="Add" OnClick="columnManagerAddColumn_Click" /><br />
                    <asp:Button ID="columnManagerRemoveColumn" runat="server" Text="Remove" OnClick="columnManagerRemoveColumn_Click" />
                </td>
                <td>Selected<br /><asp:ListBox ID="columnManagerSelected" runat="server" SelectionMode="Multiple" /></td>
                <td>
                    <asp:Button ID="columnManagerMoveUp" runat="server" Text="Up" OnClick="columnManagerMoveUp_Click" /><br />
                    <asp:Button ID="columnManagerMoveDown" runat="server" Text="Down" OnClick="columnManagerMoveDown_Click" />
                </td>
            </tr>
        </table>
        <asp:Label ID="columnManagerMessage" runat="server" />
        <asp:Button ID="columnManagerSaveButton" runat="server" Text="Save" OnClick="columnManagerSaveButton_Click" />
        <div id="columnManagerNewDialog" class="ui-helper-hidden">
            Name: <asp:TextBox ID="columnManagerModalTextBox" runat="server" />
            <asp:Button ID="columnManagerModalSaveButton" runat="server" Text="Create" OnClick="columnManagerModalSaveButton_Click" />
        </div>
    </ContentTemplate>
</asp:UpdatePanel>
