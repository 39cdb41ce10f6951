using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Solrario.ResponseFilter.Tests
{
    /// <summary>Starts the site through site/run once for all the tests, and stops its whole process tree.</summary>
    public sealed class SiteFixture : IDisposable
    {
        public readonly int Port;
        public readonly string EventLog = Directory.CreateTempSubdirectory("eventlog").FullName;
        /// <summary>
        /// Redirects are not followed, so the tests can read the status code and Location header
        /// the site sends.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly Process _Site;

        public SiteFixture()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "site", "run")))
            {
                root = Path.GetDirectoryName(root)!;
            }
            // Binding port 0 makes the OS pick a free loopback port. The listener is stopped again
            // so site/run can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("bash", Path.Combine(root, "site", "run"));
            start.Environment["PORT"] = Port.ToString();
            start.Environment["EVENTLOG"] = EventLog;
            _Site = Process.Start(start)!;

            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (!Answers())
            {
                // Waiting stops early if site/run exits, rather than running out the three
                // minutes.
                if (_Site.HasExited || DateTime.UtcNow > deadline)
                {
                    // xunit does not dispose a fixture whose constructor throws.
                    Dispose();
                    throw new InvalidOperationException("site/run did not answer on port " + Port);
                }
                Thread.Sleep(500);
            }
        }

        private bool Answers()
        {
            try
            {
                // A 502 counts as not up yet, the same as a refused connection. Any other status
                // means the site answers.
                return Client.GetAsync(Url("/index.html")).Result.StatusCode != HttpStatusCode.BadGateway;
            }
            catch (AggregateException e) when (e.InnerException is HttpRequestException)
            {
                return false;
            }
        }

        public string Url(string path) => "http://127.0.0.1:" + Port + path;

        public HttpResponseMessage Get(string path, string host, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Url(path));
            // The connection always goes to loopback, while the site sees the Host given here.
            request.Headers.Host = host;
            foreach (var (name, value) in headers)
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
            return Client.Send(request);
        }

        /// <summary>The one event log entry that holds the text.</summary>
        public string Entry(string text)
        {
            var entries = Directory.GetFiles(Path.Combine(EventLog, "Log"), "*.log").Select(File.ReadAllText);
            // This fails if no entry or more than one entry holds the text, so each test must log
            // text no other test produces.
            return Assert.Single(entries, e => e.Contains(text));
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree. bash starts the server as a child, so killing only
            // bash would leave the server holding the port.
            _Site.Kill(true);
            _Site.WaitForExit();
            Directory.Delete(EventLog, true);
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture _Site;

        public SiteTests(SiteFixture site)
        {
            _Site = site;
        }

        [Fact]
        public void HostOutsideWhitelistIsRefusedAndLoggedWithCredentialsRedacted()
        {
            // The host differs in case from the forwarded host used below, yet both are accepted.
            Assert.Equal(HttpStatusCode.OK, _Site.Get("/index.html", "Portal.INTL.insurer.example").StatusCode);

            var refused = _Site.Get("/index.html", "evil.example", ("Authorization", "Basic c2VjcmV0"));

            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            var entry = _Site.Entry("Host Not In WhiteList: 'evil.example'");
            Assert.Contains("EntryType: 1", entry);
            Assert.Contains("Authorization:[redacted]", entry);
        }

        [Fact]
        public void ForwardedHostOutsideWhitelistIsRefusedAndLogged()
        {
            var refused = _Site.Get("/index.html", "appnode-au1.example",
                ("X-Forwarded-Host", "forged.example"), ("X-Forwarded-For", "10.9.8.7"));

            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            var entry = _Site.Entry("X-Forwarded-Host:forged.example");
            Assert.Contains("EntryType: 1", entry);
            Assert.Contains("Detected Malicious Attempt", entry);
            Assert.Contains("X-Forwarded-For:10.9.8.7", entry);
        }

        [Fact]
        public void OnlyARelativeRedirectIsMadeAbsoluteOnTheForwardedHost()
        {
            var forwarded = _Site.Get("/redirect.ashx", "appnode-au1.example", ("X-Forwarded-Host", "portal.intl.insurer.example"));
            var direct = _Site.Get("/redirect.ashx", "appnode-au1.example");

            Assert.Equal(HttpStatusCode.Found, forwarded.StatusCode);
            Assert.Equal("http://portal.intl.insurer.example/index.html", forwarded.Headers.Location!.OriginalString);
            Assert.Contains("EntryType: 4", _Site.Entry("X-Forwarded-Host Found, Processing Redirect Path"));
            Assert.Equal("/index.html", direct.Headers.Location!.OriginalString);

            var absolute = _Site.Get("/redirect.ashx?absolute=1", "appnode-au1.example", ("X-Forwarded-Host", "portal.intl.insurer.example"));
            // A redirect that is already absolute keeps its own host, even when a forwarded host
            // is present.
            Assert.Equal("http://appnode-au2.example/index.html", absolute.Headers.Location!.OriginalString);
        }

        [Fact]
        public void RequestWithoutHostHeaderIsLetThrough()
        {
            using var socket = new TcpClient("127.0.0.1", _Site.Port);
            var stream = socket.GetStream();
            // HTTP/1.0 allows leaving out the Host header. ReadToEnd returns once the server
            // closes the connection.
            stream.Write(Encoding.ASCII.GetBytes("GET /index.html HTTP/1.0\r\n\r\n"));

            var response = new StreamReader(stream).ReadToEnd();

            Assert.StartsWith("HTTP/1.1 200", response);
        }
    }
}
