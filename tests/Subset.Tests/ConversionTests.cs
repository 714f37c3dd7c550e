/*
 * checks that subset converts outlines between TrueType and CFF by running the program on the
 * DejaVu and FreeSans fonts with -otf and -ttf, then reading the output tables through Helpers.
 * svgEndPoints compares glyph shapes across formats: it renders one glyph of a font to SVG and
 * reduces its path to rounded segment end points plus the sequence of curve letters. The remaining
 * tests cover forcing the sfnt flavour inside web formats, the set of files that -all and -web
 * write, and the post table version chosen by -post.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using static Subset.Tests.Helpers;

namespace Subset.Tests
{
    public class ConversionTests
    {
        // the end points of the segments of a glyph's path in an SVG font written by subset, and its curve commands
        private static string[] svgEndPoints(string font, char glyph, out string commands)
        {
            // Single needs exactly one element whose unicode attribute is the glyph, so the
            // requested glyph must appear once in the written SVG
            string d = (string)XDocument.Load(Path.Combine(subset("-i", font, "-o", "out/s", "-g", glyph.ToString(), "-svg"), "out/s.svg"))
                .Descendants().Single(e => (string)e.Attribute("unicode") == glyph.ToString()).Attribute("d");
            // keeps only the curve letters, so "M0 0Q1 2 3 4Q5 6 7 8Z" gives "QQ"
            commands = Regex.Replace(d, "[^QC]", "");
            // each M, L, Q or C with its numbers becomes its last two numbers rounded, so "Q10 20
            // 30.4 40.6" gives "30 41"; Z is left out so closing a contour adds no point, and
            // Math.Round rounds halves to even
            return Regex.Matches(d, "[MLQC][^MLQCZ]*").Select(m => string.Join(" ", m.Value.Substring(1).Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .TakeLast(2).Select(v => System.Math.Round(double.Parse(v))))).ToArray();
        }

        [Fact]
        public void TrueTypeBecomesCff()
        {
            // writes both a.otf and a.ttf from the same run, so their hmtx tables can be compared
            string folder = hello(DejaVu, "-otf", "-ttf");
            byte[] otf = File.ReadAllBytes(Path.Combine(folder, "out/a.otf"));
            Dictionary<string, byte[]> font = tables(otf);
            // offset 0 of an sfnt is its version tag, which must be the CFF flavour here
            Assert.Equal(0x4F54544F, u32(otf, 0));
            Assert.Contains("CFF ", font.Keys);
            Assert.Empty(new string[] { "glyf", "loca" }.Intersect(font.Keys));
            // maxp version 0.5, the short form used with CFF outlines
            Assert.Equal(0x00005000, u32(font["maxp"], 0));
            Assert.Equal("Helo", cmap(font));
            Assert.Equal(tables(Path.Combine(folder, "out/a.ttf"))["hmtx"], font["hmtx"]);
            string quadratics;
            string cubics;
            // the same end points in the same order means the conversion moved no on-curve point
            Assert.Equal(svgEndPoints(DejaVu, 'e', out quadratics), svgEndPoints(Path.Combine(folder, "out/a.otf"), 'e', out cubics));
            // the source glyph must use only quadratic segments, and the converted one exactly one
            // cubic per quadratic
            Assert.Equal(new string('Q', quadratics.Length), quadratics);
            Assert.Equal(new string('C', quadratics.Length), cubics);
        }

        [Fact]
        public void CffBecomesTrueTypeWithinTheTolerance()
        {
            string folder = hello(FreeSans, "-otf", "-ttf");
            Dictionary<string, byte[]> font = tables(Path.Combine(folder, "out/a.ttf"));
            Assert.Contains("glyf", font.Keys);
            Assert.DoesNotContain("CFF ", font.Keys);
            // maxp version 1.0, the long form that TrueType outlines need
            Assert.Equal(0x00010000, u32(font["maxp"], 0));
            Assert.Equal("Helo", cmap(font));
            Assert.Equal(tables(Path.Combine(folder, "out/a.otf"))["hmtx"], font["hmtx"]);
            string commands;
            // the second call overwrites commands, so the next line checks the TrueType output;
            // Except being empty means every CFF end point survives, while the conversion may add
            // more
            Assert.Empty(svgEndPoints(FreeSans, 'e', out commands).Except(svgEndPoints(Path.Combine(folder, "out/a.ttf"), 'e', out commands)));
            Assert.DoesNotContain('C', commands);
            Dictionary<string, byte[]> coarse = helloTables(".ttf", FreeSans, "-ttf", "-tol", "5");
            // maxp offset 6 is maxPoints, so a looser tolerance of 5 must give fewer points than
            // the default
            Assert.True(u16(coarse["maxp"], 6) < u16(font["maxp"], 6));
        }

        [Fact]
        public void SfntFlavourCanBeForcedForWebFormats()
        {
            int compressed;
            Assert.Contains("CFF ", FormatTests.woffTables(File.ReadAllBytes(Path.Combine(hello(DejaVu, "-woff", "-sfnt_cff"), "out/a.woff")), out compressed).Keys);
            byte[] woff2 = File.ReadAllBytes(Path.Combine(hello(FreeSans, "-woff2", "-sfnt_ttf"), "out/a.woff2"));
            // the WOFF2 table directory holds ASCII tags near the start of the file, so glyf
            // appearing there shows TrueType tables
            Assert.Contains("glyf", Encoding.ASCII.GetString(woff2, 0, 150));
        }

        [Theory]
        [InlineData(DejaVu, "-all", ".ttf .otf .woff .woff2 .eot .svg")]
        [InlineData(FreeSans, "-all", ".ttf .otf .woff .woff2 .eot .svg")]
        [InlineData(DejaVu, "-web", ".ttf .woff .woff2 .eot .svg")]
        [InlineData(FreeSans, "-web", ".otf .woff .woff2 .eot .svg")]
        public void AllAndWebWriteEachFormat(string input, string option, string extensions)
        {
            string folder = hello(input, option);
            // -web writes the source's own sfnt flavour, .ttf for DejaVu and .otf for FreeSans,
            // plus the web formats
            Assert.Equal(extensions.Split(' ').OrderBy(e => e), Directory.GetFiles(Path.Combine(folder, "out")).Select(Path.GetExtension).OrderBy(e => e));
        }

        [Fact]
        public void PostVersionIsWrittenAsAsked()
        {
            byte[] post = helloTables(".ttf", DejaVu, "-post", "2")["post"];
            Assert.Equal(0x00020000, u32(post, 0));
            // glyph name indices follow the 32-byte header and the u16 glyph count, one u16 per
            // glyph id
            Assert.Equal(new int[] { 0, 43, 72, 79, 82 }, Enumerable.Range(0, 5).Select(gid => u16(post, 34 + 2 * gid))); // standard names H, e, l, o
            post = helloTables(".ttf", FreeSans, "-ttf", "-post", "2")["post"];
            // names outside the standard set are stored as length-prefixed strings, a length byte
            // followed by the characters
            Assert.Contains("\u0001H\u0001e\u0001l\u0001o\u0004sc.e", Encoding.ASCII.GetString(post));
            // without -post, the DejaVu output gets version 3.0, which carries no names
            Assert.Equal(0x00030000, u32(helloTables(".ttf", DejaVu)["post"], 0));
            Assert.Equal(0x00030000, u32(helloTables(".otf", FreeSans, "-post", "0")["post"], 0));
        }
    }
}
