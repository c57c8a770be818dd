<%@ Page Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.storageFrame" %>
<%@ Register TagPrefix="pm" TagName="AdminFrame" Src="AdminFrame.ascx" %>
<pm:AdminFrame id="AdminFrame1" runat="server" />
