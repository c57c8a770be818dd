<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.webService" %>
<h3><%= LM.GetString("WebServiceAccount~PageTitle") %></h3>
<asp:Label id="labelError" runat="server" ForeColor="Red" />
<table>
<tr><td><%= LM.GetString("WebServiceAccount~FieldUserName") %></td><td><asp:TextBox id="txtUserName" runat="server" /></td></tr>
<tr><td><%= LM.GetString("WebServiceAccount~FieldPassword") %></td><td><asp:TextBox id="txtPassword" runat="server" TextMode="Password" /></td></tr>
<tr><td><%= LM.GetString("WebServiceAccount~FieldConfirm") %></td><td><asp:TextBox id="txtConfirm" runat="server" TextMode="Password" /></td></tr>
<tr><td></td><td><asp:Button id="btSave" runat="server" /></td></tr>
</table>
<asp:RequiredFieldValidator id="requireUserName" runat="server" ControlToValidate="txtUserName" Display="None" EnableClientScript="false" />
<asp:RequiredFieldValidator id="requirePassword" runat="server" ControlToValidate="txtPassword" Display="None" EnableClientScript="false" />
<asp:RequiredFieldValidator id="requireConfirm" runat="server" ControlToValidate="txtConfirm" Display="None" EnableClientScript="false" />
<asp:CompareValidator id="comparePasswords" runat="server" ControlToValidate="txtConfirm" ControlToCompare="txtPassword" Display="None" EnableClientScript="false" />
