<%@ WebService Language="C#" CodeBehind="~/App_Code/RebuilderService.cs" Class="RebuilderService" %>
