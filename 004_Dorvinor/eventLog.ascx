<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.eventLog" %>
<script type="text/javascript">
function chooseDate(tag) {
	window.open('calendar.aspx?tag=' + tag + '&selected=' + encodeURIComponent(document.getElementById(tag).value), 'calendar', 'width=260,height=220');
}
function controlCallback(tag, date) {
	document.getElementById(tag).value = date;
}
</script>
<h3><%= LM.GetString("EventLog~Header.Title") %></h3>
<asp:Label id="labelMessage" runat="server" ForeColor="Red" />
<table>
<tr><td colspan="2"><%= LM.GetString("EventLog~DateDesc") %></td></tr>
<tr><td><%= LM.GetString("EventLog~DateFrom") %></td><td><asp:TextBox id="txtFromDate" runat="server" /> <input type="button" value="<%= LM.GetString("EventLog~Button.Choose") %>" onclick="chooseDate('<%= txtFromDate.ClientID %>')"></td></tr>
<tr><td><%= LM.GetString("EventLog~DateTo") %></td><td><asp:TextBox id="txtToDate" runat="server" /> <input type="button" value="<%= LM.GetString("EventLog~Button.Choose") %>" onclick="chooseDate('<%= txtToDate.ClientID %>')"></td></tr>
<tr><td><%= LM.GetString("EventLog~FilterEvents") %></td><td><asp:ListBox id="lbEventTypes" runat="server" SelectionMode="Multiple" Rows="5" /></td></tr>
<tr><td></td><td><asp:Button id="btSubmit" runat="server" /> <asp:Button id="btExportLog" runat="server" /></td></tr>
</table>
<asp:Panel id="panelResults" runat="server" Visible="false">
<asp:Table id="tableResults" runat="server" CellSpacing="0">
<asp:TableRow><asp:TableCell ColumnSpan="5" Font-Bold="true"><%= LM.GetString("EventLog~Header.EntriesFound") %></asp:TableCell></asp:TableRow>
<asp:TableRow Font-Bold="true"><asp:TableCell><%= LM.GetString("EventLog~Col.DateTime") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.EventType") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.ProvisionedUser") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.Application") %></asp:TableCell><asp:TableCell><%= LM.GetString("EventLog~Col.ExecuteDate") %></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell ColumnSpan="5" CssClass="hline" /></asp:TableRow>
<asp:TableRow><asp:TableCell ColumnSpan="5" CssClass="hline" /></asp:TableRow>
<asp:TableRow><asp:TableCell ColumnSpan="5" /></asp:TableRow>
</asp:Table>
</asp:Panel>
