<%@ WebHandler Language="C#" Class="RedirectHandler" %>
using System.Web;

// Sends a relative redirect, the response that FilterRelativePath rewrites; with ?absolute=1, an absolute one.
public class RedirectHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.Redirect(context.Request.QueryString["absolute"] != null ? "http://appnode-au2.example/index.html" : "~/index.html");
    }
}
