<%@ Page Language="C#" Inherits="Belralia.UrlShortener.GenerateItem" %>
<html>
<head><title>Short URL</title></head>
<body>
<form id="FormGenerateItem" runat="server">
    <asp:Panel ID="PanelStep1" runat="server">
        <p>Short name (leave empty for a generated one):
            <asp:TextBox ID="TextBoxGeneratedUrl" runat="server" />
            <asp:CustomValidator ID="CustomValidator1" runat="server" ControlToValidate="TextBoxGeneratedUrl"
                OnServerValidate="ValidateCustomEntry" ErrorMessage="This name is already taken." /></p>
        <asp:Button ID="ButtonOk" runat="server" Text="OK" OnClick="ButtonOk_Click" />
    </asp:Panel>
    <asp:Panel ID="PanelStep2" runat="server" Visible="false">
        <p>Short URL: <asp:TextBox ID="InputFormTextBoxResult" runat="server" ReadOnly="true" Columns="60" /></p>
        <asp:Button ID="ButtonClose" runat="server" Text="Close" OnClick="ButtonClose_Click" />
    </asp:Panel>
</form>
</body>
</html>
