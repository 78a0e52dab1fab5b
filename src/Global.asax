<%@ Application Inherits="Crud_aplication___interviu.MvcApplication" Language="C#" %>
