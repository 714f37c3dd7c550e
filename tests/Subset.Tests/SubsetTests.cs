using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Subset.Tests.Helpers;

namespace Subset.Tests
{
    public class SubsetTests
    {
        [Fact]
        public void TrueTypeIsSubsetToTheCharactersWithItsKernPairsRenumbered()
        {
            string folder = subset("-i", DejaVu, "-o", "out/a", "-g", "HelloAV");
            string path = Path.Combine(folder, "out/a.ttf");
            Dictionary<string, byte[]> font = tables(path);
            Assert.Equal("AHVelo", cmap(font));
            Assert.True(new FileInfo(path).Length * 20 < new FileInfo(DejaVu).Length);
            foreach (string table in new string[] { "OS/2", "cmap", "glyf", "loca", "head", "hmtx", "GSUB", "GPOS", "GDEF", "kern" })
            {
                Assert.Contains(table, font.Keys);
            }
            byte[] kern = font["kern"];
            int pairs = u16(kern, 10);
            Assert.True(pairs > 0);
            for (int p = 0; p < pairs; p++)
            {
                Assert.True(u16(kern, 18 + 6 * p) < numGlyphs(font) && u16(kern, 20 + 6 * p) < numGlyphs(font));
            }
        }

        [Theory]
        [InlineData("ABCa", "-u", "0041:0043", "-u", "0061")]
        [InlineData("01Hé", "-g", "Hé", "-u", "0030-0031")]
        [InlineData("xyz", "-f", "chars.txt")]
        public void CharactersComeFromRangesFilesAndStrings(string expected, params string[] args)
        {
            string folder = newFolder();
            File.WriteAllText(Path.Combine(folder, "chars.txt"), "zyx");
            string output;
            Assert.Equal(0, run(folder, out output, new string[] { "-i", DejaVu, "-o", "out/a" }.Concat(args).ToArray()));
            Assert.Equal(expected, cmap(tables(Path.Combine(folder, "out/a.ttf"))));
        }

        [Theory]
        [InlineData("-g")]
        [InlineData("-raw", "-g")]
        public void CffFontGivesCffOutput(params string[] args)
        {
            string folder = subset(new string[] { "-i", FreeSans, "-o", "out/b" }.Concat(args).Append("Hello").ToArray());
            Dictionary<string, byte[]> font = tables(Path.Combine(folder, "out/b.otf"));
            Assert.Contains("CFF ", font.Keys);
            Assert.Equal("Helo", cmap(font));
        }

        [Fact]
        public void LanguagesAndNormalizationAddCharacters()
        {
            string codePage = cmap(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-W1250"), "out/a.ttf")));
            Assert.Contains("Š", codePage);
            Assert.Contains("ś", codePage);
            Assert.Equal(codePage, cmap(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-L", "Polish"), "out/a.ttf"))));
            Assert.Contains('\u00E9', cmap(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-n", "-g", "e\u0301"), "out/a.ttf"))));
        }

        [Fact]
        public void PruneZeroKeepsGlyphIds()
        {
            int original = numGlyphs(tables(DejaVu));
            Assert.Equal(original, numGlyphs(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-prune", "0"), "out/a.ttf"))));
            Assert.True(numGlyphs(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello"), "out/a.ttf"))) < 10);
        }

        [Fact]
        public void KeepFlagsChooseTheTables()
        {
            Dictionary<string, byte[]> minimum = tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-k", "Minimum"), "out/a.ttf"));
            Assert.Empty(new string[] { "GSUB", "GPOS", "GDEF", "kern" }.Intersect(minimum.Keys));
            Dictionary<string, byte[]> kern = tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-k", "Minimum", "-k", "Kern"), "out/a.ttf"));
            Assert.Contains("kern", kern.Keys);
            Assert.DoesNotContain("GSUB", kern.Keys);
            Dictionary<string, byte[]> all = tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-k", "All"), "out/a.ttf"));
            Assert.Equal(tables(DejaVu).Keys.OrderBy(t => t), all.Keys.OrderBy(t => t));
        }

        [Fact]
        public void Base64AndMemoryWriteTheSameFont()
        {
            string folder = subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-b64");
            byte[] font = File.ReadAllBytes(Path.Combine(folder, "out/a.ttf"));
            Assert.Equal(Convert.ToBase64String(font), File.ReadAllText(Path.Combine(folder, "out/a.ttf.b64")));
            Assert.Equal(font, File.ReadAllBytes(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "Hello", "-mem"), "out/a.ttf")));
        }

        [Fact]
        public void ErrorsAreReported()
        {
            string folder = newFolder();
            File.WriteAllText(Path.Combine(folder, "text.ttf"), "not a font at all");
            string output;
            Assert.NotEqual(0, run(folder, out output, "-o", "out/a", "-g", "Hello"));
            Assert.Contains("No input font specified.", output);
            Assert.Contains("Usage:", output);
            Assert.NotEqual(0, run(folder, out output, "-i", "missing.ttf", "-o", "out/a", "-g", "Hello"));
            Assert.Contains("Unable to read source font file", output);
            Assert.Contains("LF_ERROR_FILE_READ", output);
            Assert.NotEqual(0, run(folder, out output, "-i", "text.ttf", "-o", "out/a", "-g", "Hello"));
            Assert.Contains("LF_ERROR_INVALID_FONT", output);
        }
    }
}
