<%@ Application Inherits="Service.Global" %>
