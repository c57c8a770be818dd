<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.addNewUser" %>
<asp:Label id="labelMessage" runat="server" ForeColor="Red" />
<table>
<tr><td><%= LM.GetString("AddNewUser~UserName") %></td><td><asp:TextBox id="txtUserName" runat="server" /></td></tr>
<tr><td></td><td><asp:Button id="btSubmit" runat="server" /></td></tr>
</table>
