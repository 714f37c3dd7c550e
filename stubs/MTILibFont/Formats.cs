// OTSubset, the replacement for LibFont: the WOFF, WOFF2 and EOT containers of an sfnt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Security;
using System.Text;

namespace MTILibFont
{
    public partial class OTSubset
    {
        // WOFF 1.0: tables zlib-compressed when that is smaller and they are long enough, metadata compressed, private data raw
        private static byte[] writeWoff(LF_FONT lfFont, byte[] sfnt, LF_WRITE_PARAMS wparams)
        {
            int count = u16(sfnt, 4);
            int offset = 44 + 20 * count;
            MemoryStream directory = new MemoryStream();
            MemoryStream data = new MemoryStream();
            for (int i = 0; i < count; i++)
            {
                int entry = 12 + 16 * i;
                byte[] table = slice(sfnt, (int)u32(sfnt, entry + 8), (int)u32(sfnt, entry + 12));
                byte[] stored = table;
                if ((wparams.woffCompressionLevel > 0) && (table.Length >= wparams.woffMinTableSize))
                {
                    byte[] compressed = zlib(table, (int)wparams.woffCompressionLevel);
                    stored = (compressed.Length < table.Length) ? compressed : table;
                }
                directory.Write(sfnt, entry, 4);
                w32(directory, offset + data.Length);
                w32(directory, stored.Length);
                w32(directory, table.Length);
                w32(directory, u32(sfnt, entry + 4));
                data.Write(stored);
                data.Write(new byte[pad4(stored.Length) - stored.Length]);
            }
            byte[] metaData = (lfFont.metaData == null) ? null : zlib(lfFont.metaData, Math.Min((int)wparams.woffCompressionLevel, 9));
            return writeWebFont(0x774F4646, sfnt, count, directory, data, offset, metaData, lfFont);
        }

        // WOFF2: every table with the null transform, all in one Brotli stream; metadata Brotli-compressed, private data raw
        private static byte[] writeWoff2(LF_FONT lfFont, byte[] sfnt, LF_WRITE_PARAMS wparams)
        {
            int count = u16(sfnt, 4);
            MemoryStream directory = new MemoryStream();
            MemoryStream tables = new MemoryStream();
            for (int i = 0; i < count; i++)
            {
                int entry = 12 + 16 * i;
                string tableTag = tag(sfnt, entry);
                directory.WriteByte((byte)((tableTag == "glyf") || (tableTag == "loca") ? 0xC0 | 63 : 63));
                directory.Write(sfnt, entry, 4);
                int length = (int)u32(sfnt, entry + 12);
                bool started = false;
                for (int shift = 28; shift > 0; shift -= 7)
                {
                    if (started |= (length >> shift) != 0)
                    {
                        directory.WriteByte((byte)(0x80 | ((length >> shift) & 0x7F)));
                    }
                }
                directory.WriteByte((byte)(length & 0x7F));
                tables.Write(sfnt, (int)u32(sfnt, entry + 8), length);
            }
            int quality = (int)wparams.woff2CompressionLevel;
            MemoryStream data = new MemoryStream();
            data.Write(brotli(tables.ToArray(), quality));
            byte[] metaData = (lfFont.metaData == null) ? null : brotli(lfFont.metaData, quality);
            return writeWebFont(0x774F4632, sfnt, count, directory, data, 48 + (int)directory.Length, metaData, lfFont);
        }

        private static byte[] brotli(byte[] data, int quality)
        {
            byte[] output = new byte[BrotliEncoder.GetMaxCompressedLength(data.Length)];
            int written;
            BrotliEncoder.TryCompress(data, output, out written, quality, 22);
            return slice(output, 0, written);
        }

        // the WOFF or WOFF2 header, then the directory, the table data, the metadata and the private data, 4-byte aligned
        private static byte[] writeWebFont(UInt32 signature, byte[] sfnt, int count, MemoryStream directory, MemoryStream data,
            int dataOffset, byte[] metaData, LF_FONT lfFont)
        {
            int compressedSize = (int)data.Length;
            int metaOffset = 0;
            int privateOffset = 0;
            if (metaData != null)
            {
                data.Write(new byte[pad4(dataOffset + (int)data.Length) - dataOffset - (int)data.Length]);
                metaOffset = dataOffset + (int)data.Length;
                data.Write(metaData);
            }
            if (lfFont.privateData != null)
            {
                data.Write(new byte[pad4(dataOffset + (int)data.Length) - dataOffset - (int)data.Length]);
                privateOffset = dataOffset + (int)data.Length;
                data.Write(lfFont.privateData);
            }
            MemoryStream stream = new MemoryStream();
            w32(stream, signature);
            w32(stream, u32(sfnt, 0));
            w32(stream, dataOffset + data.Length);
            w16(stream, count);
            w16(stream, 0);
            w32(stream, sfnt.Length);
            if (signature == 0x774F4632)
            {
                w32(stream, compressedSize);
            }
            w32(stream, 0x00010000);
            w32(stream, metaOffset);
            w32(stream, (metaData == null) ? 0 : metaData.Length);
            w32(stream, (metaData == null) ? 0 : lfFont.metaData.Length);
            w32(stream, privateOffset);
            w32(stream, (lfFont.privateData == null) ? 0 : lfFont.privateData.Length);
            directory.WriteTo(stream);
            data.WriteTo(stream);
            return stream.ToArray();
        }

