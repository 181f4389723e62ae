/*
 * Checks the string and regex extension methods against small fixed inputs with exact expected
 * results.
 */
using System.Text.RegularExpressions;
using Xunit;
using ZenveMex.Extensions;

namespace WebUtilitiesLib.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void StripsHtml()
        {
            // Tags are dropped, &amp; is decoded and the surrounding spaces are trimmed.
            Assert.Equal("a & b", "<p> a &amp; <b>b</b> </p>".StripHtml());
        }

        [Fact]
        public void ParsesCsv()
        {
            // A quoted field keeps its comma, and a trailing comma yields an empty last field.
            Assert.Equal(new[] { new[] { "a", "b,c", "" }, new[] { "d", "e", "f" } }, "a,\"b,c\",\nd,e,f".CSV2Table());
            // A doubled quote inside quotes becomes a single quote, and a pair of quotes with
            // nothing between them is an empty field.
            Assert.Equal(new[] { new[] { "a", "b\"c", "d" }, new[] { "x", "", "y" } }, "a,\"b\"\"c\",d\nx,\"\",y".CSV2Table());
        }

        [Fact]
        public void CombinesWordsAndNameValues()
        {
            // Empty and null items are skipped, so no separators are doubled.
            Assert.Equal("a, b", new[] { "a", "", "b", null }.Combine(", "));
            Assert.Equal(new[] { "a", "b", "c" }, " a\tb\r\nc ".Words());
            var nv = Regex.Matches("a=1;b=2", @"(?<n>\w)=(?<v>\d)").ToNameValues("n", "v");
            Assert.Equal("2", nv["b"]);
            Assert.Equal(2, nv.Count);
        }

        [Fact]
        public void EncodesUrls()
        {
            Assert.Equal("a+b%26c", "a b&c".UrlEncode());
            Assert.Equal("a b&c", "a+b%26c".UrlDecode());
        }

        [Fact]
        public void AddsRelativeUrl()
        {
            // The base's last segment is dropped before resolving, so sub/page.aspx combined with
            // ../next.aspx lands in dir.
            Assert.Equal("http://h/dir/next.aspx", "http://h/dir/sub/page.aspx".AddRelativeUrl("../next.aspx"));
            Assert.Equal("http://h/dir/next.aspx", "http://h/dir/page.aspx".AddRelativeUrl("next.aspx"));
            Assert.Equal("http://h/dir/next.aspx", "http://h/dir/".AddRelativeUrl("next.aspx"));
            // A leading slash resolves from the host root, and an absolute URL replaces the base
            // entirely.
            Assert.Equal("http://h/x.aspx", "http://h/dir/page.aspx".AddRelativeUrl("/x.aspx"));
            Assert.Equal("http://h/x.aspx", "http://h/a/b/page.aspx".AddRelativeUrl("../../x.aspx"));
            Assert.Equal("https://o/x", "http://h/dir/page.aspx".AddRelativeUrl("https://o/x"));
        }
    }
}
