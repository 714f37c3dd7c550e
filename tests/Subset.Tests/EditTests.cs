/*
 * checks the table edits that options make to a subset of DejaVu, reading the written tables byte
 * by byte through Helpers. dejaVuHello runs subset on "Hello" with the given options and returns
 * the TrueType output's tables. The tests cover dropping hints, replacing names, aligning vertical
 * metrics, and setting fields in OS/2 and head.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Subset.Tests.Helpers;

namespace Subset.Tests
{
    public class EditTests
    {
        private static Dictionary<string, byte[]> dejaVuHello(params string[] options)
        {
            return helloTables(".ttf", DejaVu, options);
        }

        [Fact]
        public void NoHintDropsHintTablesAndInstructions()
        {
            Dictionary<string, byte[]> font = dejaVuHello("-nohint");
            Assert.Empty(new string[] { "fpgm", "prep", "cvt " }.Intersect(font.Keys));
            // head offset 50 is indexToLocFormat, where 1 means 32-bit loca entries
            bool longLoca = u16(font["head"], 50) == 1;
            for (int gid = 0; gid < numGlyphs(font); gid++)
            {
                // short loca entries store half the byte offset, so a stored 12 means byte 24 of
                // glyf
                long start = longLoca ? u32(font["loca"], 4 * gid) : 2 * u16(font["loca"], 2 * gid);
                long end = longLoca ? u32(font["loca"], 4 * gid + 4) : 2 * u16(font["loca"], 2 * gid + 2);
                int contours = u16(font["glyf"], (int)start);
                // an empty glyph has equal loca entries, and a composite glyph has a negative
                // contour count, which reads as 0x8000 or more
                if ((end > start) && (contours < 0x8000))
                {
                    // instructionLength follows the 10-byte glyph header and one u16 end point per
                    // contour
                    Assert.Equal(0, u16(font["glyf"], (int)start + 10 + 2 * contours));
                }
            }
            Assert.Contains("CFF ", helloTables(".otf", FreeSans, "-nohint").Keys);
        }

        [Fact]
        public void ObfuscateReplacesTheNamesTheSameWayEachTime()
        {
            Dictionary<string, byte[]> font = dejaVuHello("-obfuscate");
            byte[] name = font["name"];
            for (int i = 0; i < u16(name, 2); i++)
            {
                // name records start at 6 and are 12 bytes each: nameID at +6, length at +8,
                // offset from the string storage at +10
                int record = 6 + 12 * i;
                // every record is read as UTF-16 big-endian text
                string text = Encoding.BigEndianUnicode.GetString(name, u16(name, 4) + u16(name, record + 10), u16(name, record + 8));
                // family, unique id, full name, PostScript name and typographic family must not
                // keep the source name
                Assert.False(new int[] { 1, 3, 4, 6, 16 }.Contains(u16(name, record + 6)) && text.Contains("DejaVu"), text);
            }
            Assert.Equal("Helo", cmap(font));
            // a second run must give byte-identical names, so the replacement is not random
            Assert.Equal(name, dejaVuHello("-obfuscate")["name"]);
        }

        [Fact]
        public void VAlignMatchesTheVerticalMetrics()
        {
            Dictionary<string, byte[]> font = dejaVuHello("-valign");
            byte[] os2 = font["OS/2"];
            int ascent = u16(os2, 74);
            // usWinDescent is stored positive, while hhea and the typo descender are negative;
            // 0x10000 minus a winDescent of 483 gives 65053, which is how -483 reads as an
            // unsigned u16
            int descent = 0x10000 - u16(os2, 76);
            Assert.Equal(new int[] { ascent, descent, 0 }, new int[] { u16(font["hhea"], 4), u16(font["hhea"], 6), u16(font["hhea"], 8) });
            Assert.Equal(new int[] { ascent, descent, 0 }, new int[] { u16(os2, 68), u16(os2, 70), u16(os2, 72) });
        }

        [Theory]
        [InlineData("-fstype", "8", "OS/2", 8, 8)]
        [InlineData("-usweightclass", "700", "OS/2", 4, 700)]
        [InlineData("-fsselection", "33", "OS/2", 62, 33)]
        [InlineData("-fsselection", "33", "head", 44, 3)]
        public void ValuesAreSetInTheTables(string option, string value, string table, int offset, int expected)
        {
            // -macstyle 3 is passed in every row so that fsSelection 33 (bits 0 and 5) stays
            // consistent with it; the head row reads macStyle at offset 44 and expects that 3
            Assert.Equal(expected, u16(dejaVuHello(option, value, "-macstyle", "3")[table], offset));
        }
    }
}
