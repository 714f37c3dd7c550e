/*
 * checks the glyph selection subset makes on real fonts: which characters reach the output cmap,
 * which glyphs and tables are kept, and how bad input or bad options are reported. Each test runs
 * the program through Helpers and reads the written tables, chiefly the cmap through Helpers.cmap,
 * which lists code points in ascending order.
 */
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
            string path = Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-g", "HelloAV"), "out/a.ttf");
            Dictionary<string, byte[]> font = tables(path);
            // duplicates are removed and the cmap is read in ascending order, so "HelloAV" gives
            // "AHVelo"
            Assert.Equal("AHVelo", cmap(font));
            // the subset must be under a twentieth of the source file's size
            Assert.True(new FileInfo(path).Length * 20 < new FileInfo(DejaVu).Length);
            // Except being empty means every listed table is kept
            Assert.Empty(new string[] { "OS/2", "cmap", "glyf", "loca", "head", "hmtx", "GSUB", "GPOS", "GDEF", "kern" }.Except(font.Keys));
            byte[] kern = font["kern"];
            // the first kern subtable is read as format 0, with its pair count at offset 10
            Assert.True(u16(kern, 10) > 0);
            for (int p = 0; p < u16(kern, 10); p++)
            {
                // pairs start at 18 and are 6 bytes each, left glyph then right glyph; both must
                // fall inside the renumbered glyph range
                Assert.True(u16(kern, 18 + 6 * p) < numGlyphs(font) && u16(kern, 20 + 6 * p) < numGlyphs(font));
            }
        }

        /// <summary>
        /// "0041:0043" gives A to C, "0030-0031" gives 0 and 1, and -g adds the string's own
        /// characters
        /// </summary>
        [Theory]
        [InlineData("ABCa", "-u", "0041:0043", "-u", "0061")]
        [InlineData("01Hé", "-g", "Hé", "-u", "0030-0031")]
        [InlineData("xyz", "-f", "chars.txt")]
        public void CharactersComeFromRangesFilesAndStrings(string expected, params string[] args)
        {
            string folder = newFolder();
            // written for every row but read only by -f; the cmap order turns "zyx" into "xyz"
            File.WriteAllText(Path.Combine(folder, "chars.txt"), "zyx");
            string output;
            Assert.Equal(0, run(folder, out output, new string[] { "-i", DejaVu, "-o", "out/a" }.Concat(args).ToArray()));
            Assert.Equal(expected, cmap(tables(Path.Combine(folder, "out/a.ttf"))));
        }

        [Theory]
        [InlineData]
        [InlineData("-raw")]
        public void CffFontGivesCffOutput(params string[] options)
        {
            Dictionary<string, byte[]> font = helloTables(".otf", FreeSans, options);
            Assert.Contains("CFF ", font.Keys);
            Assert.Equal("Helo", cmap(font));
        }

        [Fact]
        public void LanguagesAndNormalizationAddCharacters()
        {
            // -W1250 adds a whole code page's characters without -g
            string codePage = cmap(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-W1250"), "out/a.ttf")));
            Assert.Contains("Š", codePage);
            Assert.Contains("ś", codePage);
            // -L Polish must add exactly the same characters as that code page
            Assert.Equal(codePage, cmap(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-L", "Polish"), "out/a.ttf"))));
            // -n normalizes e plus a combining acute into the precomposed é
            Assert.Contains('\u00E9', cmap(tables(Path.Combine(subset("-i", DejaVu, "-o", "out/a", "-n", "-g", "e\u0301"), "out/a.ttf"))));
        }

        [Fact]
        public void PruneZeroKeepsGlyphIds()
        {
            // -prune 0 keeps every source glyph, so glyph ids stay as in the source
            Assert.Equal(numGlyphs(tables(DejaVu)), numGlyphs(helloTables(".ttf", DejaVu, "-prune", "0")));
            // by default the unused glyphs are dropped
            Assert.True(numGlyphs(helloTables(".ttf", DejaVu)) < 10);
        }

        [Fact]
        public void KeepFlagsChooseTheTables()
        {
            Assert.Empty(new string[] { "GSUB", "GPOS", "GDEF", "kern" }.Intersect(helloTables(".ttf", DejaVu, "-k", "Minimum").Keys));
            Dictionary<string, byte[]> kern = helloTables(".ttf", DejaVu, "-k", "Minimum", "-k", "Kern");
            Assert.Contains("kern", kern.Keys);
            Assert.DoesNotContain("GSUB", kern.Keys);
            // -k All keeps exactly the source's table set
            Assert.Equal(tables(DejaVu).Keys.OrderBy(t => t), helloTables(".ttf", DejaVu, "-k", "All").Keys.OrderBy(t => t));
        }

        [Fact]
        public void ErrorsAreReported()
        {
            string folder = newFolder();
            File.WriteAllText(Path.Combine(folder, "text.ttf"), "not a font at all");
            string output;
            // the first run gives no -i
            Assert.NotEqual(0, run(folder, out output, "-o", "out/a", "-g", "Hello"));
            Assert.Contains("No input font specified.", output);
            Assert.Contains("Usage:", output);
            Assert.NotEqual(0, run(folder, out output, "-i", "missing.ttf", "-o", "out/a", "-g", "Hello"));
            Assert.Contains("Unable to read source font file", output);
            Assert.Contains("LF_ERROR_FILE_READ", output);
            // the input exists but is plain text
            Assert.NotEqual(0, run(folder, out output, "-i", "text.ttf", "-o", "out/a", "-g", "Hello"));
            Assert.Contains("LF_ERROR_INVALID_FONT", output);
        }

        /// <summary>
        /// each row pairs an expected message with the options that must be refused
        /// </summary>
        [Theory]
        [InlineData("Inconsistent macStyle and fsSelection bits have been specified!", "-macstyle", "1", "-fsselection", "0")]
        [InlineData("Inconsistent macStyle and fsSelection bits have been specified!", "-macstyle", "1", "-fsselection", "16")]
        [InlineData("Invalid fsType.", "-fstype", "1000")]
        [InlineData("Invalid usWeightClass.", "-usweightclass", "0")]
        [InlineData("Fit tolerance is outside allowed range.", "-tol", "20")]
        [InlineData("Error: When using -sfnt_cff either woff, woff2, or eot must be one of the output types.", "-ttf", "-sfnt_cff")]
        [InlineData("Invalid post table version.", "-post", "4")]
        [InlineData("LF_ERROR_UNKNOWN_LANGUAGE", "-L", "Klingon")]
        public void InvalidOptionsAreRefused(string message, params string[] options)
        {
            string output;
            // only stdout is captured, so each message must be printed there
            Assert.NotEqual(0, run(newFolder(), out output, new string[] { "-i", DejaVu, "-o", "out/a", "-g", "Hello" }.Concat(options).ToArray()));
            Assert.Contains(message, output);
        }
    }
}
