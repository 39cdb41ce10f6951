<%@ WebHandler Language="C#" Class="RedirectHandler" %>
using System.Web;

// Sends a relative redirect, the response that FilterRelativePath rewrites.
public class RedirectHandler : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        context.Response.Redirect("~/index.html");
    }
}
