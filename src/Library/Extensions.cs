/*
 * String and regex helpers used by the scraping classes: tag stripping, HttpUtility encode and
 * decode wrappers, a quote-aware CSV splitter, case-insensitive single-line regex shortcuts,
 * joining and word splitting, and resolving a link against a page URL. All are static extension
 * methods. The only shared state is one precompiled tag pattern.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using System.Collections.Specialized;
using System.Web;
using System.Text;

namespace ZenveMex.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Builds one entry per match from the nameGroup and valueGroup texts. A repeated name is
        /// added again rather than overwritten, and a group that did not take part gives an empty
        /// string.
        /// </summary>
        public static NameValueCollection ToNameValues(this MatchCollection matches, string nameGroup, string valueGroup)
        {
            NameValueCollection result = new NameValueCollection();

            foreach (Match m in matches)
            {
                result.Add(m.Groups[nameGroup].Value, m.Groups[valueGroup].Value);
            }

            return result;
        }

        private static readonly Regex rxHtmlElement = new Regex("<[^>]+?>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Tags are removed before decoding, so encoded text such as &amp;lt;b&amp;gt; survives as
        /// a literal &lt;b&gt; instead of being stripped. The result is then trimmed.
        /// </summary>
        public static string StripHtml(this string source)
        {
            return HtmlDecode(source.RemoveHtmlElements()).Trim();
        }

        public static string RemoveHtmlElements(this string source)
        {
            return rxHtmlElement.Replace(source, "");
        }

        /// <summary>
        /// Each Replace runs once, left to right, over the previous result. For example, seven
        /// spaces become one space plus one by the six-space pass, and the two-space pass then
        /// leaves a single space.
        /// </summary>
        public static string RemoveExtraSpace(this string source)
        {
            return source.Replace("      ", " ").Replace("    ", " ").Replace("   ", " ").Replace("  ", " ");
        }

        /// <summary>
        /// Tabs and line breaks are deleted rather than turned into spaces, so words separated only
        /// by a newline are joined.
        /// </summary>
        public static string RemoveTNR(this string source)
        {
            return source.Replace("\t", "").Replace("\n", "").Replace("\r", "");
        }

        public static string HtmlDecode(this string source)
        {
            return HttpUtility.HtmlDecode(source);
        }

        public static string HtmlEncode(this string source)
        {
            return HttpUtility.HtmlEncode(source);
        }

        public static string UrlDecode(this string source)
        {
            return HttpUtility.UrlDecode(source);
        }

        public static string UrlEncode(this string source)
        {
            return HttpUtility.UrlEncode(source);
        }

        /// <summary>
        /// Splits on \n only; a trailing \r stays in the last field until Trim removes it. A quote
        /// toggles quoted mode, a comma outside quotes ends a field, and a doubled quote inside
        /// quotes adds one quote. Example: a,"b,""c""",d gives a, then b,"c", then d. Quoted fields
        /// cannot span lines.
        /// </summary>
        public static string[][] CSV2Table(this string text)
        {
            List<string[]> result = new List<string[]>();
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                List<string> fields = new List<string>();
                bool quot = false;
                StringBuilder val = new StringBuilder();
                for (int i = 0; i < line.Length; i++)
                {
                    if (line[i] == '\"')
                    {
                        if (!((i < line.Length - 1) && (line[i + 1] == '\"') && quot))
                        {
                            if (quot) quot = false; else quot = true;
                            continue;
                        }
                        // Appends one quote and skips its partner: i++ passes the second quote,
                        // and the loop's own increment moves beyond it.
                        val.Append(line[i++]);
                        continue;
                    }
                    if ((line[i] == ',') && (!quot))
                    {
                        fields.Add(val.ToString().Trim());
                        val = new StringBuilder();
                        continue;
                    }
                    else
                    {
                        if (!((i > 0) && (line[i - 1] == '\"') && (line[i] == '\"') && quot))
                        {
                            val.Append(line[i]);
                        }
                    }
                }

                // The text after the last comma is always added, so a line with n unquoted commas
                // gives n + 1 fields, and an empty line gives one empty field.
                fields.Add(val.ToString().Trim());
                result.Add(fields.ToArray());
            }
            return result.ToArray();
        }

        /// <summary>
        /// These helpers build a new Regex on each call with IgnoreCase and Singleline, so a dot
        /// also matches newlines.
        /// </summary>
        public static MatchCollection Matches(this string content, string pattern, int start)
        {
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return rx.Matches(content, start);
        }

        public static Match Match(this string content, string pattern)
        {
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return rx.Match(content, 0);
        }
        public static Match Match(this string content, string pattern, int start)
        {
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return rx.Match(content, start);
        }

        public static string ReplaceRegex(this string content, string pattern, string replacement)
        {
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return rx.Replace(content, replacement);
        }

        /// <summary>
        /// Null and empty items are skipped, and the separator goes only between kept items: a,
        /// empty, b joined with a comma gives a,b.
        /// </summary>
        public static string Combine(this IEnumerable<string> strings, string separator)
        {
            StringBuilder result = new StringBuilder();
            foreach (string s in strings)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    if (result.Length > 0) result.Append(separator);
                    result.Append(s);
                }
            }
            return result.ToString();
        }

        public static string[] Words(this string text)
        {
            return text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string AddRelativeUrl(this string baseUrl, string relativeUrl)
        {
            if (relativeUrl.StartsWith("http:") || relativeUrl.StartsWith("https:")) return relativeUrl;
            string result = relativeUrl.StartsWith("/") ? baseUrl.ReplaceRegex("(?<=//[^/]+)(/.*)?$", relativeUrl) : baseUrl.ReplaceRegex("/[^/]*$", "/" + relativeUrl);
            while (result.Match(@"/[^/]+?/\.\./").Success)
                result = result.ReplaceRegex(@"/[^/]+?/\.\./", "/");
            return result;
        }
    }
}
