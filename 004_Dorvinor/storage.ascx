<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.storage" %>
<h3><%= LM.GetString("Storage~Header.StorageSettings") %></h3>
<asp:Label id="labelMessage" runat="server" />
<asp:Panel id="panel1" runat="server">
<asp:Table id="tableSettings" runat="server">
<asp:TableRow />
</asp:Table>
<asp:Button id="btSubmit" runat="server" />
</asp:Panel>
