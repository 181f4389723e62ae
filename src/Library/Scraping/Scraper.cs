/*
 * Keeps one browsing session across requests: cookies, ASP.NET view state and event validation,
 * the last page URL as referer, and optional basic credentials and proxy. Each Get builds the
 * request from that state, posts form data when there is a body, then updates cookies, referer and
 * hidden fields from the response. Calls must therefore follow the site's page order. Responses
 * become HtmlContent, or MsAjaxContent for partial-page requests, and are kept in LastContent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using ZenveMex.Extensions;
using System.Web;

namespace ZenveMex.Scraping
{
    public class Scraper
    {
        public CookieContainer Cookies { get; set; }
        /// <summary>
        /// When set, cookies are sent as a raw Cookie header built from this dictionary, and
        /// Cookies is bypassed. Get creates the dictionary itself when a Set-Cookie header matches
        /// its comma test.
        /// </summary>
        public Dictionary<string, string> RawCookies { get; set; }

        public string ViewState { get; set; }
        public string EventValidation { get; set; }

        public WebProxy Proxy { get; set; }

        public string Referer { get; set; }

        public string BasicUser { get; set; }
        public string BasicPassword { get; set; }

        public HtmlContent LastContent { get; set; }

        private readonly Regex rxCharSet;

        public Scraper()
        {
            // Makes code-page encodings such as windows-1251, the fallback charset below,
            // available to Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cookies = new CookieContainer();
            rxCharSet = new Regex("(?<=charset=)\\S+$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public HtmlContent Get(string url)
        {
            LastContent = Get(url, null, false);
            return LastContent;
        }

        public HtmlContent Get(string url, string content)
        {
            LastContent = Get(url, content, false);
            return LastContent;
        }

        public MsAjaxContent GetMsAjax(string url, string content)
        {
            LastContent = Get(url, content, true);
            return (MsAjaxContent)LastContent;
        }

        public HtmlContent Load(string fileName)
        {
            // Reads a saved page with Encoding.Default and leaves view state, cookies and referer
            // unchanged.
            LastContent = new HtmlContent(File.ReadAllText(fileName, Encoding.Default));
            return LastContent;
        }

        protected HtmlContent Get(string url, string content, bool isMsAjax)
        {
            // While ViewState is non-empty, its hidden fields are added to every request, which
            // also turns a plain GET into a POST. AddPostParam leaves out any field the caller
            // already put in content.
            var reqContent = new StringBuilder(content ?? "");
            if (!string.IsNullOrEmpty(ViewState))
            {
                AddPostParam(reqContent, "__VIEWSTATE", ViewState);
                AddPostParam(reqContent, "__EVENTVALIDATION", EventValidation);
                AddPostParam(reqContent, "__EVENTARGUMENT", "");
                AddPostParam(reqContent, "__EVENTTARGET", "");
            }
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            // ServicePointManager is process-wide, so this turns off the Expect: 100-continue
            // handshake for all later requests, not just this one.
            ServicePointManager.Expect100Continue = false;
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/536.5 (KHTML, like Gecko) Chrome/19.0.1084.52 Safari/536.5";
            if (RawCookies != null)
            {
                var sb = new StringBuilder();
                foreach (string c in RawCookies.Keys)
                {
                    sb.AppendFormat("{0}{1}={2}", sb.Length > 0 ? "; " : "", c, RawCookies[c]);
                }
                req.Headers[HttpRequestHeader.Cookie] = sb.ToString();
            }
            else
            {
                req.CookieContainer = Cookies;
            }
            if (isMsAjax) req.Headers["X-MicrosoftAjax"] = "Delta=true";
            req.Method = reqContent.Length > 0 ? "POST" : "GET";
            if (!string.IsNullOrEmpty(BasicUser))
            {
                // The header carries user:password in base64, with a missing password sent as
                // empty.
                req.Headers[HttpRequestHeader.Authorization] = string.Format("Basic {0}",
                    Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", BasicUser, BasicPassword ?? ""))));
            }
            // Any exception from setting Referer is swallowed, and the request goes out without
            // it.
            try
            {
                if (!string.IsNullOrEmpty(Referer))
                {
                    req.Referer = Referer;
                }
            }
            catch { }

            if (Proxy != null) req.Proxy = Proxy;

            if (reqContent.Length > 0)
            {
                req.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the character count. It equals the bytes the StreamWriter sends
                // only while the body is ASCII, as URL-encoded form data is.
                req.ContentLength = reqContent.Length;
                using (StreamWriter sw = new StreamWriter(req.GetRequestStream()))
                {
                    sw.AutoFlush = true;
                    sw.Write(reqContent);
                }
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                // When the server sent an error body, that text becomes the message of a new
                // WebException, and the original status is lost. An empty body rethrows the
                // original exception.
                if (ex.Response != null)
                {
                    var respCont = GetResponseContent(ex.Response, isMsAjax).ToString().Trim();
                    if (respCont.Length > 0) throw new WebException(respCont);
                }
                throw;
            }
            var rawCookie = resp.Headers[HttpResponseHeader.SetCookie];
            // The raw path runs once RawCookies exists, or when some = is followed by text
            // containing a comma before the next ;, as with comma-joined cookies or an expires
            // value. Pieces are split on ;, and each keeps the part after its last comma when that
            // part has =: a=1; path=/, b=2 gives a=1, then b=2. Keys path, expires and domain are
            // skipped, flags without = are ignored, and a repeated key takes the newest value.
            if ((rawCookie != null) && (RawCookies != null || rawCookie.Match("=([^;]+,)+[^;]*;").Success))
            {
                if (RawCookies == null) RawCookies = new Dictionary<string, string>();

                string[] cookiePairs = rawCookie.Split(';');

                foreach (var c in cookiePairs)
                {
                    var ci = c.LastIndexOf(',') + 1;
                    var cc = c.Substring(c.IndexOf('=', ci) >= 0 ? ci : 0).Split(new[] { '=' }, 2);

                    if (cc.Length == 2)
                    {
                        var key = cc[0].Trim();
                        if (key.Contains(',')) key = key.Substring(key.LastIndexOf(',') + 1);
                        var val = cc[1].Trim();
                        if (key != "path" && key != "expires" && key != "domain")
                        {
                            if (RawCookies.ContainsKey(key))
                            {
                                RawCookies[key] = val;
                            }
                            else
                            {
                                RawCookies.Add(key, val);
                            }
                        }
                    }
                }
            }
            else if (RawCookies == null)
            {
                // Otherwise the parsed response cookies go into the container. With RawCookies set
                // and no Set-Cookie header, nothing changes.
                Cookies.Add(resp.Cookies);
            }

            // The final URL after any redirects becomes the referer for the next request.
            Referer = resp.ResponseUri.ToString();

            var cont = GetResponseContent(resp, isMsAjax);
            resp.Close();
            // Partial-page responses keep the previous values when a hidden field is missing. Full
            // pages overwrite them, with an empty string when the input is absent, which stops the
            // fields being posted next time.
            if (isMsAjax)
            {
                MsAjaxContent ac = (MsAjaxContent)cont;
                var n = ac.DeltaNodes.Where(dn => dn.Type == DeltaNodeType.hiddenField && dn.Id == "__VIEWSTATE").FirstOrDefault();
                if (n != null)
                    ViewState = n.Content;

                var n2 = ac.DeltaNodes.Where(dn => dn.Type == DeltaNodeType.hiddenField && dn.Id == "__EVENTVALIDATION").FirstOrDefault();
                if (n2 != null)
                    EventValidation = n2.Content;
            }
            else
            {
                ViewState = cont.GetValueOfInputByName("__VIEWSTATE");
                EventValidation = cont.GetValueOfInputByName("__EVENTVALIDATION");
            }

            LastContent = cont;
            return cont;
        }

        private HtmlContent GetResponseContent(WebResponse resp, bool isMsAjax)
        {
            HtmlContent cont;
            // Content types starting with application are kept as raw bytes in Data, leaving
            // Content empty, so even isMsAjax gives a plain HtmlContent here. Other types are
            // decoded with the charset named at the end of Content-Type, or windows-1251 when none
            // is given.
            if (resp.ContentType.StartsWith("application"))
            {
                Stream stream = resp.GetResponseStream();
                if (stream != null)
                {
                    var buffer = new byte[1024 * 16];
                    using (var ms = new MemoryStream())
                    {
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            ms.Write(buffer, 0, read);
                        cont = new HtmlContent(ms.ToArray());
                    }
                }
                else
                {
                    return new HtmlContent(new byte[0]);
                }
            }
            else
            {
                var charSetMatch = rxCharSet.Match(resp.ContentType);
                using (var respStream = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding(charSetMatch.Success ? charSetMatch.Value : "windows-1251")))
                {
                    cont = isMsAjax ? new MsAjaxContent(respStream.ReadToEnd()) : new HtmlContent(respStream.ReadToEnd());
                }
            }
            return cont;
        }

        /// <summary>
        /// Appends name=value with the value URL-encoded, preceded by &amp; when the body is not
        /// empty. Skips the field when name= already appears anywhere in the body.
        /// </summary>
        private void AddPostParam(StringBuilder output, string name, string value)
        {
            if (!output.ToString().Contains(name + "="))
            {
                if (output.Length > 0) output.Append('&');
                output.AppendFormat("{0}={1}", name, HttpUtility.UrlEncode(value));
            }
        }

        /// <summary>
        /// Sends only the Cookies container; RawCookies are not used.
        /// </summary>
        public void DownloadFile(string url, string path)
        {
            DownloadFile(url, path, Cookies);
        }

        /// <summary>
        /// Streams the response to path in 64 KB chunks with a 10-second timeout, replacing any
        /// existing file. The response is closed even when the copy fails.
        /// </summary>
        public static void DownloadFile(string url, string path, CookieContainer cookies)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Timeout = 10000;
                req.AllowWriteStreamBuffering = false;
                if (cookies != null)
                {
                    req.CookieContainer = cookies;
                }

                response = (HttpWebResponse)req.GetResponse();
                Stream binaryStreamSource = response.GetResponseStream();
                var outFile = new FileStream(path, FileMode.Create);
                var bBuffer = new byte[1024 * 64];
                int nCBytes = binaryStreamSource.Read(bBuffer, 0, bBuffer.Length);
                while (nCBytes > 0)
                {
                    outFile.Write(bBuffer, 0, nCBytes);
                    nCBytes = binaryStreamSource.Read(bBuffer, 0, bBuffer.Length);
                }
                outFile.Close();
                binaryStreamSource.Close();
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }
    }
}
