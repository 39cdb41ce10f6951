/*
 * Screens each request at the start of the ASP.NET pipeline by checking its Host header, and its
 * X-Forwarded-Host header when present, against allowed domains. A failing host gets an Error
 * entry in the Windows event log listing the request headers with credential-bearing ones
 * redacted, and the response is emptied and ended with status 400. The forwarded-host check runs
 * first; a rejection there skips the Host check.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;

namespace Solrario.ResponseFilter
{
    public class CheckRedirectHostHeader : IHttpModule
    {
        /// <summary>
        /// Entries starting with a dot match any host ending in them; others must equal the whole
        /// host.
        /// </summary>
        private string[] _DomainWhitelist = new string[] { ".intl.insurer.example", ".insurer-th.example", "appnode-au1.example", "appnode-au2.example", "appnode-ap1.example", "appnode-ap2.example" };
        /// <summary>
        /// Matched case-insensitively, so a "cookie" header is also logged as "[redacted]".
        /// </summary>
        private static readonly string[] _SensitiveHeaders = new string[] { "Authorization", "Proxy-Authorization", "Cookie" };
        private static EventLog _Log; 

        public void Init(HttpApplication context)
        {
            _Log = new EventLog("Log");
            _Log.Source = "Solrario Filter";
            context.BeginRequest += Context_BeginRequest;
        }

        private void AppendHeaders(System.Text.StringBuilder log, HttpApplication app)
        {
            log.AppendLine("\r\nHeaders:");
            foreach (var h in app.Context.Request.Headers.AllKeys)
            {
                var value = _SensitiveHeaders.Any(s => string.Equals(s, h, StringComparison.OrdinalIgnoreCase)) ? "[redacted]" : app.Context.Request.Headers[h];
                log.Append("\t" + h + ":" + value + "\r\n");
            }
        }

        /// <summary>
        /// Returns false only after it has already sent the 400 response, telling the caller to
        /// stop.
        /// </summary>
        private bool HandleReverseProxy(HttpApplication app)
        {
            var host = app.Context.Request.Headers["X-Forwarded-Host"];
            var ip = app.Context.Request.Headers["X-Forwarded-For"];
            // Only called when the header is present, so host is not null here.
            if (!IsInWhiteList(host))
            {
                var log = new System.Text.StringBuilder();
                log.AppendLine("HandleReverseProxy");
                AppendHeaders(log, app);
                log.AppendLine("Detected Malicious Attempt");
                log.AppendLine("\tX-Forwarded-Host:" + host);
                log.AppendLine("\tX-Forwarded-For:" + ip);

                _Log.WriteEntry(log.ToString(), EventLogEntryType.Error);

                //Access Denied
                app.Context.Response.ClearHeaders();
                app.Context.Response.ClearContent();
                app.Context.Response.StatusCode = 400;
                app.Context.Response.End();

                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Needs a non-null host, since it is lowercased before matching.
        /// </summary>
        private bool IsInWhiteList(string host)
        {
            Func<string, string, bool> checkWithWhiteList =
                (domain, whitelist) =>
                {
                    if (whitelist.StartsWith("."))
                    {
                        // "api.intl.insurer.example" matches ".intl.insurer.example", but
                        // "intl.insurer.example" does not, because the dot must be in the host.
                        return domain.EndsWith(whitelist);
                    }
                    else
                    {
                        return domain == whitelist;
                    }

                };

            // Header case varies by client, so the host is lowercased to match the lowercase
            // entries; a port after it is not part of the name.
            host = System.Text.RegularExpressions.Regex.Replace(host.ToLowerInvariant(), ":[0-9]*$", "");

            // "APPNODE-AU1.example:8080" becomes "appnode-au1.example" and matches that entry
            // exactly.
            return _DomainWhitelist.Any(d => checkWithWhiteList(host, d));
        }

        private void Context_BeginRequest(object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;
            var host = app.Context.Request.Headers["Host"];
            if (app.Context.Request.Headers["X-Forwarded-Host"] != null)
            {
                if (!HandleReverseProxy(app))
                {
                    return;
                }
            }

            // A request with no Host header passes through unchecked.
            if (host != null)
            {
                if (!IsInWhiteList(host))
                {
                    var log = new System.Text.StringBuilder();
                    log.AppendLine("Host Not In WhiteList: '" + host + "'");
                    AppendHeaders(log, app);

                    _Log.WriteEntry(log.ToString(), EventLogEntryType.Error);

                    // Clearing headers and content first keeps anything already buffered out of
                    // the 400 response.
                    app.Context.Response.ClearHeaders();
                    app.Context.Response.ClearContent();
                    app.Context.Response.StatusCode = 400;
                    app.Context.Response.End();
                }
            }
        }

        /// <summary>
        /// Nothing is released here; the event log sits in a static field shared by all module
        /// instances.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
