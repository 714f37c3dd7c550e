/*
 * checks each output container subset writes: WOFF, WOFF2, EOT, CSS and Base64, decoding each
 * file's bytes by hand and comparing them with the TrueType output from the same run. woffTables
 * unpacks a WOFF into its tables, and ConversionTests uses it as well; output reads a file from a
 * run's out folder. Metadata and private data are checked by round trip: they are written into a
 * WOFF and then extracted from it by a second run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;
using static Subset.Tests.Helpers;

namespace Subset.Tests
{
    public class FormatTests
    {
        private static byte[] output(string folder, string name)
        {
            return File.ReadAllBytes(Path.Combine(folder, "out", name));
        }

        // the WOFF's tables, inflated, and how many were stored compressed
        internal static Dictionary<string, byte[]> woffTables(byte[] woff, out int compressed)
        {
            Dictionary<string, byte[]> tables = new Dictionary<string, byte[]>();
            compressed = 0;
            for (int i = 0; i < u16(woff, 12); i++)
            {
                // the WOFF header is 44 bytes and each directory entry 20: tag, offset at +4,
                // stored length at +8 and original length at +12
                int entry = 44 + 20 * i;
                MemoryStream table = new MemoryStream(woff, (int)u32(woff, entry + 4), (int)u32(woff, entry + 8));
                // a stored length below the original length means the table was zlib-compressed;
                // equal lengths mean it was stored raw
                if (u32(woff, entry + 8) < u32(woff, entry + 12))
                {
                    compressed++;
                    MemoryStream inflated = new MemoryStream();
                    new ZLibStream(table, CompressionMode.Decompress).CopyTo(inflated);
                    table = inflated;
                }
                tables[Encoding.ASCII.GetString(woff, entry, 4)] = table.ToArray();
            }
            return tables;
        }

        [Fact]
        public void WoffHoldsTheFontsTablesCompressedAsAsked()
        {
            string folder = hello(DejaVu, "-ttf", "-woff");
            byte[] woff = output(folder, "a.woff");
            Assert.Equal(0x774F4646, u32(woff, 0));
            Assert.Equal(0x00010000, u32(woff, 4));
            int compressed;
            // every table, once inflated, must match the sfnt written next to it, compared entry
            // by entry
            Assert.Equal(tables(output(folder, "a.ttf")), woffTables(woff, out compressed));
            Assert.True(compressed > 0);
            // either option must leave every table uncompressed, one by turning compression off
            // and one by setting a size threshold above these tables
            foreach (string option in new string[] { "-woffcomp 0", "-woffminsize 100000" })
            {
                woffTables(output(hello(DejaVu, ("-woff " + option).Split(' ')), "a.woff"), out compressed);
                Assert.Equal(0, compressed);
            }
            // the WOFF flavour field at offset 4 follows a CFF source
            Assert.Equal(0x4F54544F, u32(output(hello(FreeSans, "-woff"), "a.woff"), 4));
        }

        [Fact]
        public void Woff2DecodesToTheFontsTables()
        {
            string folder = hello(DejaVu, "-ttf", "-woff2", "-woff2comp", "1");
            byte[] woff2 = output(folder, "a.woff2");
            Assert.Equal(0x774F4632, u32(woff2, 0));
            MemoryStream tables = new MemoryStream();
            // the WOFF2 header is 48 bytes, and the table directory follows it
            int directory = 48;
            for (int i = 0; i < u16(woff2, 12); i++)
            {
                // each entry is taken as 5 fixed bytes followed by one base-128 length, whose
                // bytes continue while the high bit is set
                directory += 5;
                while ((woff2[directory++] & 0x80) != 0)
                {
                }
            }
            // totalCompressedSize at offset 20 gives the length of the Brotli stream that follows
            // the directory
            new BrotliStream(new MemoryStream(woff2, directory, (int)u32(woff2, 20)), CompressionMode.Decompress).CopyTo(tables);
            // the decompressed stream must be the TrueType tables concatenated in ordinal tag
            // order with no padding
            Assert.Equal(Helpers.tables(output(folder, "a.ttf")).OrderBy(t => t.Key, StringComparer.Ordinal).SelectMany(t => t.Value), tables.ToArray());
            // quality 11 must compress better than the quality 1 used above
            Assert.True(output(hello(DejaVu, "-woff2", "-woff2comp", "11"), "a.woff2").Length < woff2.Length);
        }

        [Fact]
        public void EotEmbedsTheFont()
        {
            string folder = hello(DejaVu, "-ttf", "-eot");
            byte[] eot = output(folder, "a.eot");
            byte[] ttf = output(folder, "a.ttf");
            // the EOT header is little-endian: the whole file's size is at 0 and the font data
            // size at 4
            Assert.Equal(eot.Length, BitConverter.ToInt32(eot, 0));
            Assert.Equal(ttf.Length, BitConverter.ToInt32(eot, 4));
            // magic number field
            Assert.Equal(0x504C, BitConverter.ToUInt16(eot, 34));
            // the family name's byte length is at 82 and its UTF-16 little-endian text starts at
            // 84
            Assert.Equal("DejaVu Sans", Encoding.Unicode.GetString(eot, 84, BitConverter.ToUInt16(eot, 82)));
            // the font data is stored last and unchanged
            Assert.Equal(ttf, eot.Skip(eot.Length - ttf.Length));
        }

        [Fact]
        public void MetadataAndPrivateDataGoInAndComeOut()
        {
            string folder = newFolder();
            File.WriteAllText(Path.Combine(folder, "meta.xml"), "<?xml version=\"1.0\"?><metadata version=\"1.0\"/>");
            File.WriteAllBytes(Path.Combine(folder, "priv.bin"), new byte[] { 1, 2, 3, 0, 5 });
            string text;
            // the first run embeds meta.xml and priv.bin in both WOFF and WOFF2; the second reads
            // out/a.woff back and extracts them to new files
            Assert.Equal(0, run(folder, out text, "-i", DejaVu, "-o", "out/a", "-g", "Hello", "-woff", "-woff2", "-m", "meta.xml", "-p", "priv.bin"));
            Assert.Equal(0, run(folder, out text, "-i", "out/a.woff", "-o", "out/b", "-g", "Hello", "-woff", "-m", "new.xml", "-p", "new.bin"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "meta.xml")), File.ReadAllBytes(Path.Combine(folder, "new.xml")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "priv.bin")), File.ReadAllBytes(Path.Combine(folder, "new.bin")));
            // WOFF2 header offset 36 is the uncompressed metadata length
            Assert.NotEqual(0, u32(output(folder, "a.woff2"), 36));
            Assert.Equal(0, run(folder, out text, "-i", "out/a.woff", "-o", "out/c", "-g", "Hello", "-woff", "-m", "NULL", "-p", "NULL"));
            // WOFF metaLength at 28 and privLength at 40 are both 0 when NULL is given
            Assert.Equal(new long[] { 0, 0 }, new long[] { u32(output(folder, "c.woff"), 28), u32(output(folder, "c.woff"), 40) });
            // the exit code is not checked here; only the message and the missing file are
            run(folder, out text, "-i", DejaVu, "-o", "out/d", "-g", "Hello", "-m", "none.xml");
            Assert.Contains("Failed to write metadata file", text);
            Assert.False(File.Exists(Path.Combine(folder, "none.xml")));
        }

        [Fact]
        public void CssNamesEachFormat()
        {
            string folder = hello(DejaVu, "-ttf", "-eot", "-woff", "-woff2", "-c", "a.css");
            Assert.Equal("@font-face {\n    font-family: 'DejaVu Sans';\n    src: url('a.eot');\n" +
                "    src: url('a.ttf') format('truetype'),\n         url('a.eot?#iefix') format('embedded-opentype'),\n" +
                "         url('a.woff') format('woff'),\n         url('a.woff2') format('woff2');\n" +
                "    font-weight: 400;\n    font-style: normal;\n}\n", File.ReadAllText(Path.Combine(folder, "a.css")));
            // the replacement gives FreeSansOblique.otf, an italic face
            folder = hello(FreeSans.Replace("Sans", "SansOblique"), "-c", "a.css");
            Assert.Contains("font-style: italic;", File.ReadAllText(Path.Combine(folder, "a.css")));
        }

        [Theory]
        [InlineData("-ttf", "a.ttf")]
        [InlineData("-woff", "a.woff")]
        [InlineData("-woff2", "a.woff2")]
        [InlineData("-eot", "a.eot")]
        [InlineData("-svg", "a.svg")]
        public void MemoryAndBase64GiveTheSameBytes(string option, string name)
        {
            // -b64 writes a .b64 text copy next to each font file
            string folder = hello(DejaVu, option, "-b64");
            byte[] font = output(folder, name);
            Assert.Equal(Convert.ToBase64String(font), File.ReadAllText(Path.Combine(folder, "out", name + ".b64")));
            folder = hello(DejaVu, option, "-b64", "-mem");
            // -mem must produce the same font bytes as writing without it
            Assert.Equal(font, output(folder, name));
            Assert.Equal(Convert.ToBase64String(font), File.ReadAllText(Path.Combine(folder, "out", name + ".b64")));
        }
    }
}
