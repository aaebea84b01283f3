<%@ WebHandler Language="C#" Class="ReportServerHandler" %>
// Stand-in for SQL Server Reporting Services' URL access: answers
// /ReportServer?/<item>&rs:Command=GetDataSourceContents with the DataSourceDefinition stored
// in <item>.rsds beside this file. An unknown item or command gets an HTTP error.
using System;
using System.IO;
using System.Web;

public class ReportServerHandler : IHttpHandler
{
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        string item = context.Request.QueryString[null] ?? "";
        string command = context.Request.QueryString["rs:Command"];
        string file = Path.Combine(context.Server.MapPath("~"), item.Trim('/') + ".rsds");
        if (command != "GetDataSourceContents")
        {
            Fail(context, 400, "The value for parameter 'rs:Command' is not valid. (rsInvalidParameter)");
        }
        else if (!File.Exists(file))
        {
            Fail(context, 404, "The item '" + item + "' cannot be found. (rsItemNotFound)");
        }
        else
        {
            context.Response.ContentType = "text/xml";
            context.Response.WriteFile(file);
        }
    }

    private static void Fail(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain";
        context.Response.Write(message);
    }
}
