<%@ WebService Language="C#" Class="webTellalixService.simunWebService" %>
