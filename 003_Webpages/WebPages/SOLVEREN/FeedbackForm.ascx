<%@ Control Language="C#" Inherits="SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.FeedbackForm" %>
<asp:UpdatePanel ID="UpdatePanel1" runat="server">
    <ContentTemplate>
        Subject: <asp:TextBox ID="feedbackSubject" runat="server" />
        Category:
        <asp:DropDownList ID="feedbackCategory" runat="server">
            <asp:ListItem Value="feedback" Text="Feedback" />
            <asp:ListItem Value="feature" Text="Feature Request" />
            <asp:ListItem Value="other" Text="Other" />
        </asp:DropDownList>
        Message: <asp:TextBox ID="feedbackMessage" runat="server" TextMode="MultiLine" />
        <asp:Label ID="feedbackContactNameLabel" runat="server" Text="Contact name:" /> <asp:TextBox ID="feedbackContactName" runat="server" />
        <asp:Label ID="feedbackContactNumberLabel" runat="server" Text="Contact number:" /> <asp:TextBox ID="feedbackContactNumber" runat="server" />
        <asp:Label ID="feedbackContactEmailLabel" runat="server" Text="Contact e-mail:" /> <asp:TextBox ID="feedbackContactEmail" runat="server" />
        <asp:Button ID="feedbackFormSendButton" runat="server" Text="Send" OnClick="feedbackFormSendButton_Click" />
    </ContentTemplate>
</asp:UpdatePanel>
