// OTSubset: a working replacement for LibFont, the maker's font library, which can't be had.
// Written for this project from what Program.cs calls; HarfBuzz (HarfBuzz.cs) does the subsetting
// and the reading of outlines, the rest of the font work is done here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace MTILibFont
{
    // what a font handle points at
    internal class LF_FONT
    {
        /// <summary>
        /// Keeps a font as a sorted set of raw tables behind an IntPtr made from a GCHandle, so
        /// createFont must come before any other call, and destroyFont frees the handle; the other
        /// public methods turn the IntPtr back into the LF_FONT through getFont. readFontFromFile
        /// takes either a WOFF file, inflating compressed tables and metadata, or a plain sfnt, and
        /// keeps only the tables that the LF_KEEP flags select. subsetFont gathers code points from
        /// the caller, from each named language's code page and, when normalize is set, from their
        /// NFC composition, then hands them to HarfBuzz.subset. buildFont copies the table set,
        /// converts the outlines between CFF and TrueType when the requested type needs the other
        /// flavor, sets the post version and writes an sfnt, which it passes to writeWoff,
        /// writeWoff2 or writeEot for those types. The big-endian byte helpers and zlib at the end
        /// are shared with the outline code.
        /// </summary>
        public SortedDictionary<string, byte[]> tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        public byte[] metaData;
        public byte[] privateData;
    }

    public partial class OTSubset
    {
        public enum LF_ERROR
        {
            LF_ERROR_OK,
            LF_ERROR_FILE_READ,
            LF_ERROR_INVALID_FONT,
            LF_ERROR_FILE_WRITE,
            LF_ERROR_MISSING_TABLE,
            LF_ERROR_NO_DATA,
            LF_ERROR_UNKNOWN_LANGUAGE,
            LF_ERROR_SUBSET,
            LF_ERROR_INTERNAL
        }

        public enum LF_FONT_TYPE { NOTDEF, SFNT, OTF, WOFF, WOFF2, EOT, SVG }

        public enum LF_FONT_SIGNATURE { TRUETYPE, CFF }

        public enum LF_SUBSET_OPT_LEVEL { PRUNE = 2 }

        [Flags]
        public enum LF_KEEP
        {
            MINIMUM = 1,
            DEFAULT_DEVICE_METRICS = 2,
            KERN = 4,
            OPENTYPE_ALL = 8,
            LTSH = 16,
            EBITMAP = 32,
            COLOR_BITMAP = 64,
            VARIATIONS = 128,
            DEFAULT = MINIMUM | DEFAULT_DEVICE_METRICS | KERN | OPENTYPE_ALL,
            NO_DSIG = 256,
            KEEP_ALL = 512
        }

        // the tables of each LF_KEEP flag, in the flags' order
        private static readonly string[][] keepTables = new string[][] {
            new string[] { "OS/2", "cmap", "gasp", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name", "post",
                "vhea", "vmtx", "cvt ", "fpgm", "prep", "CFF ", "CFF2", "VORG" },
            new string[] { "hdmx", "VDMX" },
            new string[] { "kern" },
            new string[] { "GDEF", "GPOS", "GSUB" },
            new string[] { "LTSH" },
            new string[] { "EBLC", "EBDT", "EBSC" },
            new string[] { "CBLC", "CBDT", "COLR", "CPAL", "sbix" },
            new string[] { "avar", "cvar", "fmtx", "fvar", "gvar", "HVAR", "MVAR", "STAT", "VVAR" }
        };

        public class LF_SUBSET_PARAMS
        {
            public LF_SUBSET_OPT_LEVEL optimize = LF_SUBSET_OPT_LEVEL.PRUNE;
            public bool normalize;
            public string[] languages;

            public void createLanguages(int count)
            {
                languages = new string[count];
            }

            public void addLanguage(string language, int index)
            {
                languages[index] = language;
            }

            public void destroyLanguages()
            {
                languages = null;
            }
        }

        public class LF_WRITE_PARAMS
        {
            public bool forceTTF;
            public bool forceCFF;
            public UInt32 woffCompressionLevel;
            public UInt32 woffMinTableSize;
            public UInt32 woff2CompressionLevel;
            public float quadFitTolerance;
            public UInt32 postTableVersion;
            public UInt16 unitsPerEm;
            public string svgFontID;

            public LF_WRITE_PARAMS(bool forceTTF, bool forceCFF, UInt32 woffCompressionLevel, UInt32 woffMinTableSize,
                UInt32 woff2CompressionLevel, float quadFitTolerance, UInt32 postTableVersion, UInt16 unitsPerEm, string svgFontID)
            {
                this.forceTTF = forceTTF;
                this.forceCFF = forceCFF;
                this.woffCompressionLevel = woffCompressionLevel;
                this.woffMinTableSize = woffMinTableSize;
                this.woff2CompressionLevel = woff2CompressionLevel;
                this.quadFitTolerance = quadFitTolerance;
                this.postTableVersion = postTableVersion;
                this.unitsPerEm = unitsPerEm;
                this.svgFontID = svgFontID;
            }
        }

        public string getLibFontVersion()
        {
            return typeof(OTSubset).Assembly.GetName().Version.ToString();
        }

        public IntPtr createFont()
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new LF_FONT()));
        }

        public void destroyFont(IntPtr font)
        {
            GCHandle.FromIntPtr(font).Free();
        }

        private static LF_FONT getFont(IntPtr font)
        {
            return (LF_FONT)GCHandle.FromIntPtr(font).Target;
        }

        private static bool keepTable(LF_KEEP keep, string tag)
        {
            if ((keep & LF_KEEP.KEEP_ALL) != 0)
            {
                return true;
            }
            if ((keep & LF_KEEP.NO_DSIG) != 0)
            {
                return tag != "DSIG";
            }
            for (int i = 0; i < keepTables.Length; i++)
            {
                if (((int)keep & (1 << i)) != 0 && Array.IndexOf(keepTables[i], tag) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public LF_ERROR readFontFromFile(IntPtr font, string path, LF_KEEP keep)
        {
            LF_FONT lfFont = getFont(font);
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return LF_ERROR.LF_ERROR_FILE_READ;
            }

            SortedDictionary<string, byte[]> tables;
            try
            {
                if (u32(data, 0) == 0x774F4646) // 'wOFF'
                {
                    tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                    for (int i = 0; i < u16(data, 12); i++)
                    {
                        int entry = 44 + 20 * i;
                        byte[] table = slice(data, (int)u32(data, entry + 4), (int)u32(data, entry + 8));
                        if (table.Length < u32(data, entry + 12))
                        {
                            table = zlib(table, -1);
                        }
                        tables[tag(data, entry)] = table;
                    }
                    if (u32(data, 28) != 0)
                    {
                        lfFont.metaData = zlib(slice(data, (int)u32(data, 24), (int)u32(data, 28)), -1);
                    }
                    if (u32(data, 40) != 0)
                    {
                        lfFont.privateData = slice(data, (int)u32(data, 36), (int)u32(data, 40));
                    }
                }
                else
                {
                    tables = readSfnt(data);
                    if (tables == null)
                    {
                        return LF_ERROR.LF_ERROR_INVALID_FONT;
                    }
                }
            }
            catch (Exception)
            {
                return LF_ERROR.LF_ERROR_INVALID_FONT;
            }

            foreach (KeyValuePair<string, byte[]> table in tables)
            {
                if (keepTable(keep, table.Key))
                {
                    lfFont.tables[table.Key] = table.Value;
                }
            }
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_FONT_SIGNATURE getOriginalFlavor(IntPtr font)
        {
            return isCFF(getFont(font).tables) ? LF_FONT_SIGNATURE.CFF : LF_FONT_SIGNATURE.TRUETYPE;
        }

        private static bool isCFF(SortedDictionary<string, byte[]> tables)
        {
            return tables.ContainsKey("CFF ") || tables.ContainsKey("CFF2");
        }

        public LF_ERROR subsetFont(IntPtr font, UInt32[] unicodes, LF_SUBSET_PARAMS lfParams)
        {
            List<UInt32> codePoints = new List<UInt32>();
            if (unicodes != null)
            {
                codePoints.AddRange(unicodes);
            }
            if (lfParams.languages != null)
            {
                foreach (string language in lfParams.languages)
                {
                    List<UInt32> characters = getLanguageCharacters(language);
                    if (characters == null)
                    {
                        return LF_ERROR.LF_ERROR_UNKNOWN_LANGUAGE;
                    }
                    codePoints.AddRange(characters);
                }
            }
            if (lfParams.normalize)
            {
                StringBuilder text = new StringBuilder();
                foreach (UInt32 codePoint in codePoints)
                {
                    text.Append(char.ConvertFromUtf32((int)codePoint));
                }
                string composed = text.ToString().Normalize(NormalizationForm.FormC);
                for (int i = 0; i < composed.Length; i += char.IsSurrogatePair(composed, i) ? 2 : 1)
                {
                    codePoints.Add((UInt32)char.ConvertToUtf32(composed, i));
                }
            }

            LF_FONT lfFont = getFont(font);
            bool retainGids = (lfParams.optimize < LF_SUBSET_OPT_LEVEL.PRUNE) || lfFont.tables.ContainsKey("EBLC");
            return HarfBuzz.subset(lfFont, codePoints, retainGids, false) ? LF_ERROR.LF_ERROR_OK : LF_ERROR.LF_ERROR_SUBSET;
        }

        // the characters of a language: W<n> is Windows code page n, else a language name whose ANSI code page is used
        private static List<UInt32> getLanguageCharacters(string language)
        {
            int codePage = 0;
            if (!language.StartsWith("W") || !Int32.TryParse(language.Substring(1), out codePage))
            {
                foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                {
                    if (string.Equals(culture.EnglishName, language, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(culture.Name, language, StringComparison.OrdinalIgnoreCase))
                    {
                        codePage = culture.TextInfo.ANSICodePage;
                        break;
                    }
                }
            }

            if (codePage == 0)
            {
                return null;
            }
            Encoding encoding;
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                encoding = Encoding.GetEncoding(codePage, EncoderFallback.ReplacementFallback, new DecoderReplacementFallback("\uFFFD"));
            }
            catch (Exception)
            {
                return null;
            }
            List<UInt32> characters = new List<UInt32>();
            int end = encoding.IsSingleByte ? 0x100 : 0x10000;
            for (int i = 0; i < end; i++)
            {
                string text = encoding.GetString(i < 0x100 ? new byte[] { (byte)i } : new byte[] { (byte)(i >> 8), (byte)i });
                if ((text.Length == 1) && (text[0] != '\uFFFD'))
                {
                    characters.Add(text[0]);
                }
            }
            return characters;
        }

        public static string getExtension(LF_FONT_TYPE type)
        {
            switch (type)
            {
                case LF_FONT_TYPE.SFNT: return ".ttf";
                case LF_FONT_TYPE.OTF: return ".otf";
                case LF_FONT_TYPE.WOFF: return ".woff";
                case LF_FONT_TYPE.WOFF2: return ".woff2";
                case LF_FONT_TYPE.EOT: return ".eot";
                case LF_FONT_TYPE.SVG: return ".svg";
            }
            return "";
        }

        // the bytes of the font written as type
        private static byte[] buildFont(LF_FONT lfFont, LF_WRITE_PARAMS wparams, LF_FONT_TYPE type)
        {
            if (type == LF_FONT_TYPE.SVG)
            {
                return writeSvg(lfFont, wparams);
            }
            bool cff = (type == LF_FONT_TYPE.OTF) ||
                ((type != LF_FONT_TYPE.SFNT) && (wparams.forceCFF || (!wparams.forceTTF && isCFF(lfFont.tables))));
            SortedDictionary<string, byte[]> tables = new SortedDictionary<string, byte[]>(lfFont.tables, StringComparer.Ordinal);
            LF_GLYPHS glyphs = ((cff != isCFF(tables)) || (wparams.postTableVersion == 0x00020000)) ? HarfBuzz.readGlyphs(tables) : null;
            if (cff && !isCFF(tables))
            {
                convertToCFF(tables, glyphs);
            }
            else if (!cff && isCFF(tables))
            {
                convertToTrueType(tables, glyphs, wparams.quadFitTolerance);
            }
            setPostVersion(tables, wparams.postTableVersion, glyphs);
            byte[] sfnt = writeSfnt(tables);
            switch (type)
            {
                case LF_FONT_TYPE.WOFF: return writeWoff(lfFont, sfnt, wparams);
                case LF_FONT_TYPE.WOFF2: return writeWoff2(lfFont, sfnt, wparams);
                case LF_FONT_TYPE.EOT: return writeEot(sfnt);
            }
            return sfnt;
        }

        public LF_ERROR writeFontToFile(IntPtr font, LF_WRITE_PARAMS wparams, string basePath, LF_FONT_TYPE type, bool b64)
        {
            byte[] bytes = buildFont(getFont(font), wparams, type);
            try
            {
                string path = basePath + getExtension(type);
                File.WriteAllBytes(path, bytes);
                if (b64)
                {
                    File.WriteAllText(path + ".b64", Convert.ToBase64String(bytes));
                }
            }
            catch (Exception)
            {
                return LF_ERROR.LF_ERROR_FILE_WRITE;
            }
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_ERROR getMaxFontSize(IntPtr font, LF_FONT_TYPE type, LF_WRITE_PARAMS wparams, ref UInt32 size)
        {
            size = (UInt32)buildFont(getFont(font), wparams, type).Length;
            return LF_ERROR.LF_ERROR_OK;
        }

        public LF_ERROR writeFontToMemory(IntPtr font, LF_WRITE_PARAMS wparams, LF_FONT_TYPE type, ref byte[] bytes, bool b64)
        {
            bytes = buildFont(getFont(font), wparams, type);
            if (b64)
            {
                bytes = Encoding.ASCII.GetBytes(Convert.ToBase64String(bytes));
            }
            return LF_ERROR.LF_ERROR_OK;
        }

        // sfnt reading and writing

        internal static SortedDictionary<string, byte[]> readSfnt(byte[] data)
        {
            UInt32 version = u32(data, 0);
            if ((version != 0x00010000) && (version != 0x74727565) && (version != 0x4F54544F))
            {
                return null;
            }
            SortedDictionary<string, byte[]> tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            for (int i = 0; i < u16(data, 4); i++)
            {
                int entry = 12 + 16 * i;
                tables[tag(data, entry)] = slice(data, (int)u32(data, entry + 8), (int)u32(data, entry + 12));
            }
            return tables;
        }

        internal static byte[] writeSfnt(SortedDictionary<string, byte[]> tables)
        {
            MemoryStream stream = new MemoryStream();
            w32(stream, isCFF(tables) ? 0x4F54544F : 0x00010000);
            writeSearchHeader(stream, tables.Count, 16);
            byte[] head;
            if (tables.TryGetValue("head", out head))
            {
                set32(head, 8, 0);
            }
            int offset = 12 + 16 * tables.Count;
            int headOffset = -1;
            foreach (KeyValuePair<string, byte[]> table in tables)
            {
                headOffset = (table.Key == "head") ? offset : headOffset;
                stream.Write(Encoding.ASCII.GetBytes(table.Key));
                w32(stream, checksum(table.Value));
                w32(stream, offset);
                w32(stream, table.Value.Length);
                offset += pad4(table.Value.Length);
            }
            foreach (byte[] table in tables.Values)
            {
                stream.Write(table);
                stream.Write(new byte[pad4(table.Length) - table.Length]);
            }
            byte[] sfnt = stream.ToArray();
            if (headOffset >= 0)
            {
                set32(sfnt, headOffset + 8, 0xB1B0AFBA - checksum(sfnt));
            }
            return sfnt;
        }

        // count, then searchRange, entrySelector and rangeShift for units of size bytes
        internal static void writeSearchHeader(Stream stream, int count, int size)
        {
            int power = 1;
            int log = 0;
            while (power * 2 <= count)
            {
                power *= 2;
                log++;
            }
            w16(stream, count);
            w16(stream, power * size);
            w16(stream, log);
            w16(stream, count * size - power * size);
        }

        // byte helpers, big-endian

        internal static UInt32 checksum(byte[] data)
        {
            UInt32 sum = 0;
            for (int i = 0; i < data.Length; i += 4)
            {
                for (int j = 0; j < 4; j++)
                {
                    sum += (UInt32)((i + j < data.Length ? data[i + j] : 0) << (24 - 8 * j));
                }
            }
            return sum;
        }

        internal static int pad4(int length)
        {
            return (length + 3) & ~3;
        }

        internal static UInt16 u16(byte[] data, int offset)
        {
            return (UInt16)((data[offset] << 8) | data[offset + 1]);
        }

        internal static UInt32 u32(byte[] data, int offset)
        {
            return ((UInt32)u16(data, offset) << 16) | u16(data, offset + 2);
        }

        internal static string tag(byte[] data, int offset)
        {
            return Encoding.ASCII.GetString(data, offset, 4);
        }

        internal static byte[] slice(byte[] data, int offset, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, offset, part, 0, length);
            return part;
        }

        internal static void set16(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        internal static void set32(byte[] data, int offset, long value)
        {
            set16(data, offset, (int)(value >> 16));
            set16(data, offset + 2, (int)value);
        }

        internal static void w16(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        internal static void w32(Stream stream, long value)
        {
            w16(stream, (int)(value >> 16));
            w16(stream, (int)value);
        }

        // zlib: level -1 inflates, 0-9 deflates at that level
        internal static byte[] zlib(byte[] data, int level)
        {
            MemoryStream output = new MemoryStream();
            if (level < 0)
            {
                using (ZLibStream inflate = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    inflate.CopyTo(output);
                }
            }
            else
            {
                using (ZLibStream deflate = new ZLibStream(output, new ZLibCompressionOptions { CompressionLevel = level }, true))
                {
                    deflate.Write(data);
                }
            }
            return output.ToArray();
        }
    }
}
