<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.report" %>
<h3><%= LM.GetString("Report~Header.GenerateReport") %></h3>
<asp:Label id="labelError" runat="server" ForeColor="Red" Visible="false" />
<p><%= LM.GetString("Report~Text.Instruction") %></p>
<p><b><%= LM.GetString("Report~Header.ReportType") %></b><br>
<asp:RadioButton id="rbLogons" runat="server" GroupName="reportType" Checked="true" /><br>
<asp:RadioButton id="rbInstructions" runat="server" GroupName="reportType" /></p>
<asp:Button id="btSubmit" runat="server" />
