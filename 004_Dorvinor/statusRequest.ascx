<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.statusRequest" %>
<asp:Label id="labelMessage" runat="server" ForeColor="Red" />
<asp:Panel id="panelResults" runat="server">
<asp:Table id="tableResults" runat="server" CellSpacing="0">
<asp:TableRow><asp:TableCell ColumnSpan="4" Font-Bold="true"><%= LM.GetString("EventLog~Header.StatusFound") %></asp:TableCell></asp:TableRow>
<asp:TableRow Font-Bold="true"><asp:TableCell><%= LM.GetString("EventLog~Col.InstrState") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.InstrResult") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.InstrDescription") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.InstrModified") %></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell ColumnSpan="4" CssClass="hline" /></asp:TableRow>
</asp:Table>
</asp:Panel>
<asp:Button id="btSubmit" runat="server" />
