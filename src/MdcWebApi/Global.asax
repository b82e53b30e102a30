<%@ Application Inherits="MdcWebApi.WebApiApplication" Language="C#" %>
