/*
 * Wraps a fetched page and extracts values from its markup with case-insensitive, single-line
 * regular expressions, and can also build an HtmlAgilityPack document on demand. The text
 * constructor fills Content; the byte constructor fills only Data, so every text lookup on binary
 * content sees an empty string. GetTagContentByAttrVal finds an opening tag, balances nested tags
 * of the same name and returns the inner markup. GetTagContentsByAttrVal and GetTableByAttrVal
 * repeat it to collect lists and table cells. Failed string lookups return an empty string rather
 * than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using ZenveMex.Extensions;

namespace ZenveMex.Scraping
{
    public class HtmlContent
    {
        public byte[] Data { get; private set; }

        protected string Content = "";

        public HtmlContent(string html)
        {
            Content = html;
        }

        public HtmlContent(byte[] d)
        {
            Data = d;
        }

        public override string ToString()
        {
            return Content;
        }

        /// <summary>
        /// Parses Content again on every access, so keep the returned document rather than reading
        /// the property repeatedly.
        /// </summary>
        public HtmlDocument Document
        {
            get
            {
                var result = new HtmlDocument();
                result.LoadHtml(Content);
                return result;
            }
        }

        /// <summary>
        /// Returns the href of the first anchor whose text, ignoring surrounding whitespace, equals
        /// text. The lookbehind and lookahead limit the match to the URL itself, and only
        /// double-quoted href values are found.
        /// </summary>
        public string GetUrlByAnchorText(string text)
        {
            Match m = Regex.Match(Content,
                "(?<=<a[^>]*?href=\")[^\"]+?(?=\"[^>]*?>\\s*?" + Regex.Escape(text) + "\\s*?</a>)",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            return m.Value;
        }

        /// <summary>
        /// The id attribute must come before href in the tag, and id is placed into the pattern as
        /// regex text.
        /// </summary>
        public string GetUrlByAnchorId(string id)
        {
            Match m = Regex.Match(Content,
                "(?<=<a[^>]*?id=\"" + id + "\"[^>]*?href=\")[^\"]+?(?=\"[^>]*?>)",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!m.Success) return "";

            return m.Value;
        }

        /// <summary>
        /// The name attribute must come before a non-empty, double-quoted value, so an input with
        /// an empty value also returns an empty string.
        /// </summary>
        public string GetValueOfInputByName(string name)
        {
            Match m = Regex.Match(Content,
                "(?<=<input[^>]*?name=\"" + Regex.Escape(name) + "\"[^>]*?value=\")[^\"]+?(?=\"[^>]*?>)",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!m.Success) return "";

            return m.Value;
        }

        /// <summary>
        /// The value may be quoted or bare but must be followed by a quote or whitespace. The text
        /// runs to the first closing tag of that name, regardless of nesting, and has its inner
        /// tags removed.
        /// </summary>
        public string GetTagTextByAttrVal(string tag, string attr, string value)
        {
            Match m = Regex.Match(Content,
                string.Format("(?<=<{0}[^>]*?{1}=['\"]??{2}['\"\\s][^>]*?>).+?(?=</{0}>)"
                    , tag, attr, value),
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!m.Success) return "";

            return m.Value.RemoveHtmlElements();
        }

        /// <summary>
        /// Searches Content from start for the opening tag, requiring attr=value when attr is
        /// given, with the value in single quotes, double quotes or none. pos is set to the tag's
        /// absolute index. If a self-closing form of the tag occurs anywhere up to the end of that
        /// opening tag, or anywhere when none is found, the result is an empty HtmlContent with pos
        /// -1. If no opening tag is found, the result is null with pos -1.
        /// </summary>
        public HtmlContent GetTagContentByAttrVal(string tag, string attr, string value, int start, out int pos)
        {
            string c = start < Content.Length ? Content.Substring(start) : "";

            Match m = Regex.Match(c,
                string.IsNullOrEmpty(attr) ?
                    string.Format("<\\s*?{0}(>|\\s+[^>]*?>)", tag)
                    : string.Format("<\\s*?{0}\\s+?[^>]*?{1}\\s*?=\\s*?(?<quot>\\s*?|'|\"){2}\\k<quot>[^>]*?>", tag, attr, value),
                RegexOptions.Singleline | RegexOptions.IgnoreCase);

            if (Regex.IsMatch(m.Success ? c.Substring(0, m.Index + m.Length) : c, string.IsNullOrEmpty(attr) ?
                    string.Format("<\\s*?{0}(/|\\s+[^>]*?/)\\s*?>", tag)
                    : string.Format("<\\s*?{0}\\s+?[^>]*?{1}\\s*?=\\s*?(?<quot>\\s*?|'|\"){2}\\k<quot>[^>]*?/\\s*?>", tag, attr, value),
                RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                pos = -1;
                return new HtmlContent("");
            }

            if (m.Success)
            {
                pos = m.Index + start;
                int st = m.Index + m.Value.Length;
                var openTags = Regex.Matches(c.Substring(st), string.Format("<\\s*?{0}(\\s+?[^>]*?[^/])?>", tag), RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var closeTags = Regex.Matches(c.Substring(st), string.Format("</\\s*?{0}\\s*?>", tag), RegexOptions.Singleline | RegexOptions.IgnoreCase);
                var openIndex = 0;
                var closeIndex = 0;
                var count = 0;
                var end = c.Length - st;
                // Walks closing tags in document order, counting non-self-closing openings that
                // come before each one. The first closing tag met at depth zero ends the element.
                // Example: after <div a="1">, the rest <div>x</div>y</div> has an opening at 0 and
                // closings at 6 and 13. Depth goes to 1, returns to 0 at 6, and 13 is the end,
                // giving <div>x</div>y. With no balancing close, everything after the tag is
                // returned.
                while (closeIndex < closeTags.Count)
                {
                    if (openIndex >= openTags.Count || closeTags[closeIndex].Index < openTags[openIndex].Index)
                    {
                        if (count > 0)
                        {
                            closeIndex++;
                            count--;
                        }
                        else
                        {
                            end = closeTags[closeIndex].Index;
                            break;
                        }
                    }
                    else
                    {
                        openIndex++;
                        count++;
                    }
                }
                // end is measured from st, so it also serves as the length of the inner markup.
                return new HtmlContent(c.Substring(st, end));
            }

            pos = -1;
            return null;
        }

        public HtmlContent GetTagContentByAttrVal(string tag, string attr, string value)
        {
            int pos;
            return GetTagContentByAttrVal(tag, attr, value, 0, out pos);
        }

        /// <summary>
        /// Each search restarts at the previous tag's position plus its content length (at least
        /// 1), so the loop always moves forward. It stops at the first null result or negative pos,
        /// which includes the self-closing case.
        /// </summary>
        public List<HtmlContent> GetTagContentsByAttrVal(string tag, string attr, string value)
        {
            List<HtmlContent> result = new List<HtmlContent>();
            int pos = 0;
            while (true)
            {
                int np;
                HtmlContent tagContent = GetTagContentByAttrVal(tag, attr, value, pos, out np);
                if ((tagContent == null) || (np < 0)) break;
                result.Add(tagContent);
                pos = np + Math.Max(tagContent.ToString().Length, 1);
            }
            return result;
        }

        /// <summary>
        /// Collects the tr elements of the first matching table and only td cells inside each, so
        /// th cells are not returned and rows can differ in length. With stripHtml, tags are
        /// removed, entities decoded and text trimmed. Returns null when no table matches.
        /// </summary>
        public string[][] GetTableByAttrVal(string attr, string value, bool stripHtml)
        {
            HtmlContent table = GetTagContentByAttrVal("table", attr, value);
            if (table != null)
            {
                List<HtmlContent> rows = table.GetTagContentsByAttrVal("tr", null, null);
                string[][] result = new string[rows.Count][];
                int i = 0;
                foreach (HtmlContent row in rows)
                {
                    List<HtmlContent> cells = row.GetTagContentsByAttrVal("td", null, null);
                    result[i] = new string[cells.Count];
                    int j = 0;
                    foreach (HtmlContent cell in cells)
                    {
                        result[i][j++] = stripHtml ? cell.ToString().RemoveHtmlElements().HtmlDecode().Trim() : cell.ToString();
                    }
                    i++;
                }
                return result;
            }
            return null;
        }


        public string FirstStringMatch(string pattern)
        {
            Match m = Regex.Match(Content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return "";

            return m.Value;
        }

        public Match Match(string pattern)
        {
            return Regex.Match(Content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Decodes entities first, so &amp;amp; in the page matches &amp; in text. The comparison
        /// is case-sensitive.
        /// </summary>
        public bool Contains(string text)
        {
            return Content.HtmlDecode().IndexOf(text) >= 0;
        }

        public MatchCollection Matches(string pattern)
        {
            return Regex.Matches(Content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public MatchCollection Matches(string pattern, int start)
        {
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return rx.Matches(Content, start);
        }
    }
}
