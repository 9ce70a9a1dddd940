<%@ WebHandler Language="C#" Class="FileConvertServer.test" %>
