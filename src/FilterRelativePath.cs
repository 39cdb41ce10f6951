/*
 * Rewrites relative redirect targets into absolute URLs built from the request scheme and the
 * X-Forwarded-Host request header, just before response headers go out, and records each rewrite
 * in the Windows event log. Init must run first, because it creates the shared log that the
 * handler writes to.
 */
using System;
using System.Text;
using System.Web;
using System.Diagnostics;

namespace Solrario.ResponseFilter
{
    public class FilterRelativePath : IHttpModule
    {
        /// <summary>
        /// Static, so all module instances share one log, and each Init call replaces it.
        /// </summary>
        private static EventLog _Log;

        public void Init(HttpApplication context)
        {
            _Log = new EventLog("Log");
            _Log.Source = "Solrario Filter"; 

            // Headers are still unsent at this event, so RedirectLocation can still be changed.
            context.PreSendRequestHeaders += Context_PreSendRequestHeaders;
        }

        private void Context_PreSendRequestHeaders(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;

            if (application.Context == null || application.Context.Response == null)
            {
                StringBuilder message = new StringBuilder();

                message.AppendLine("Context or Context.Response is null, skipping processing");
                // When there is no context or response, a warning is logged and the response is
                // left untouched.
                _Log.WriteEntry(message.ToString(), EventLogEntryType.Warning);
            }
            else if (application.Context.Response.IsRequestBeingRedirected && !string.IsNullOrEmpty(application.Context.Response.RedirectLocation))
            {
                StringBuilder message = new StringBuilder();
                string oldUrl = application.Context.Response.RedirectLocation;
                string xForwardedHost = application.Context.Request.Headers["X-Forwarded-Host"];

                // An absolute Location already names its host and is left as it is.
                if (xForwardedHost != null && !Uri.IsWellFormedUriString(oldUrl, UriKind.Absolute))
                {
                    message.AppendLine("X-Forwarded-Host Found, Processing Redirect Path");
                    message.AppendLine("\tOriginal Url:" + oldUrl);
                    message.AppendLine("\tX-Forwarded-Host:" + xForwardedHost);

                    xForwardedHost = application.Context.Request.Url.Scheme + "://" + xForwardedHost;
                    application.Context.Response.RedirectLocation = xForwardedHost + oldUrl;
                    // Discards any body already buffered for the redirect.
                    application.Context.Response.ClearContent();
                    // With no entry type given, this is written as an Information entry.
                    _Log.WriteEntry(message.ToString());
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
