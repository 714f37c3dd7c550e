/*
 * checks the SVG font output on DejaVu and FreeSans: the font and font-face attributes, the glyph
 * set and its order, one glyph's outline, curve commands for CFF input, and how -svgID names the
 * font in both the SVG and the CSS.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Subset.Tests.Helpers;

namespace Subset.Tests
{
    public class SvgTests
    {
        /// <summary>
        /// the output's elements are in the SVG namespace, so every lookup qualifies names with it
        /// </summary>
        private static readonly XNamespace svg = "http://www.w3.org/2000/svg";

        [Fact]
        public void SvgFontHoldsEachGlyphsOutline()
        {
            // "<" and "&" must be escaped in the XML and come back as plain characters
            XElement font = XDocument.Load(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello<&", "-svg"), "out/a.svg")).Descendants(svg + "font").Single();
            Assert.Equal("DejaVuSans", (string)font.Attribute("id"));
            XElement face = font.Element(svg + "font-face");
            Assert.Equal(new string[] { "DejaVu Sans", "2048", "1901", "-483" },
                new string[] { "font-family", "units-per-em", "ascent", "descent" }.Select(a => (string)face.Attribute(a)));
            Assert.NotNull(font.Element(svg + "missing-glyph"));
            XElement[] glyphs = font.Elements(svg + "glyph").ToArray();
            // glyphs are in code point order, "&" before "<" before "H", so glyphs[2] is H
            Assert.Equal("&<Helo", string.Concat(glyphs.Select(g => (string)g.Attribute("unicode"))));
            XElement h = glyphs[2];
            Assert.Equal("1540", (string)h.Attribute("horiz-adv-x"));
            // splitting on M, L and Z leaves one coordinate pair per entry, 12 distinct ones for
            // this straight-edged outline
            string[] points = ((string)h.Attribute("d")).Split(new char[] { 'M', 'L', 'Z' }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(12, points.Distinct().Count());
            Assert.Contains("201 1493", points[0]);

            // a CFF glyph's outline keeps cubic segments
            string cff = (string)XDocument.Load(Path.Combine(subset("-i", FreeSans, "-o", "out/b", "-g", "e", "-svg"), "out/b.svg")).Descendants(svg + "glyph").Single().Attribute("d");
            Assert.Contains("C", cff);
        }

        [Fact]
        public void SvgIdNamesTheFont()
        {
            string folder = subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-svg", "-svgID", "myfont", "-c", "a.css");
            Assert.Equal("myfont", (string)XDocument.Load(Path.Combine(folder, "out/a.svg")).Descendants(svg + "font").Single().Attribute("id"));
            // the CSS url fragment must use the same id
            Assert.Contains("src: url('a.svg#myfont') format('svg');", File.ReadAllText(Path.Combine(folder, "a.css")));
        }
    }
}
