<%@ Application Inherits="UPWebService.Global" %>
