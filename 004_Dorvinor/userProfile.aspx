<%@ Page Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.userProfileFrame" %>
<%@ Register TagPrefix="pm" TagName="AdminFrame" Src="AdminFrame.ascx" %>
<pm:AdminFrame id="AdminFrame1" runat="server" />
