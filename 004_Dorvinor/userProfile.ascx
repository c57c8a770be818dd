<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.userProfile" %>
<asp:Panel id="panelMain" runat="server">
<h3><%= LM.GetString("EditUser~Header.EditUser") %></h3>
<asp:Label id="labelMessage" runat="server" ForeColor="Red" />
<p><%= LM.GetString("EditUser~SSOUser") %> <asp:Label id="labelSSOUser" runat="server" Font-Bold="true" />
<asp:LinkButton id="btAddLogon" runat="server" /><asp:LinkButton id="btDeleteUser" runat="server" /></p>
<p><asp:LinkButton id="btDeleteAllLogons" runat="server" CssClass="pmLink" /> <asp:LinkButton id="btAdvancedDelete" runat="server" CssClass="pmLink" /></p>
<table id="tableLogons" runat="server" cellspacing="0"><tr><td colspan="2"><b><%= LM.GetString("EditUser~Logons") %></b></td></tr></table>
<table id="tableInstructions" runat="server" cellspacing="0"><tr><td><b><%= LM.GetString("EditUser~PendingInstructions") %></b></td></tr></table>
</asp:Panel>
<asp:Panel id="panelMessage" runat="server" Visible="false"><asp:Label id="labelPageMessage" runat="server" /><br><asp:Button id="btOK" runat="server" /></asp:Panel>