        // EOT version 0x00020001, little-endian, with the uncompressed sfnt
        private static byte[] writeEot(byte[] sfnt)
        {
            SortedDictionary<string, byte[]> tables = readSfnt(sfnt);
            byte[] os2 = tables["OS/2"];
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(0);
            writer.Write(sfnt.Length);
            writer.Write(0x00020001);
            writer.Write(0);
            writer.Write(os2, 32, 10);
            writer.Write((byte)1);
            writer.Write((byte)(u16(os2, 62) & 1));
            writer.Write((UInt32)u16(os2, 4));
            writer.Write(u16(os2, 8));
            writer.Write((UInt16)0x504C);
            foreach (int offset in new int[] { 42, 46, 50, 54, 78, 82 })
            {
                writer.Write(u32(os2, offset));
            }
            writer.Write(u32(tables["head"], 8));
            writer.Write(new byte[16]);
            foreach (int nameID in new int[] { 1, 2, 5, 4 })
            {
                byte[] name = Encoding.Unicode.GetBytes(getName(tables, nameID));
                writer.Write((UInt16)0);
                writer.Write((UInt16)name.Length);
                writer.Write(name);
            }
            writer.Write(0);
            writer.Write(sfnt);
            byte[] eot = stream.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(eot, 0, 4), eot.Length);
            return eot;
        }

        // an SVG font: one glyph for each mapped code point, paths in font units
        private static byte[] writeSvg(LF_FONT lfFont, LF_WRITE_PARAMS wparams)
        {
            LF_GLYPHS glyphs = HarfBuzz.readGlyphs(lfFont.tables);
            StringBuilder svg = new StringBuilder("<?xml version=\"1.0\" standalone=\"no\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\">\n<defs>\n");
            svg.AppendFormat("<font id=\"{0}\" horiz-adv-x=\"{1}\">\n", SecurityElement.Escape(wparams.svgFontID ?? getName(lfFont.tables, 6)), glyphs.advances[0]);
            svg.AppendFormat("<font-face font-family=\"{0}\" units-per-em=\"{1}\" ascent=\"{2}\" descent=\"{3}\"/>\n",
                SecurityElement.Escape(getName(lfFont.tables, 1)), u16(lfFont.tables["head"], 18),
                (Int16)u16(lfFont.tables["hhea"], 4), (Int16)u16(lfFont.tables["hhea"], 6));
            svg.AppendFormat("<missing-glyph horiz-adv-x=\"{0}\" d=\"{1}\"/>\n", glyphs.advances[0], svgPath(glyphs.outlines[0]));
            foreach (KeyValuePair<int, int> map in glyphs.cmap)
            {
                svg.AppendFormat("<glyph unicode=\"{0}\" horiz-adv-x=\"{1}\" d=\"{2}\"/>\n",
                    SecurityElement.Escape(char.ConvertFromUtf32(map.Key)), glyphs.advances[map.Value], svgPath(glyphs.outlines[map.Value]));
            }
            svg.Append("</font>\n</defs>\n</svg>\n");
            return Encoding.UTF8.GetBytes(svg.ToString());
        }

        private static string svgPath(List<List<float[]>> outline)
        {
            StringBuilder path = new StringBuilder();
            foreach (List<float[]> contour in outline)
            {
                for (int i = 0; i < contour.Count; i++)
                {
                    path.Append((i == 0) ? "M" : "  L Q C"[contour[i].Length]);
                    foreach (float value in contour[i])
                    {
                        path.Append(value.ToString(CultureInfo.InvariantCulture) + " ");
                    }
                }
                path.Append("Z ");
            }
            return path.ToString().TrimEnd();
        }

        // a name from the name table: Unicode records first, else Macintosh Roman ones
        internal static string getName(SortedDictionary<string, byte[]> tables, int nameID)
        {
            byte[] name;
            string result = "";
            if (tables.TryGetValue("name", out name))
            {
                for (int i = 0; i < u16(name, 2); i++)
                {
                    int record = 6 + 12 * i;
                    int offset = u16(name, 4) + u16(name, record + 10);
                    if (u16(name, record + 6) != nameID)
                    {
                        continue;
                    }
                    if (u16(name, record) != 1)
                    {
                        return Encoding.BigEndianUnicode.GetString(name, offset, u16(name, record + 8));
                    }
                    result = Encoding.Latin1.GetString(name, offset, u16(name, record + 8));
                }
            }
            return result;
        }
    }
}
