<%@ Application Language="C#" Inherits="Backend.Web.Global" %>
