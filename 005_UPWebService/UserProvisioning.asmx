<%@ WebService Language="C#" Class="UPWebService.UserProvisioning" %>
