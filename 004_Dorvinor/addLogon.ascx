<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.AddLogon" %>
<asp:Panel id="panelMain" runat="server">
<h3><%= LM.GetString("AddLogon~Header.AddLogon") %></h3>
<asp:Label id="labelError" runat="server" ForeColor="Red" />
<table>
<tr><td><%= LM.GetString("AddLogon~SSOUser") %></td><td><asp:Label id="labelSSOUser" runat="server" Font-Bold="true" /></td></tr>
<tr><td><%= LM.GetString("AddLogon~Application") %></td><td><asp:DropDownList id="cbApps" runat="server" AutoPostBack="true" /> <asp:CheckBox id="ckFilterApps" runat="server" AutoPostBack="true" /></td></tr>
<tr><td colspan="2"><b><%= LM.GetString("AddLogon~Header.LogonInfo") %></b></td></tr>
<tr><td><%= LM.GetString("AddLogon~Description") %></td><td><asp:TextBox id="txtDesc" runat="server" /> <%= LM.GetString("AddLogon~Optional") %></td></tr>
<tr id="rowUserId" runat="server"><td><asp:Label id="lblUserId" runat="server" /></td><td><asp:TextBox id="txtUserId" runat="server" /><asp:RequiredFieldValidator id="requireUserId" runat="server" ControlToValidate="txtUserId" Display="None" EnableClientScript="false" /></td></tr>
<tr id="rowPassword" runat="server"><td><asp:Label id="lblPassword" runat="server" /></td><td><asp:TextBox id="txtPassword" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="requirePassword" runat="server" ControlToValidate="txtPassword" Display="None" EnableClientScript="false" /></td></tr>
<tr id="rowConfirm" runat="server"><td><asp:Label id="lblConfirm" runat="server" /></td><td><asp:TextBox id="txtConfirm" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="requireConfirm" runat="server" ControlToValidate="txtConfirm" Display="None" EnableClientScript="false" /><asp:CompareValidator id="comparePasswords" runat="server" ControlToValidate="txtConfirm" ControlToCompare="txtPassword" Display="None" EnableClientScript="false" /></td></tr>
<tr id="rowThirdField" runat="server"><td><asp:Label id="lblThirdField" runat="server" /></td><td><asp:TextBox id="txtThirdField" runat="server" /><asp:RequiredFieldValidator id="requireThirdField" runat="server" ControlToValidate="txtThirdField" Display="None" EnableClientScript="false" /></td></tr>
<tr id="rowFourthField" runat="server"><td><asp:Label id="lblFourthField" runat="server" /></td><td><asp:TextBox id="txtFourthField" runat="server" /><asp:RequiredFieldValidator id="requireFourthField" runat="server" ControlToValidate="txtFourthField" Display="None" EnableClientScript="false" /></td></tr>
<tr><td></td><td><asp:Button id="btSubmit" runat="server" /> <asp:Button id="btCancel" runat="server" CausesValidation="false" /></td></tr>
</table>
</asp:Panel>
<asp:Panel id="panelError" runat="server" Visible="false"><asp:Label id="labelErrorFullPage" runat="server" ForeColor="Red" /></asp:Panel>
