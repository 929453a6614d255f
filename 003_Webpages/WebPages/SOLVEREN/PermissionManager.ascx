<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.PermissionManager" %>
<asp:UpdatePanel ID="upPermissionManager" runat="server" UpdateMode="Conditional">
    <ContentTemplate>
        Package: <asp:Label ID="packageName" runat="server" />
        <asp:CheckBox ID="permissionManagerAllowEdit" runat="server" Text="Allow edit" />
        <h4>Roles</h4>
        <asp:GridView ID="permissionManagerRoles" runat="server" AutoGenerateColumns="false" OnPreRender="permissionManagerRoles_PreRender">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:CheckBox ID="roleSelector" runat="server" /></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="ref" HeaderText="Role" />
                <asp:BoundField DataField="id" HeaderText="ID" />
            </Columns>
        </asp:GridView>
        <asp:Button ID="permissionManagerAddRole" runat="server" Text="Add Roles" OnClick="permissionManagerAddRole_Click" />
        <h4>Users</h4>
        <asp:GridView ID="permissionManagerUsers" runat="server" AutoGenerateColumns="false" OnPreRender="permissionManagerUsers_PreRender">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:CheckBox ID="userSelector" runat="server" /></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="adminname" HeaderText="User" />
                <asp:BoundField DataField="adminid" HeaderText="ID" />
            </Columns>
        </asp:GridView>
        <asp:Button ID="permissionManagerAddUser" runat="server" Text="Add Users" OnClick="permissionManagerAddUser_Click" />
        <h4>Permissions</h4>
        <asp:GridView ID="permissionManagerPermissions" runat="server" AutoGenerateColumns="false" DataKeyNames="RoleUserID" OnPreRender="permissionManagerPermissions_PreRender">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:CheckBox ID="permissionSelector" runat="server" /></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="ref" HeaderText="Role / User" />
                <asp:TemplateField HeaderText="Permission">
                    <ItemTemplate><%# GetPermissionFromType(Eval("Permission").ToString()) %></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:Button ID="permissionManagerRemovePermission" runat="server" Text="Remove" OnClick="permissionManagerRemovePermission_Click" />
        <asp:Button ID="permissionManagerSaveButton" runat="server" Text="Save" OnClick="permissionManagerSaveButton_Click" />
    </ContentTemplate>
</asp:UpdatePanel>
