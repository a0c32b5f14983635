<%@ Page Language="C#" Inherits="Belralia.UrlShortener.UrlShortenerSettings" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head><title>URL shortener settings</title></head>
<body>
<form id="FormSettings" runat="server">
    <p>Web application that serves short URLs:
        <SharePoint:WebApplicationSelector ID="WebApplicationSelector" runat="server" /></p>
    <asp:Button ID="ButtonOk" runat="server" Text="OK" OnClick="ButtonOk_Click" />
</form>
</body>
</html>
