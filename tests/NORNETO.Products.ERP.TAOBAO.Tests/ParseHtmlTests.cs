/*
 * Checks the static ParseHtml helpers: GetContent and GetContent_wlfy return the text between two
 * markers with tags removed, or "Null" when a marker is missing, and StripHT drops tags and line
 * breaks.
 */
using Xunit;

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    public class ParseHtmlTests
    {
        [Fact]
        public void GetContent_cuts_between_markers_and_strips_tags()
        {
            Assert.Equal("12.00", ParseHtml.GetContent("运费：<em class=\"fee\">12.00</em>元", "运费：", "元"));
            Assert.Equal("8", ParseHtml.GetContent_wlfy("a<em>8</em>b", "<em>", "</em>"));
            Assert.Equal("Null", ParseHtml.GetContent("abc", "[", "]"));
            Assert.Equal("Null", ParseHtml.GetContent("a[bc", "[", "]"));
            Assert.Equal("Null", ParseHtml.GetContent_wlfy("a[bc", "[", "]"));
            Assert.Equal("ab", ParseHtml.StripHT("<p>a\r\n</p><br/>b"));
        }
    }
}
