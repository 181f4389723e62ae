/*
 * Parses one fixed page for each test and checks HtmlContent's lookups for links, inputs, tags,
 * tables and text, along with how MsAjaxContent parses an MS Ajax delta reply.
 */
using System;
using Xunit;
using ZenveMex.Scraping;

namespace WebUtilitiesLib.Tests
{
    public class HtmlContentTests
    {
        private const string Page = "<html><body>" +
            "<a id=\"next\" href=\"page2.aspx\">Next</a><a href=\"c.aspx\">C++ (new)</a>" +
            "<input type=\"hidden\" name=\"token\" value=\"abc\" /><input name=\"item[1]\" value=\"x\" />" +
            "<span class=\"title\">Hello <b>World</b></span>" +
            "<div id=\"outer\">A<div>B</div>C</div>" +
            "<p class=\"item\">one</p><p class=\"item\">two</p><p class=\"item\" />" +
            "<table id=\"t\"><tr><td>a &amp; b</td><td><b>2</b></td></tr><tr><td>x</td><td>y</td></tr></table>" +
            "</body></html>";

        private readonly HtmlContent content = new HtmlContent(Page);

        [Fact]
        public void FindsLinksAndInputs()
        {
            Assert.Equal("page2.aspx", content.GetUrlByAnchorText("Next"));
            Assert.Equal("page2.aspx", content.GetUrlByAnchorId("next"));
            Assert.Equal("abc", content.GetValueOfInputByName("token"));
            // The anchor text here and the input name below contain regex metacharacters, so these
            // assertions check that both are matched literally.
            Assert.Equal("c.aspx", content.GetUrlByAnchorText("C++ (new)"));
            Assert.Equal("x", content.GetValueOfInputByName("item[1]"));
            // A missing input gives an empty string, not null.
            Assert.Equal("", content.GetValueOfInputByName("missing"));
        }

        [Fact]
        public void GetsTagTextAndContents()
        {
            Assert.Equal("Hello World", content.GetTagTextByAttrVal("span", "class", "title"));
            // The inner div does not end the match early: the content runs to the closing tag that
            // pairs with the outer div.
            Assert.Equal("A<div>B</div>C", content.GetTagContentByAttrVal("div", "id", "outer").ToString());
            var items = content.GetTagContentsByAttrVal("p", "class", "item");
            // The self-closing third p has no content and adds no item.
            Assert.Equal(new[] { "one", "two" }, items.ConvertAll(i => i.ToString()));
        }

        [Fact]
        public void GetsTable()
        {
            Assert.Equal(new[] { new[] { "a & b", "2" }, new[] { "x", "y" } }, content.GetTableByAttrVal("id", "t", true));
            // Passing false keeps each cell's raw inner HTML, with entities and tags left in
            // place.
            Assert.Equal(new[] { "a &amp; b", "<b>2</b>" }, content.GetTableByAttrVal("id", "t", false)[0]);
            Assert.Null(content.GetTableByAttrVal("id", "none", true));
        }

        [Fact]
        public void DocumentContainsAndFirstStringMatch()
        {
            Assert.Equal("Next", content.Document.GetElementbyId("next").InnerText);
            // The page source holds a &amp; b, so Contains is matching decoded text.
            Assert.True(content.Contains("a & b"));
            Assert.False(content.Contains("absent"));
            Assert.Equal("page2.aspx", content.FirstStringMatch(@"page\d\.aspx"));
            // When nothing matches, the result is an empty string.
            Assert.Equal("", content.FirstStringMatch(@"page\d{3}"));
        }

        [Fact]
        public void MsAjaxContentParsesDeltaNodes()
        {
            // Each node is written as length|type|id|content|, where the length counts the
            // content's characters: <p>Hi</p> is 9 and abc is 3.
            var ajax = new MsAjaxContent("9|updatePanel|up1|<p>Hi</p>|3|hiddenField|__VIEWSTATE|abc|");
            Assert.Equal(2, ajax.DeltaNodes.Count);
            Assert.Equal(DeltaNodeType.hiddenField, ajax.DeltaNodes[1].Type);
            Assert.Equal("abc", ajax.DeltaNodes[1].Content);
            Assert.Equal("<p>Hi</p>", ajax.GetUpdatePanelById("up1").ToString());
            Assert.Null(ajax.GetUpdatePanelById("up2"));
            // A declared length of 99 runs past the end of the text, which raises a
            // FormatException.
            Assert.Throws<FormatException>(() => new MsAjaxContent("99|updatePanel|up1|short|").DeltaNodes);
        }
    }
}
