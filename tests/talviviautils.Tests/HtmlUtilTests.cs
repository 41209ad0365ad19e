/*
 * Checks HtmlUtil's handling of Office-style HTML: which image sources are listed, how VML images
 * become img tags sized from their span, how body text and invalid character references are
 * cleaned, and how a local image is inlined as base64.
 */
using System.Drawing;
using Xunit;

namespace talvivia.utils.Tests
{
    public class HtmlUtilTests
    {
        [Fact]
        public void ImageLinksSkipTheNonVmlFallbackAndFollowTheTag()
        {
            // The img inside the !vml conditional is skipped, and a tag attribute replaces the
            // file name while the src folder is kept.
            var images = HtmlUtil.GetImages("<p><img src='a.png'></p><![if !vml]><img src='b.png'><![endif]><img src='/x/c.png' tag='c.bak'>");
            Assert.Equal(new[] { "a.png", System.IO.Path.Combine("/x", "c.bak") }, images.ToArray());

            // Once a VML image is present, only it is listed and the plain img is left out.
            var vml = HtmlUtil.GetImages("<img src='a.png'><v:imagedata src='v.png'></v:imagedata>");
            Assert.Equal(new[] { "v.png" }, vml.ToArray());
        }

        [Fact]
        public void VmlImageBecomesImgTagSizedFromTheSpan()
        {
            string body = "<span style='width:100pt;height:50pt;'><v:imagedata src='v.png'></v:imagedata></span>";
            // Points are scaled by the same ratio on both axes and printed with two decimals:
            // 100pt becomes 134.20pt and 50pt becomes 67.10pt.
            Assert.Equal("<img src=\"v.png\" width=\"134.20pt\" height=\"67.10pt\" hspace=\"0\" vspace=\"0\" />", HtmlUtil.ReplaceImageTag(body));
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under German formatting a comma is the decimal mark, yet 100.5pt must still parse
            // and the scaled width must still print as 134.87 with a dot.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Contains("width=\"134.87pt\"", HtmlUtil.ReplaceImageTag(body.Replace("100pt", "100.5pt")));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            string withFallback = "<span><v:imagedata src='v.png'></v:imagedata></span><![if !vml]><img src='f.png'><![endif]>";
            // When a !vml fallback follows, its img is used in place of the VML span.
            Assert.StartsWith("<img src='f.png'>", HtmlUtil.ReplaceImageTag(withFallback));
        }

        [Fact]
        public void BodyTextInvalidCharsAndBase64Images()
        {
            Assert.Equal("hi", HtmlUtil.GetHtmlContent("<html><body> hi </body></html>"));
            // Only a bare body tag is matched; one with attributes yields an empty string.
            Assert.Equal("", HtmlUtil.GetHtmlContent("<body class='x'>hi</body>"));
            // Decimal references to control characters 8 and 127 are dropped and tab is kept; the
            // hexadecimal form is left as it is.
            Assert.Equal("a&#9;b&#x8;", HtmlUtil.RemoveInvalidHTMLChars("a&#8;&#9;&#127;b&#x8;"));
            Assert.Equal("a\tb", HtmlUtil.RemoveInvalidStringChars("a\u0001\tb\u007f"));
            Assert.Equal("/tmp/a b.png", HtmlUtil.GetLocalPathByURL("file:///tmp/a%20b.png"));

            using (var dir = new TestDir())
            {
                string png = System.IO.Path.Combine(dir.Path, "p.png");
                using (var bmp = new Bitmap(2, 2)) bmp.Save(png);
                string html = HtmlUtil.GetHtmlWithImageStream("<img src=\"" + png + "\">");
                // A PNG source is inlined under the image/jpeg media type.
                Assert.StartsWith("<img src=\"data:image/jpeg;base64,/9j/", html);
            }
        }
    }
}
