<%@ Application Inherits="NCommet.Example.Global" %>
