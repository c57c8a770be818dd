<%@ Control Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.Migrated_AdminFrame" %>
<html>
<head>
<title><%= LM.GetString("AdminFrame~WindowTitle") %></title>
<style type="text/css">
body { font-family: Verdana, Arial, sans-serif; font-size: 12px; }
.nav { margin-right: 16px; font-weight: bold; }
.sectionNav { display: inline; margin-right: 12px; }
.sectionLink, .pmLink { color: #003399; }
.miniButton { border: 0; width: 16px; height: 16px; margin-right: 4px; }
.hline { border-bottom: 1px solid #C0C0C0; vertical-align: top; }
.required { color: #CC0000; }
</style>
<script type="text/javascript">
var imgAdd = new Image(), imgAddOff = new Image(), imgDelete = new Image(), imgDeleteOff = new Image();
var imgModify = new Image(), imgModifyOff = new Image(), imgStatusReq = new Image(), imgStatusReqOff = new Image();
imgAdd.src = imgAddOff.src = 'i/add_off.gif';
imgDelete.src = imgDeleteOff.src = 'i/delete_off.gif';
imgModify.src = imgModifyOff.src = 'i/modify_off.gif';
imgStatusReq.src = imgStatusReqOff.src = 'i/status_request_off.gif';
function ConfirmDelete(name) {
	return confirm("<%= HttpUtility.JavaScriptStringEncode(LM.GetString("FindUsers~ConfirmDelete")) %>" + name + "<%= HttpUtility.JavaScriptStringEncode(LM.GetString("FindUsers~ConfirmDelete2")) %>");
}
function ConfirmCancellation(name) {
	return confirm("<%= HttpUtility.JavaScriptStringEncode(LM.GetString("FindUsers~ConfirmCancellation")) %>" + name + "<%= HttpUtility.JavaScriptStringEncode(LM.GetString("FindUsers~ConfirmCancellation2")) %>");
}
</script>
</head>
<body>
<img src="i/<%= HeaderImage(BannerRegion.Pane) %>" alt=""><img src="i/<%= HeaderImage(BannerRegion.Main) %>" alt="">
<asp:Table id="tableTopNav" runat="server"><asp:TableRow>
<asp:TableCell><asp:Label id="lbTopNav" runat="server" /></asp:TableCell>
<asp:TableCell><a id="linkLogOut" runat="server" href="logout.aspx"><%= LM.GetString("AdminFrame~LogOut") %></a></asp:TableCell>
</asp:TableRow></asp:Table>
<h2><%= HeaderText %></h2>
<ul><asp:Label id="lbSubNav" runat="server" /></ul>
<form id="Form1" runat="server">
<asp:PlaceHolder id="oPlaceHolder" runat="server" />
</form>
</body>
</html>
