<%@ Page Language="C#" AutoEventWireup="true" Inherits="Dorvinor.Provisioning.logout" %>
