<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.logon1" %>
<asp:Label id="labelMessage" runat="server" ForeColor="Red" />
<table>
<tr><td><%= LM.GetString("Logon~Label.Username") %></td><td><asp:TextBox id="txtUsername" runat="server" /></td></tr>
<tr><td><%= LM.GetString("Logon~Label.Password") %></td><td><asp:TextBox id="txtPassword" runat="server" TextMode="Password" /></td></tr>
<tr><td></td><td><asp:Button id="btSubmit" runat="server" OnClick="btSubmit_Click" /></td></tr>
</table>
