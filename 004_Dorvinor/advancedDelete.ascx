<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.advancedDelete" %>
<asp:Panel id="panelMain" runat="server">
<h3><%= LM.GetString("AdvancedDelete~Header.AdvancedDelete") %></h3>
<p><%= LM.GetString("AdvancedDelete~Desc.AdvancedDelete") %></p>
<asp:Label id="labelMessage" runat="server" ForeColor="Red" />
<table>
<tr><td><%= LM.GetString("AddLogon~SSOUser") %></td><td><asp:Label id="labelSSOUser" runat="server" Font-Bold="true" /></td></tr>
<tr><td><%= LM.GetString("AddLogon~Application") %></td><td><asp:ListBox id="cbApps" runat="server" AutoPostBack="true" Rows="5" /></td></tr>
<tr id="rowUserId" runat="server"><td><asp:Label id="lblUserId" runat="server" /></td><td><asp:TextBox id="txtUserId" runat="server" /><asp:RequiredFieldValidator id="requireUserId" runat="server" ControlToValidate="txtUserId" Display="None" EnableClientScript="false" /></td></tr>
<tr id="rowPassword" runat="server"><td><asp:Label id="lblPassword" runat="server" /></td><td><asp:TextBox id="txtPassword" runat="server" TextMode="Password" /></td></tr>
<tr id="rowConfirm" runat="server"><td><asp:Label id="lblConfirm" runat="server" /></td><td><asp:TextBox id="txtConfirm" runat="server" TextMode="Password" /></td></tr>
<tr id="rowThirdField" runat="server"><td><asp:Label id="lblThirdField" runat="server" /></td><td><asp:TextBox id="txtThirdField" runat="server" /></td></tr>
<tr id="rowFourthField" runat="server"><td><asp:Label id="lblFourthField" runat="server" /></td><td><asp:TextBox id="txtFourthField" runat="server" /></td></tr>
<tr><td></td><td><asp:Button id="btSubmit" runat="server" /> <asp:Button id="btCancel" runat="server" CausesValidation="false" /></td></tr>
</table>
</asp:Panel>
<asp:Panel id="panelError" runat="server" Visible="false"><asp:Label id="labelErrorFullPage" runat="server" ForeColor="Red" /></asp:Panel>
