<%@ Page Language="C#" Inherits="LicService.DPDHandler" %>
<html>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="lblValues" runat="server" />
    </form>
</body>
</html>
