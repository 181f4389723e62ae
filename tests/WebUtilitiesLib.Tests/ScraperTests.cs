using System.IO;
using Xunit;
using ZenveMex.Scraping;

namespace WebUtilitiesLib.Tests
{
    public class ScraperTests
    {
        [Fact]
        public void LoadsSavedPage()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "<input name=\"__VIEWSTATE\" value=\"vs\" /><a href=\"b.html\">B</a>");
            var scraper = new Scraper();
            var page = scraper.Load(path);
            Assert.Equal("b.html", page.GetUrlByAnchorText("B"));
            Assert.Same(page, scraper.LastContent);
        }
    }
}
