<%@ Application Language="C#" Inherits="v_GO_PM_Console.Global" %>
