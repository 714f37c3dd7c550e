// OTSubset, the replacement for LibFont: table edits, WOFF metadata and private data, and the CSS file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MTILibFont
{
    public partial class OTSubset
    {
        public LF_ERROR removeHints(IntPtr font)
        {
            return HarfBuzz.subset(getFont(font), null, false, true) ? LF_ERROR.LF_ERROR_OK : LF_ERROR.LF_ERROR_SUBSET;
        }

        // family, unique, full, PostScript and typographic family names become one name made from a hash of the outlines
        public LF_ERROR obfuscateFont(IntPtr font)
        {
            LF_FONT lfFont = getFont(font);
            byte[] name;
            byte[] outlines;
            if (!lfFont.tables.TryGetValue("name", out name) || !(lfFont.tables.TryGetValue("glyf", out outlines) ||
                lfFont.tables.TryGetValue("CFF ", out outlines) || lfFont.tables.TryGetValue("CFF2", out outlines)))
            {
                return LF_ERROR.LF_ERROR_MISSING_TABLE;
            }
            string opaque = "F" + Convert.ToHexString(SHA256.HashData(outlines), 0, 8);
            int count = u16(name, 2);
            MemoryStream records = new MemoryStream();
            MemoryStream strings = new MemoryStream();
            for (int i = 0; i < count; i++)
            {
                int record = 6 + 12 * i;
                int nameID = u16(name, record + 6);
                byte[] text = slice(name, u16(name, 4) + u16(name, record + 10), u16(name, record + 8));
                if (Array.IndexOf(new int[] { 1, 3, 4, 6, 16 }, nameID) >= 0)
                {
                    text = (u16(name, record) == 1) ? Encoding.ASCII.GetBytes(opaque) : Encoding.BigEndianUnicode.GetBytes(opaque);
                }
                records.Write(name, record, 8);
                w16(records, text.Length);
                w16(records, (int)strings.Length);
                strings.Write(text);
            }
            MemoryStream table = new MemoryStream();
            w16(table, 0);
            w16(table, count);
            w16(table, 6 + 12 * count);
            records.WriteTo(table);
            strings.WriteTo(table);
            lfFont.tables["name"] = table.ToArray();
            return LF_ERROR.LF_ERROR_OK;
        }

        // hhea and OS/2 typographic metrics take the OS/2 Windows ones, with no line gap
        public LF_ERROR valignFont(IntPtr font)
        {
            LF_FONT lfFont = getFont(font);
            byte[] os2;
            byte[] hhea;
            if (!lfFont.tables.TryGetValue("OS/2", out os2) || !lfFont.tables.TryGetValue("hhea", out hhea))
            {
                return LF_ERROR.LF_ERROR_MISSING_TABLE;
            }
            int ascent = u16(os2, 74);
            int descent = -u16(os2, 76);
            set16(hhea, 4, ascent);
            set16(hhea, 6, descent);
            set16(hhea, 8, 0);
            set16(os2, 68, ascent);
            set16(os2, 70, descent);
            set16(os2, 72, 0);
            return LF_ERROR.LF_ERROR_OK;
        }

        private static LF_ERROR setValue(IntPtr font, string tableTag, int offset, UInt16 value)
        {
            byte[] table;
            if (!getFont(font).tables.TryGetValue(tableTag, out table))
            {
                return LF_ERROR.LF_ERROR_MISSING_TABLE;
            }
            set16(table, offset, value);
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_ERROR setEmbedding(IntPtr font, UInt16 fsType)
        {
            return setValue(font, "OS/2", 8, fsType);
        }

        public LF_ERROR setSelection(IntPtr font, UInt16 fsSelection)
        {
            return setValue(font, "OS/2", 62, fsSelection);
        }

        public LF_ERROR setWeightClass(IntPtr font, UInt16 weightClass)
        {
            return setValue(font, "OS/2", 4, weightClass);
        }

        public LF_ERROR setMacStyle(IntPtr font, UInt16 macStyle)
        {
            return setValue(font, "head", 44, macStyle);
        }

        private static LF_ERROR readData(string path, ref byte[] data)
        {
            try
            {
                data = (path == null) ? data : File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return LF_ERROR.LF_ERROR_FILE_READ;
            }
            return LF_ERROR.LF_ERROR_OK;
        }

        private static LF_ERROR writeData(string path, byte[] data)
        {
            if (data == null)
            {
                return LF_ERROR.LF_ERROR_NO_DATA;
            }
            try
            {
                File.WriteAllBytes(path, data);
            }
            catch (Exception)
            {
                return LF_ERROR.LF_ERROR_FILE_WRITE;
            }
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_ERROR setMetaData(IntPtr font, string path)
        {
            return readData(path, ref getFont(font).metaData);
        }

        public LF_ERROR setPrivateData(IntPtr font, string path)
        {
            return readData(path, ref getFont(font).privateData);
        }

        public LF_ERROR clearMetaData(IntPtr font)
        {
            getFont(font).metaData = null;
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_ERROR clearPrivateData(IntPtr font)
        {
            getFont(font).privateData = null;
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_ERROR writeMetaDataFile(IntPtr font, string path)
        {
            return writeData(path, getFont(font).metaData);
        }

        public LF_ERROR writePrivateDataFile(IntPtr font, string path)
        {
            return writeData(path, getFont(font).privateData);
        }

        // one @font-face with a src for each format, in the order given
        public LF_ERROR writeCSSFile(IntPtr font, string fontBase, LF_FONT_TYPE[] formats, string svgID, string cssPath)
        {
            LF_FONT lfFont = getFont(font);
            StringBuilder css = new StringBuilder("@font-face {\n    font-family: '" + getName(lfFont.tables, 1) + "';\n");
            List<string> sources = new List<string>();
            foreach (LF_FONT_TYPE type in formats)
            {
                string url = "url('" + fontBase + getExtension(type);
                switch (type)
                {
                    case LF_FONT_TYPE.SFNT: sources.Add(url + "') format('truetype')"); break;
                    case LF_FONT_TYPE.OTF: sources.Add(url + "') format('opentype')"); break;
                    case LF_FONT_TYPE.WOFF: sources.Add(url + "') format('woff')"); break;
                    case LF_FONT_TYPE.WOFF2: sources.Add(url + "') format('woff2')"); break;
                    case LF_FONT_TYPE.SVG: sources.Add(url + "#" + (svgID ?? getName(lfFont.tables, 6)) + "') format('svg')"); break;
                    case LF_FONT_TYPE.EOT:
                        css.Append("    src: " + url + "');\n");
                        sources.Add(url + "?#iefix') format('embedded-opentype')");
                        break;
                }
            }
            css.Append("    src: " + string.Join(",\n         ", sources) + ";\n");
            css.Append("    font-weight: " + u16(lfFont.tables["OS/2"], 4) + ";\n");
            css.Append("    font-style: " + (((u16(lfFont.tables["OS/2"], 62) & 1) != 0) ? "italic" : "normal") + ";\n}\n");
            return writeData(cssPath, Encoding.UTF8.GetBytes(css.ToString()));
        }
    }
}
