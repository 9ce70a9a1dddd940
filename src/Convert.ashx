<%@ WebHandler Language="C#" Class="FileConvertServer.convert" %>
