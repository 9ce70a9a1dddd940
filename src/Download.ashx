<%@ WebHandler Language="C#" Class="FileConvertServer.download" %>
