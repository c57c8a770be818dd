<%@ Page Language="C#" AutoEventWireup="true" Inherits="ManagementClient.calendar" %>
<html>
<body>
<form id="Form1" runat="server">
<asp:Calendar id="oCalendar" runat="server" />
</form>
</body>
</html>
