<%@ Page Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.NotificationEditor" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Notification Editor</title>
    <link href="css/solveren.css" rel="stylesheet" />
    <script type="text/javascript" src="js/solveren.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <h2><asp:Label ID="notificationHeaderLabel" runat="server" Text="Notification" /></h2>
        Name: <asp:TextBox ID="notificationName" runat="server" />
        Cooldown:
        <asp:DropDownList ID="notificationCooldownDdl" runat="server">
            <asp:ListItem Value="0" Text="None" />
            <asp:ListItem Value="60" Text="1 Minute" />
            <asp:ListItem Value="300" Text="5 Minutes" />
            <asp:ListItem Value="600" Text="10 Minutes" />
            <asp:ListItem Value="900" Text="15 Minutes" />
            <asp:ListItem Value="1800" Text="30 Minutes" />
            <asp:ListItem Value="3600" Text="1 Hour" />
            <asp:ListItem Value="7200" Text="2 Hours" />
            <asp:ListItem Value="14400" Text="4 Hours" />
            <asp:ListItem Value="43200" Text="12 Hours" />
            <asp:ListItem Value="86400" Text="1 Day" />
        </asp:DropDownList>

        <h3>Triggers</h3>
        <input type="button" value="Add Trigger..." onclick="showDialog('triggerDialog');" />
        <asp:UpdatePanel ID="UpdatePanel2" runat="server">
            <ContentTemplate>
                <asp:GridView ID="notificationTriggerGrid" runat="server" AutoGenerateColumns="false" OnRowDeleting="notificationTriggerGrid_RowDeleting">
                    <Columns>
                        <asp:BoundField DataField="column" HeaderText="Field" />
                        <asp:BoundField DataField="op" HeaderText="Operator" />
                        <asp:BoundField DataField="value" HeaderText="Value" />
                        <asp:ButtonField CommandName="Delete" Text="Remove" />
                    </Columns>
                </asp:GridView>
            </ContentTemplate>
        </asp:UpdatePanel>

        <h3>Actions</h3>
        <asp:DropDownList ID="notificationActionTypeDdl" runat="server" onchange="notificationAddAction(this.value); this.selectedIndex = 0;">
            <asp:ListItem Value="" Text="Add Action..." />
            <asp:ListItem Value="email" Text="Email" />
            <asp:ListItem Value="alarm" Text="Alarm" />
            <asp:ListItem Value="procedure" Text="Agent Procedure" />
            <asp:ListItem Value="solveren" Text="SOLVEREN Task" />
        </asp:DropDownList>
        <asp:UpdatePanel ID="upNotificationActions" runat="server">
            <ContentTemplate>
                <asp:GridView ID="notificationActionsSOLVEREN" runat="server" AutoGenerateColumns="false" OnRowDeleting="notificationActionsSOLVEREN_RowDeleting" OnRowCommand="notificationActionsSOLVEREN_RowCommand">
                    <Columns>
                        <asp:BoundField DataField="typefriendlyname" HeaderText="Type" />
                        <asp:BoundField DataField="parameters" HeaderText="Parameters" />
                        <asp:BoundField DataField="formatsubject" HeaderText="Subject" />
                        <asp:ButtonField CommandName="modify" Text="Edit" />
                        <asp:ButtonField CommandName="Delete" Text="Remove" />
                    </Columns>
                </asp:GridView>
                <asp:HiddenField ID="notificationEditIndex" runat="server" Value="-1" />
            </ContentTemplate>
        </asp:UpdatePanel>

        <h3>Assignment</h3>
        <asp:UpdatePanel ID="UpdatePanel3" runat="server">
            <ContentTemplate>
                <asp:Button ID="notificationAssignmentBtn" runat="server" Text="Assign Machines..." OnClick="notificationAssignmentBtn_Click" OnClientClick="showDialog('notificationAssignmentDialog');" />
                Machines assigned: <asp:Label ID="notificationNumTargetsAssigned" runat="server" Text="0" />
            </ContentTemplate>
        </asp:UpdatePanel>
        <div id="notificationAssignmentDialog" class="ui-helper-hidden">
            <iframe id="notificationAssignmentDialogIframe" src="about:blank"></iframe>
            <asp:Button ID="notificationAssignmentDialogSubmit" runat="server" Text="OK" OnClick="notificationAssignmentDialogSubmit_Click" OnClientClick="hideDialog('notificationAssignmentDialog');" />
        </div>

        <div>
            <asp:Button ID="notificationEditFinishSave" runat="server" Text="Save" OnClick="notificationEditFinishSave_Click" />
            <asp:Button ID="notificationEditCancel" runat="server" Text="Cancel" OnClick="notificationEditCancel_Click" />
        </div>

        <div id="actionDialogSOLVEREN" class="ui-helper-hidden">
            <asp:UpdatePanel ID="notificationActionsDialogSOLVEREN" runat="server" UpdateMode="Conditional">
                <ContentTemplate>
                    Task:
                    <asp:DropDownList ID="notificationActionSOLVERENTaskTypeDdl" runat="server">
                        <asp:ListItem Value="scan" Text="Scan" />
                        <asp:ListItem Value="update" Text="Update" />
                    </asp:DropDownList>
                    <asp:Button ID="notificationActionAddSOLVERENSubmit" runat="server" Text="OK" OnClick="notificationActionAddSOLVERENSubmit_Click" OnClientClick="hideDialog('actionDialogSOLVEREN');" />
                    <input type="button" value="Cancel" onclick="hideDialog('actionDialogSOLVEREN');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="actionDialogProcedure" class="ui-helper-hidden">
            <asp:UpdatePanel ID="notificationActionsDialogProcedure" runat="server" UpdateMode="Conditional">
                <ContentTemplate>
                    Agent procedure: <asp:DropDownList ID="notificationActionProcedureDdl" runat="server" />
                    <asp:Button ID="notificationActionAddProcedureSubmit" runat="server" Text="OK" OnClick="notificationActionAddProcedureSubmit_Click" OnClientClick="hideDialog('actionDialogProcedure');" />
                    <input type="button" value="Cancel" onclick="hideDialog('actionDialogProcedure');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="actionDialogEmail" class="ui-helper-hidden">
            <asp:UpdatePanel ID="notificationActionsDialogEmail" runat="server" UpdateMode="Conditional">
                <ContentTemplate>
                    To: <asp:TextBox ID="notificationActionEmailTo" runat="server" />
                    Subject: <asp:TextBox ID="notificationActionEmailSubject" runat="server" />
                    Body: <asp:TextBox ID="notificationActionEmailBody" runat="server" TextMode="MultiLine" />
                    Macros: <asp:DropDownList ID="notificationEmailMacros" runat="server" onfocus="this.selectedIndex = -1;" onchange="notificationInsertMacro(this, 'notificationActionEmailBody');" />
                    <asp:Button ID="notificationActionAddEmailSubmit" runat="server" Text="OK" OnClick="notificationActionAddEmailSubmit_Click" OnClientClick="hideDialog('actionDialogEmail');" />
                    <input type="button" value="Cancel" onclick="hideDialog('actionDialogEmail');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="actionDialogAlarm" class="ui-helper-hidden">
            <asp:UpdatePanel ID="notificationActionsDialogAlarm" runat="server" UpdateMode="Conditional">
                <ContentTemplate>
                    Subject: <asp:TextBox ID="notificationActionAlarmSubject" runat="server" />
                    Message: <asp:TextBox ID="notificationActionAlarmMessage" runat="server" TextMode="MultiLine" />
                    Macros: <asp:DropDownList ID="notificationAlarmMacros" runat="server" onfocus="this.selectedIndex = -1;" onchange="notificationInsertMacro(this, 'notificationActionAlarmMessage');" />
                    <asp:Button ID="notificationActionAddAlarmSubmit" runat="server" Text="OK" OnClick="notificationActionAddAlarmSubmit_Click" OnClientClick="hideDialog('actionDialogAlarm');" />
                    <input type="button" value="Cancel" onclick="hideDialog('actionDialogAlarm');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>

        <div id="triggerDialog" class="ui-helper-hidden">
            <asp:UpdatePanel ID="UpdatePanel1" runat="server">
                <ContentTemplate>
                    Category:
                    <asp:DropDownList ID="notificationTriggerCategoryDdl" runat="server" AutoPostBack="true" OnSelectedIndexChanged="notificationTriggerCategoryDdl_SelectedIndexChanged">
                        <asp:ListItem Value="" Text="Choose One" />
                        <asp:ListItem Value="client" Text="Client" />
                        <asp:ListItem Value="threat" Text="Threat" />
                        <asp:ListItem Value="scan" Text="Scan" />
                    </asp:DropDownList>
                    Field: <asp:DropDownList ID="notificationTriggerField" runat="server" AutoPostBack="true" OnSelectedIndexChanged="notificationTriggerField_SelectedIndexChanged" />
                    Operator: <asp:DropDownList ID="notificationTriggerOperator" runat="server" AutoPostBack="true" OnSelectedIndexChanged="notificationTriggerOperator_SelectedIndexChanged" />
                    Value:
                    <asp:DropDownList ID="notificationTriggerValueDdl" runat="server" Visible="false" />
                    <asp:TextBox ID="notificationTriggerValueTb" runat="server" />
                    <asp:Button ID="notificationTriggerAddSubmit" runat="server" Text="OK" OnClick="notificationTriggerAddSubmit_Click" OnClientClick="hideDialog('triggerDialog');" />
                    <input type="button" value="Cancel" onclick="hideDialog('triggerDialog');" />
                </ContentTemplate>
            </asp:UpdatePanel>
        </div>
    </form>
</body>
</html>
