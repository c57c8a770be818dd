<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.eventLogSettings" %>
<script type="text/javascript">
function changeServerLabel() {
	var oracle = document.getElementById('<%= comboDbType.ClientID %>').value == 'ORA';
	var cells = document.getElementsByTagName('td');
	for (var i = 0; i < cells.length; i++)
		if (/_PM_EventLog_Server_lbl$/.test(cells[i].id)) {
			if (cells[i].sqlLabel == null) cells[i].sqlLabel = cells[i].innerHTML;
			cells[i].innerHTML = oracle ? 'Data Source:' : cells[i].sqlLabel;
		}
}
window.onload = changeServerLabel;
</script>
<h3><%= LM.GetString("EventLogSettings~Header.EventLogSettings") %></h3>
<asp:Label id="labelMessage" runat="server" />
<asp:Panel id="panel1" runat="server">
<asp:Table id="tableSettings" runat="server">
<asp:TableRow><asp:TableCell /><asp:TableCell Font-Bold="true"><asp:Label id="labelDbType" runat="server" Text="Database:" /></asp:TableCell>
<asp:TableCell><asp:DropDownList id="comboDbType" runat="server"><asp:ListItem Value="SQL">SQL Server</asp:ListItem><asp:ListItem Value="ORA">Oracle</asp:ListItem></asp:DropDownList></asp:TableCell></asp:TableRow>
<asp:TableRow><asp:TableCell /><asp:TableCell /><asp:TableCell><asp:Button id="btSubmit" runat="server" /></asp:TableCell></asp:TableRow>
</asp:Table>
</asp:Panel>
