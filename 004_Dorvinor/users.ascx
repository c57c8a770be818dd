<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.users" %>
<asp:Panel id="panelMain" runat="server">
<h3><%= LM.GetString("FindUsers~Header.FindUsers") %></h3>
<asp:Label id="labelError" runat="server" ForeColor="Red" />
<table>
<tr><td><%= LM.GetString("FindUsers~UserId") %></td><td><asp:TextBox id="txtUserId" runat="server" /> <asp:DropDownList id="cbMatchType" runat="server" /></td></tr>
<tr><td><%= LM.GetString("FindUsers~Logons") %></td><td><asp:ListBox id="lbApps" runat="server" SelectionMode="Multiple" Rows="5" /></td></tr>
<tr><td><%= LM.GetString("FindUsers~AdditionalInfo") %></td><td><asp:CheckBox id="ckLogons" runat="server" /> <asp:CheckBox id="ckInstructions" runat="server" /></td></tr>
<tr><td></td><td><asp:Button id="btSubmit" runat="server" /> <asp:Button id="btPrev" runat="server" /> <asp:Button id="btNext" runat="server" /></td></tr>
</table>
<asp:Panel id="panelResults" runat="server" Visible="false">
<h3><%= LM.GetString("FindUsers~Header.SearchResults") %></h3>
<asp:Table id="tblResults" runat="server" CellSpacing="0" />
</asp:Panel>
</asp:Panel>
<asp:Panel id="panelError" runat="server" Visible="false"><asp:Label id="labelErrorFullPage" runat="server" ForeColor="Red" /></asp:Panel>
