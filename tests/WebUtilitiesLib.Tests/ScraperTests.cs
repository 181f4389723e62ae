/*
 * Runs Scraper against a local HttpListener server. Each test sets the server's reply through
 * public fields before a request, then checks the method, headers and body the server recorded.
 * One Scraper per test instance keeps cookies, ViewState, EventValidation and the last page
 * between requests, and several tests depend on that order: a first Get supplies state that the
 * next request sends back.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZenveMex.Scraping;

namespace WebUtilitiesLib.Tests
{
    // A small HTTP server on 127.0.0.1 that answers every request with the set reply and keeps the last request.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }
        /// <summary>
        /// Tests set these fields before a request to shape the reply; Method, Body and Headers are
        /// overwritten on every request, so they always describe the latest one.
        /// </summary>
        public int Status = 200;
        public string ContentType = "text/html";
        public string SetCookie;
        public byte[] Reply = new byte[0];
        public string Method, Body;
        public NameValueCollection Headers;

        public TestServer()
        {
            // HttpListener needs a concrete port, so a TcpListener on port 0 borrows a free one
            // from the OS and releases it for the prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener makes GetContext throw, which ends the loop.
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                Method = ctx.Request.HttpMethod;
                Headers = ctx.Request.Headers;
                Body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                ctx.Response.StatusCode = Status;
                ctx.Response.ContentType = ContentType;
                if (SetCookie != null) ctx.Response.Headers.Add("Set-Cookie", SetCookie);
                ctx.Response.OutputStream.Write(Reply, 0, Reply.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class ScraperTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        private readonly Scraper scraper = new Scraper();

        public void Dispose()
        {
            server.Dispose();
        }

        private HtmlContent GetFormPage()
        {
            server.SetCookie = "sid=abc; path=/";
            // The reply is Windows-1251 bytes under a text/html type with no charset, so the test
            // checks that the scraper still decodes the Cyrillic text.
            server.Reply = CodePagesEncodingProvider.Instance.GetEncoding(1251).GetBytes(
                "<p>Привет</p><input type=\"hidden\" name=\"__VIEWSTATE\" value=\"vs/1\" />" +
                "<input type=\"hidden\" name=\"__EVENTVALIDATION\" value=\"ev1\" />");
            return scraper.Get(server.Url + "form");
        }

        [Fact]
        public void LoadsSavedPage()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "<input name=\"__VIEWSTATE\" value=\"vs\" /><a href=\"b.html\">B</a>");
            var page = scraper.Load(path);
            Assert.Equal("b.html", page.GetUrlByAnchorText("B"));
            Assert.Same(page, scraper.LastContent);
        }

        [Fact]
        public void GetsWindows1251PageWithViewState()
        {
            var page = GetFormPage();
            Assert.True(page.Contains("Привет"));
            Assert.Equal("vs/1", scraper.ViewState);
            Assert.Equal("ev1", scraper.EventValidation);
            Assert.Same(page, scraper.LastContent);
        }

        [Fact]
        public void PostsBackWithViewStateCookieAndReferer()
        {
            GetFormPage();
            // Cleared so that the reply to the post sets no new cookie.
            server.SetCookie = null;
            scraper.Get(server.Url + "post", "name=x");
            Assert.Equal("POST", server.Method);
            // The posted fields come first, followed by the saved ViewState in URL-encoded form
            // (vs/1 becomes vs%2f1), then EventValidation, then empty __EVENTARGUMENT and
            // __EVENTTARGET.
            Assert.Equal("name=x&__VIEWSTATE=vs%2f1&__EVENTVALIDATION=ev1&__EVENTARGUMENT=&__EVENTTARGET=", server.Body);
            // The cookie goes back as name=value only, without its path attribute, and Referer is
            // the URL of the previous page.
            Assert.Equal("sid=abc", server.Headers["Cookie"]);
            Assert.Equal(server.Url + "form", server.Headers["Referer"]);
        }

        [Fact]
        public void SendsBackCombinedCookies()
        {
            // One header carries three cookies separated by commas, even though the expires date
            // has a comma of its own and b's value contains an equals sign.
            server.SetCookie = "a=1; expires=Wed, 01 Jan 2031 00:00:00 GMT,b=x=y; path=/,c=3; path=/";
            scraper.Get(server.Url);
            server.SetCookie = "c=4; path=/";
            scraper.Get(server.Url);
            // The server records each request before it replies, so this second request still
            // carries c=3; the c=4 it receives only appears on the third request.
            Assert.Equal("a=1; b=x=y; c=3", server.Headers["Cookie"]);
            scraper.Get(server.Url);
            Assert.Equal("a=1; b=x=y; c=4", server.Headers["Cookie"]);
        }

        [Fact]
        public void GetsMsAjaxDelta()
        {
            server.ContentType = "text/plain; charset=utf-8";
            server.Reply = Encoding.UTF8.GetBytes(
                "9|updatePanel|up1|<p>Hi</p>|3|hiddenField|__VIEWSTATE|vs2|3|hiddenField|__EVENTVALIDATION|ev2|");
            var delta = scraper.GetMsAjax(server.Url, "a=1");
            Assert.Equal("Delta=true", server.Headers["X-MicrosoftAjax"]);
            Assert.Equal("<p>Hi</p>", delta.GetUpdatePanelById("up1").ToString());
            // Hidden fields in the delta replace the ViewState and EventValidation taken from
            // earlier pages.
            Assert.Equal("vs2", scraper.ViewState);
            Assert.Equal("ev2", scraper.EventValidation);
        }

        [Fact]
        public void SendsBasicAuth()
        {
            scraper.BasicUser = "u";
            scraper.BasicPassword = "p";
            scraper.Get(server.Url);
            // The Basic scheme sends BasicUser and BasicPassword as the Base64 of user:password.
            Assert.Equal("Basic dTpw", server.Headers["Authorization"]);
        }

        [Fact]
        public void DownloadsFiles()
        {
            server.ContentType = "application/octet-stream";
            server.Reply = new byte[] { 1, 2, 3 };
            var path = Path.GetTempFileName();
            scraper.DownloadFile(server.Url + "f.bin", path);
            Assert.Equal(server.Reply, File.ReadAllBytes(path));
            // Get on non-HTML content still exposes the raw bytes through Data.
            Assert.Equal(server.Reply, scraper.Get(server.Url + "f.bin").Data);
        }

        [Fact]
        public void ThrowsErrorBody()
        {
            server.Status = 500;
            server.Reply = Encoding.ASCII.GetBytes("boom");
            // On a 500 status, the WebException's message is the response body.
            Assert.Equal("boom", Assert.Throws<WebException>(() => scraper.Get(server.Url)).Message);
        }
    }
}
