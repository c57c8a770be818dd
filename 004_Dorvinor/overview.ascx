<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.overview" %>
<h3><%= LM.GetString("Overview~Header.Overview") %></h3>
<asp:Label id="labelWSAccount" runat="server" />
<h3><%= LM.GetString("Overview~Header.VersionInfo") %></h3>
<table>
<tr><td><%= LM.GetString("Overview~Text.ProductVersion") %></td><td><%= Version %></td></tr>
<tr><td><%= LM.GetString("Overview~Text.CLRVersion") %></td><td><%= CLRVersion %></td></tr>
</table>
