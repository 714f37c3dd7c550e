/*
 * Reads one font file, can reduce it to chosen Unicode code points and languages, edits a few OS/2
 * and head fields and WOFF data blocks, and writes the result in one or more formats through the
 * OTSubset wrapper. Main reads every option through small get helpers over the Arguments lookup
 * and validates them. It then runs a fixed sequence on one native font handle: createFont,
 * readFontFromFile, subsetFont, the optional edits, the writes, and destroyFont. Requested output
 * formats travel as an int bit mask that getOutputTypes builds, validateOutputTypes checks and
 * resolveOutputTypes expands once the input's outline flavor is known.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

using MTILibFont;
using CommandLine.Utility;

namespace subset_net
{
    /// <summary>
    /// Holds no instance state: the output-type bit constants are its only fields, and every other
    /// value lives in Main's locals and is passed into the helpers.
    /// </summary>
    class Program
    {
        /// <summary>
        /// OUTPUT_MATCHINPUT is zero, so it means "no format named" rather than being a bit. The
        /// other constants are distinct powers of two that are OR-ed together; for example -woff
        /// -eot gives 2 | 8 = 10.
        /// </summary>
        static int OUTPUT_MATCHINPUT = 0;
        static int OUTPUT_SFNT = 1;
        static int OUTPUT_WOFF = 2;
        static int OUTPUT_WOFF2 = 4;
        static int OUTPUT_EOT = 8;
        static int OUTPUT_BASE64 = 16;
        static int OUTPUT_SVG = 32;
        static int OUTPUT_CFF = 64;
        /// <summary>
        /// OUTPUT_RAW, OUTPUT_WEB and OUTPUT_ALL are request bits only. No file is written for them
        /// directly; resolveOutputTypes turns them into the concrete format bits that Main tests.
        /// </summary>
        static int OUTPUT_RAW = 128;
        static int OUTPUT_WEB = 256;
        static int OUTPUT_ALL = 512;

        /// <summary>
        /// Encodes the string as UTF-32 with the default little-endian encoder and reads each
        /// 4-byte group back as one code point, so "AB" yields { 0x41, 0x42 }. The result is sized
        /// by the string's Length, because getUnicodes uses unicodes.Length as the count of entries
        /// already filled.
        /// </summary>
        static UInt32 [] convertToUInt32(string unicodes)
        {
            UTF32Encoding encoding = new System.Text.UTF32Encoding();
            byte[] rgBytes = new byte[encoding.GetByteCount(unicodes)];
            encoding.GetBytes(unicodes, 0, unicodes.Length, rgBytes, 0);
            UInt32[] codePoints = new UInt32[unicodes.Length];
            for (int i = 0; i < unicodes.Length; i++)
            {
                // The guard keeps ToUInt32 inside the encoded byte buffer; a slot with no matching
                // 4-byte group keeps its zero default.
                if ((i * 4) < rgBytes.Length)
                {
                    codePoints[i] = BitConverter.ToUInt32(rgBytes, i * 4);
                }
            }
            return codePoints;
        }

        /// <summary>
        /// Parses the -u text into a list of [start, count] pairs and adds every count to
        /// numUnicodes. Tokens are separated by '|', space or ','. Within a token, ':' or '-'
        /// separates start from end, and all values are hexadecimal. Example: "0041:0043,20" gives
        /// [0x41, 3] and [0x20, 1], with numUnicodes = 4.
        /// </summary>
        static List<UInt32 []> convertUnicodesRanges(string ranges, ref UInt32 numUnicodes)
        {
            List<UInt32[]> uvals = new List<UInt32 []>();
            // Reset here because the caller's variable is passed by ref and the loop only adds to
            // it.
            numUnicodes = 0;

            string[] list = ranges.Split(new char[3] { '|', ' ', ','});

            foreach (string range in list)
            {
                // each range is either a single value or <start of range>:<end of range>
                UInt32[] vals = new UInt32[2];

                // Split always returns at least one piece: one piece means a single value, two or
                // more mean a range, and pieces after the second are ignored.
                string[] rvals = range.Split(new char[2] {':', '-'});
                if (rvals.Length == 1)
                {
                    try
                    {
                        // A token that is not valid hexadecimal throws here and is dropped without
                        // adding anything. This includes the empty token left between ", " or
                        // doubled separators.
                        vals[0] = (UInt32)Convert.ToInt32(rvals[0], 16);
                    }
                    catch(Exception)
                    {
                        continue;
                    }
                    // A single value is stored as a range of count 1.
                    vals[1] = 1;
                }
                else if (rvals.Length > 1)
                {
                    try
                    {
                        vals[0] = (UInt32)Convert.ToInt32(rvals[0], 16);
                        // Range ends are clamped to 0x2FFFF, so "20000:FFFFF" becomes
                        // 0x20000..0x2FFFF.
                        if (vals[0] > 0x2FFFF) vals[0] = 0x2FFFF;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    try
                    {
                        vals[1] = (UInt32)Convert.ToInt32(rvals[1], 16);
                        if (vals[1] > 0x2FFFF) vals[1] = 0x2FFFF;
                    }
                    catch (Exception)
                    {
                        // An end that is empty or unparsable, as in "0041:", collapses the range
                        // to its start value alone.
                        vals[1] = vals[0];
                    }
                    // Reversed ends are swapped, so "0043-0041" covers the same three code points
                    // as "0041-0043".
                    if (vals[0] > vals[1])
                    {
                        // swap
                        UInt32 tmp = vals[0];
                        vals[0] = vals[1];
                        vals[1] = tmp;
                    }
                    // From here on vals[1] holds a count, not an end: 0x41..0x43 gives 0x43 - 0x41
                    // + 1 = 3.
                    vals[1] = (vals[1] - vals[0]) + 1;

                }
                uvals.Add(vals);
                // getUnicodes sizes its merged array from this total, so it must equal the sum of
                // all stored counts.
                numUnicodes += vals[1];
            }

            return uvals;
        }

        // parse command line and return aray of UInt32
        private static UInt32[] getUnicodes(Arguments CommandLine)
        {
            // Builds the final code-point array. It takes the characters from -g, or from the -f
            // file when -g is absent, and appends every code point from the -u ranges. It returns
            // null when none of the three options is given, and Main then skips subsetting unless
            // languages were requested.
            string unicodes = CommandLine["g"];
            string unicodeFilePath = CommandLine["f"];
            string unicodeRanges = CommandLine["u"];

            // get unicode input
            UInt32[] uvals = null;

            if (unicodes != null && unicodes.Length > 0)
            {
                uvals = convertToUInt32(unicodes);
            }
            else if (unicodeFilePath != null && unicodeFilePath.Length > 0)
            {
                // File.ReadAllText detects the encoding from a byte-order mark and otherwise reads
                // UTF-8, which matches the UTF-8 requirement in the usage text.
                unicodes = File.ReadAllText(unicodeFilePath);
                uvals = convertToUInt32(unicodes);
            }

            // check range values are valid
            if (unicodeRanges != null && unicodeRanges.Length > 0)
            {
                UInt32 rangeSize = 0;
                List<UInt32[]> ranges = convertUnicodesRanges(unicodeRanges, ref rangeSize);
                if (ranges != null)
                {
                    // If every range token failed to parse, rangeSize stays 0 and the -g/-f result
                    // is returned unchanged.
                    if (rangeSize == 0) return uvals;
                    int newSize, rangeOffset;
                    if (unicodes != null)
                    {
                        // Range code points are appended after the string's entries.
                        // unicodes.Length equals the length of the array convertToUInt32 returned
                        // for it.
                        rangeOffset = unicodes.Length;
                        newSize = (unicodes.Length + (int)rangeSize);
                    }
                    else
                    {
                        rangeOffset = 0;
                        newSize = (int)rangeSize;
                    }

                    // Array.Resize creates a new array when uvals is null (ranges only) and
                    // otherwise keeps the existing entries. Example: -g "AB" -u 0041:0043 grows a
                    // 2-entry array to 5 and fills it as { 0x41, 0x42, 0x41, 0x42, 0x43 };
                    // duplicates are kept.
                    Array.Resize(ref uvals, newSize);
                    
                    foreach (UInt32[] range in ranges)
                    {
                        if (range != null)
                        {
                            UInt32 n = 0;
                            UInt32 codePoint = range[0];
                            // Expands each [start, count] pair into count consecutive code points,
                            // advancing the shared write offset across ranges.
                            while (n < range[1])
                            {
                                uvals[rangeOffset] = codePoint;
                                n++;
                                codePoint++;
                                rangeOffset++;
                            }
                        }
                    }
                }
            }

            return uvals;
        }

        private static string[] getLanguages(Arguments CommandLine)
        {
            // The language names come from the Arguments class. Main uses the array's Length to
            // decide whether to subset and to size the language slots in the subset parameters.
            return CommandLine.getLanguages();
        }

        private static int getPruneLevel(Arguments CommandLine)
        {
            // -prune is parsed as a decimal int and later cast directly to LF_SUBSET_OPT_LEVEL;
            // when absent, level 2 is used.
            if (CommandLine["prune"] != null)
            {
                return Int32.Parse(CommandLine["prune"]);
            }
            // default prune level is 2
            return 2;
        }

        private static bool getSfntTTF(Arguments CommandLine)
        {
            // Only the presence of -sfnt_ttf matters; any value given with it is ignored.
            if (CommandLine["sfnt_ttf"] == null)
            {
                return false;
            }
            return true;
        }

        private static bool getSfntCFF(Arguments CommandLine)
        {
            // Presence-only switch like -sfnt_ttf; validateOutputTypes rejects setting both.
            if (CommandLine["sfnt_cff"] == null)
            {
                return false;
            }
            return true;
        }

        private static UInt32 getWoffCompressionLevel(Arguments CommandLine)
        {
            // Without -woffcomp the WOFF level is 9, which the usage text describes as producing
            // the smallest size.
            if (CommandLine["woffcomp"] != null)
            {
                return UInt32.Parse(CommandLine["woffcomp"]);
            }
            return 9;
        }

        private static UInt32 getWoffMinTableSize(Arguments CommandLine)
        {
            if (CommandLine["woffminsize"] != null)
            {
                // The default is 0, which the usage text defines as no minimum table size for
                // compression.
                return UInt32.Parse(CommandLine["woffminsize"]);
            }
            return 0;
        }

        private static UInt32 getWoff2CompressionLevel(Arguments CommandLine)
        {
            if (CommandLine["woff2comp"] != null)
            {
                // WOFF2 density defaults to 6, within the 0–11 range listed in usage.
                return UInt32.Parse(CommandLine["woff2comp"]);
            }
            return 6;
        }

        private static bool isNoHint(Arguments CommandLine)
        {
            // Boolean options like this one are true only when present with a value that
            // Boolean.Parse reads as true, compared case-insensitively. Any other non-boolean text
            // makes Boolean.Parse throw FormatException.
            return CommandLine["nohint"] != null && Boolean.Parse(CommandLine["nohint"]);
        }

        private static bool getObfuscation(Arguments CommandLine)
        {
            return CommandLine["obfuscate"] != null && Boolean.Parse(CommandLine["obfuscate"]);
        }

        private static UInt16 getEmbedding(Arguments CommandLine)
        {
            // 0xFFFF is the "not given" sentinel, and Main calls setEmbedding only for other
            // values. validateParams limits given values to 0..0x2FF, so the sentinel cannot be
            // requested explicitly.
            if (CommandLine["fstype"] != null)
            {
                return UInt16.Parse(CommandLine["fstype"]);
            }
            return 0xFFFF;
        }

        private static UInt16 getSelection(Arguments CommandLine)
        {
            if (CommandLine["fsselection"] != null)
            {
                // Uses the same 0xFFFF sentinel as fstype; validateSelectionVsMacStyle also checks
                // for it to decide whether to skip its comparison.
                return UInt16.Parse(CommandLine["fsselection"]);
            }
            return 0xFFFF;
        }

        private static UInt16 getWeightClass(Arguments CommandLine)
        {
            if (CommandLine["usweightclass"] != null)
            {
                // Here 0 is the sentinel, so Main calls setWeightClass only for non-zero values;
                // validateParams rejects an explicit value below 1.
                return UInt16.Parse(CommandLine["usweightclass"]);
            }
            return 0;
        }

        private static UInt16 getMacStyle(Arguments CommandLine)
        {
            if (CommandLine["macstyle"] != null)
            {
                // 0xFFFF means not given; validateParams caps real values at 0xEF.
                return UInt16.Parse(CommandLine["macstyle"]);
            }
            return 0xFFFF;
        }

        private static bool getVerbose(Arguments CommandLine)
        {
            return CommandLine["v"] != null && Boolean.Parse(CommandLine["v"]);
        }

        private static bool getNormalize(Arguments CommandLine)
        {
            return CommandLine["n"] != null && Boolean.Parse(CommandLine["n"]);
        }

        private static bool getUseMemoryBasedAPIs(Arguments CommandLine)
        {
            // -mem makes Main write every output format through writeMemoryBased instead of
            // writeFontToFile.
            return CommandLine["mem"] != null && Boolean.Parse(CommandLine["mem"]);
        }

        private static String getSVGFontID(Arguments CommandLine)
        {
            // Null when -svgID is absent; it is passed unchanged into the write parameters and to
            // the CSS writer.
            return CommandLine["svgID"];
        }

        /// <summary>
        /// Makes two passes over the -k tokens, which are split on ':' or ','. The first pass picks
        /// the base set: "All" wins and ends the pass, otherwise the last "Minimum" or "NoDsig"
        /// replaces DEFAULT, and unknown tokens are reported. The second pass ORs the add-on tables
        /// onto that base. Example: "Minimum,Kern" gives MINIMUM | KERN, and "Kern,All" gives
        /// KEEP_ALL.
        /// </summary>
        private static OTSubset.LF_KEEP getKeepFlags(Arguments CommandLine)
        {
            OTSubset.LF_KEEP keepFlags = OTSubset.LF_KEEP.DEFAULT;
            string token = CommandLine["k"];
            if (token != null && token.Length > 0)
            {
                string[] tokens = token.Split(new char[2] { ':', ',' });
                foreach(string t in tokens)
                {
                    if (t == "All")
                    {
                        keepFlags = OTSubset.LF_KEEP.KEEP_ALL;
                        // Because the pass stops here, tokens after "All" are neither applied nor
                        // reported as unrecognized.
                        break;
                    }
                    else if (t == "Minimum")
                    {
                        keepFlags = OTSubset.LF_KEEP.MINIMUM;
                    }
                    else if (t == "NoDsig")
                    {
                        keepFlags = OTSubset.LF_KEEP.NO_DSIG;
                    }
                    else if ((t != "Device") && (t != "Kern") && (t != "LTSH") &&
                        (t != "OpenType") && (t != "EBitmap") && (t != "ColorBitmap") && (t != "Variations"))
                    {
                        // Known add-on tokens are only filtered out in this pass and are applied
                        // in the second pass once the base set is final. Their position relative
                        // to "Minimum" therefore does not matter.
                        Console.WriteLine("Skipping unrecognized keep flag \" {0} \".", t);
                    }
                }

                // According to the usage text, KEEP_ALL and NO_DSIG already keep the add-on
                // tables, so add-ons are OR-ed only onto DEFAULT or MINIMUM.
                if ((keepFlags != OTSubset.LF_KEEP.KEEP_ALL) && (keepFlags != OTSubset.LF_KEEP.NO_DSIG))
                {
                    foreach(string t in tokens)
                    {
                        if (t == "Device")
                        {
                            keepFlags |= OTSubset.LF_KEEP.DEFAULT_DEVICE_METRICS;
                        }
                        else if (t == "Kern")
                        {
                            keepFlags |= OTSubset.LF_KEEP.KERN;
                        }
                        else if (t == "LTSH")
                        {
                            keepFlags |= OTSubset.LF_KEEP.LTSH;
                        }
                        else if (t == "OpenType")
                        {
                            keepFlags |= OTSubset.LF_KEEP.OPENTYPE_ALL;
                        }
                        else if (t == "EBitmap")
                        {
                            keepFlags |= OTSubset.LF_KEEP.EBITMAP;
                        }
                        else if (t == "ColorBitmap")
                        {
                            keepFlags |= OTSubset.LF_KEEP.COLOR_BITMAP;
                        }
                        else if (t == "Variations")
                        {
                            keepFlags |= OTSubset.LF_KEEP.VARIATIONS;
                        }
                    }
                }
            }
            return keepFlags;
        }

        private static int getOutputTypes (Arguments CommandLine)
        {
            // ORs one bit for each output option present, whatever its value. With none of them
            // the mask stays 0 (OUTPUT_MATCHINPUT), and -b64 alone gives only OUTPUT_BASE64, which
            // later code treats like no format at all.
            int outputTypes = OUTPUT_MATCHINPUT;
            if (CommandLine["b64"] != null)
            {
                outputTypes |= OUTPUT_BASE64;
            }

            if (CommandLine["all"] != null)
            {
                outputTypes |= OUTPUT_ALL;
            }

            if (CommandLine["web"] != null)
            {
                outputTypes |= OUTPUT_WEB;
            }

            if (CommandLine["ttf"] != null)
            {
                outputTypes |= OUTPUT_SFNT;
            }

            if (CommandLine["eot"] != null)
            {
                outputTypes |= OUTPUT_EOT;
            }

            if (CommandLine["woff"] != null)
            {
                outputTypes |= OUTPUT_WOFF;
            }
            
            if (CommandLine["woff2"] != null)
            {
                outputTypes |= OUTPUT_WOFF2;
            }
            
            if (CommandLine["svg"] != null)
            {
                outputTypes |= OUTPUT_SVG;
            }

            if (CommandLine["otf"] != null)
            {
                outputTypes |= OUTPUT_CFF;
            }

            if (CommandLine["raw"] != null)
            {
                outputTypes |= OUTPUT_RAW;
            }

            return outputTypes;
        }

        /// <summary>
        /// Rejects -sfnt_ttf and -sfnt_cff together, and rejects either one unless woff, woff2 or
        /// eot is named or -web or -all expands to them. Example: "-ttf -sfnt_cff" gives
        /// outputTypes 1, flavorIsSpecified is true, and it fails; "-ttf -woff -sfnt_cff" passes
        /// because WOFF is set. Main calls it only after the input font has been read.
        /// </summary>
        private static bool validateOutputTypes(int outputTypes, bool forceTTF, bool forceCFF)
        {
            // 0 or BASE64 alone means no format was named. resolveOutputTypes later picks one
            // matching the input, so neither flavor switch has a container format to act on.
            if ((outputTypes == OUTPUT_MATCHINPUT) || (outputTypes == OUTPUT_BASE64))
            {
                // no output type specified
                if (forceCFF)
                {
                    Console.WriteLine("Error: -sfnt_cff can only be used when woff, woff2, or eot are among the specifed output types.");
                    Console.WriteLine();
                    return false;
                }
                if (forceTTF)
                {
                    Console.WriteLine("Error: -sfnt_ttf can only be used when woff, woff2, or eot are among the specifed output types.");
                    Console.WriteLine();
                    return false;
                }
                return true;
            }
            else
            {
                // if forcing, woff, woff2 or eot must be specified
                if (forceTTF && forceCFF)
                {
                    Console.WriteLine("Error: sfnt_ttf and sfnt_cff cannot both be set.");
                    Console.WriteLine();
                    return false;
                }

                bool optCFF = (outputTypes & OUTPUT_CFF) != 0;
                bool optSFNT = (outputTypes & OUTPUT_SFNT) != 0;

                bool optWOFF = (outputTypes & OUTPUT_WOFF) != 0;
                bool optWOFF2 = (outputTypes & OUTPUT_WOFF2) != 0;
                bool optEOT = (outputTypes & OUTPUT_EOT) != 0;

                bool optSVG = (outputTypes & OUTPUT_SVG) != 0;

                bool optWEB = (outputTypes & OUTPUT_WEB) != 0;
                bool optALL = (outputTypes & OUTPUT_ALL) != 0;

                // Counts as fully specified only when plain outline formats (svg, otf, ttf) are
                // named and no container or expanding request is present; the flavor switches
                // would have nothing to change in that case.
                bool flavorIsSpecified = (optSVG | optCFF | optSFNT) && !optEOT && !optWOFF && !optWOFF2 && !optWEB && !optALL;

                if (forceTTF && flavorIsSpecified)
                {
                    Console.WriteLine("Error: When using -sfnt_ttf either woff, woff2, or eot must be one of the output types.");
                    Console.WriteLine();
                    return false;
                }
                if (forceCFF && flavorIsSpecified)
                {
                    Console.WriteLine("Error: When using -sfnt_cff either woff, woff2, or eot must be one of the output types.");
                    Console.WriteLine();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Expands the request bits into concrete format bits, using the outline flavor the library
        /// reports for the loaded font. Branches are tested in order: -all, -web, no format, then
        /// -raw, so -all overrides -web. Example: -web on a CFF font gives 2 | 4 | 8 | 32 | 64 |
        /// 256 = 366. Any other explicit selection is left as is, and every branch returns true.
        /// </summary>
        private static bool resolveOutputTypes(OTSubset otSubset, IntPtr lfFont, OTSubset.LF_WRITE_PARAMS wparams, ref int outputTypes)
        {
            OTSubset.LF_FONT_SIGNATURE flavor = otSubset.getOriginalFlavor(lfFont);

            if ((outputTypes & OUTPUT_ALL) != 0)
            {
                // -all sets every concrete format bit regardless of flavor, so both a ttf and an
                // otf file are written.
                outputTypes |= OUTPUT_SFNT | OUTPUT_WOFF | OUTPUT_WOFF2 | OUTPUT_EOT | OUTPUT_SVG | OUTPUT_CFF;
            }
            else if ((outputTypes & OUTPUT_WEB) != 0)
            {
                outputTypes |= OUTPUT_WOFF | OUTPUT_WOFF2 | OUTPUT_EOT | OUTPUT_SVG;
                if (flavor == OTSubset.LF_FONT_SIGNATURE.CFF)
                {
                    outputTypes |= OUTPUT_CFF;
                }
                // else flavor is LF_FONT_SIGNATURE.TRUETYPE
                else
                {
                    outputTypes |= OUTPUT_SFNT;
                }
            }

            else if (((outputTypes == OUTPUT_MATCHINPUT) || (outputTypes == OUTPUT_BASE64)))
            {
                // With no format named (or only -b64), the single output matches the input flavor.
                // The BASE64 bit is kept, so Main still writes .b64 copies.
                if (flavor == OTSubset.LF_FONT_SIGNATURE.CFF)
                {
                    outputTypes |= OUTPUT_CFF;
                }
                else // flavor is LF_FONT_SIGNATURE.TRUETYPE
                {
                    outputTypes |= OUTPUT_SFNT;
                }
            }

            else if ((outputTypes & OUTPUT_RAW) != 0)
            {
                // -raw is reached only when none of the earlier cases applied. It adds the
                // flavor-matching bit on top of any other named formats, so "-raw -woff" writes
                // both.
                if (flavor == OTSubset.LF_FONT_SIGNATURE.CFF)
                {
                    outputTypes |= OUTPUT_CFF;
                }
                else // flavor is LF_FONT_SIGNATURE.TRUETYPE
                {
                    outputTypes |= OUTPUT_SFNT;
                }
            }
            return true;
        }

        private static bool getVAlign(Arguments CommandLine)
        {
            return CommandLine["valign"] != null && Boolean.Parse(CommandLine["valign"]);
        }

        private static float getQuadFitTolerance(Arguments CommandLine)
        {
            if (CommandLine["tol"] != null)
            {
                return float.Parse(CommandLine["tol"]);
            }
            return 0.5f;
        }
        
        private static UInt32 getPostTableVersion(Arguments CommandLine)
        {
            if (CommandLine["post"] != null)
            {
                UInt32 val = UInt32.Parse(CommandLine["post"]);
                return 0x00010000 * val;
            }
            return 0x00030000;
        }

        private static UInt16 getUnitsPerEm(Arguments CommandLine)
        {
            if (CommandLine["upm"] != null)
            {
                return UInt16.Parse(CommandLine["upm"]);
            }
            return 0;
        }

        /// <summary>
        /// Prints the option summary along with the library version from getLibFontVersion; every
        /// caller returns -1 right after it.
        /// </summary>
        static void usage(OTSubset otSubset)
        {
            Console.WriteLine("Usage:");
            string version = otSubset.getLibFontVersion();
            Console.WriteLine("Subset (c) 2013-17 Vallania Imaging Inc.");
            Console.WriteLine("Powered by LibFont version {0}.", version);
            Console.WriteLine();
            Console.WriteLine("subset.exe -i <input font> -o <output base> <-g <glyph string> | -f <glyph file> | -u <Unicode range>>");
            Console.WriteLine("           [-raw -ttf -otf -eot -woff -woff2 -svg -all -web (output type(s))]  ");
            Console.WriteLine("           [-sfnt_ttf -sfnt_cff (output flavor)]");
            Console.WriteLine("           [-v] [-mem] [-nohint] [-b64] [-obfuscate] [-n] [-valign] [-k <token(s)> (tables to keep)]");
            Console.WriteLine("           [-woffcomp <0-9>] [-woffminsize <val>] [-woff2comp <0-11>]");
            Console.WriteLine("           [-tol <fit tolerance>] [-post <ver>]");
            Console.WriteLine("           [-upm <design units>] [-m <metadata file>] [-p <private data file>]");
            Console.WriteLine("           [-W### (codepage)] [-L <lang>] [-c <css file name>] [-fstype <embedding>]");
            Console.WriteLine("           [-fsselection <selection>] [-usweightclass <weightclass>]");
            Console.WriteLine("           [-macstyle <macstyle>]");
            Console.WriteLine("\n");
            Console.WriteLine("Required parameters:");
            Console.WriteLine("    -i   <input font>      path to input font file");
            Console.WriteLine("    -o   <output base>     base name (including path) of output font(s)");
            Console.WriteLine("\n");
            Console.WriteLine("Required parameters for subsetting (one of):");
            Console.WriteLine("    -g   <glyph string>    specify glyph set on command line");
            Console.WriteLine("    -f   <glyph file>      specify glyph set in a file (must be UTF8)");
            Console.WriteLine("    -u   <Unicode range>   add a Unicode range to glyph set. ");
            Console.WriteLine("                           Unicode range = <start>:<end> or just <single>");
            Console.WriteLine("                           Unicode values are in hexadecimal form, e.g. 0041:0043");
            Console.WriteLine("                           Multiple -u options are permitted");
            Console.WriteLine("\n");
            Console.WriteLine("Optional parameters:");
            Console.WriteLine("    -v                     output program information, timing, and file size savings");
            Console.WriteLine("    -mem                   process font in memory");
            Console.WriteLine("    -nohint                remove hints (glyph instruction and cvt, fpgm, and prep tables) (has no effect if doing a conversion)");
            Console.WriteLine("    -b64                   base64 encode the output font(s) file/stream");
            Console.WriteLine("    -obfuscate             obfuscate output font(s) (has no effect if doing a conversion)");
            Console.WriteLine("    -n                     process input glyphs through NFC algorithm");
            Console.WriteLine("    -valign                match OS/2 and HHEA vertical metrics");
            Console.WriteLine("    -fstype <embedding>    decimal value of embedding bit(s) to be set into OS/2 table");
            Console.WriteLine("    -fsselection <value>   decimal value of fsSelection bits(s) to be set into OS/2 table");
            Console.WriteLine("    -usweightclass <value> value of usWeightClass to be set into OS/2 table");
            Console.WriteLine("    -macstyle <value>      decimal value of macStyle flags to be set into the head table");
            Console.WriteLine("\n");
            Console.WriteLine("  To specify output format(s) (default is -ttf):");
            Console.WriteLine("    -raw                   output an OpenType TTF font or CFF font based on how glyph outlines are represented in the input font.");
            Console.WriteLine("    -ttf                   output an OpenType font");
            Console.WriteLine("    -otf                   output a CFF font");
            Console.WriteLine("    -woff                  output a WOFF font");
            Console.WriteLine("    -woff2                 output a WOFF2 font");
            Console.WriteLine("    -eot                   output an EOT font");
            Console.WriteLine("    -svg                   output an SVG font");
            Console.WriteLine("    -all                   output all formats");
            Console.WriteLine("    -web                   output web formats (eot, woff, woff2, svg, and either ttf or otf font,");
            Console.WriteLine("                           based on how glyph outlines are represented in the input font.)");
            Console.WriteLine("\n");
            Console.WriteLine("  To specify tables to retain: ");
            Console.WriteLine("    Default behavior is to keep the following default set of tables:");
            Console.WriteLine("    OS/2, cmap, gasp, glyf, head, hhea, hmtx, loca, maxp, name, post, vhea,");
            Console.WriteLine("    vmtx, cvt, fpgm, prep, hdmx, vdmx, kern, GSUB, GPOS, GDEF");
            Console.WriteLine("\n");
            Console.WriteLine("    -k <either of the below tokens to override default set>");
            Console.WriteLine("       All                 keep all tables (overrides tokens below)");
            Console.WriteLine("       Minimum             keep bare minimum set of tables. can be combined with some of below.");
            Console.WriteLine("                           The minimum set includes: OS/2, cmap, gasp, glyf, head, hhea, hmtx,");
            Console.WriteLine("                           loca, maxp, name, post, vhea, vmtx, cvt, fpgm, prep");
            Console.WriteLine("\n");
            Console.WriteLine("    -k <any of the below tokens to add to default set or minimum set>");
            Console.WriteLine("       Device              keep device metrics tables (hdmx, vdmx)");
            Console.WriteLine("       Kern                keep kern table");
            Console.WriteLine("       OpenType            keep OpenType tables (GDEF, GPOS, GSUB)");
            Console.WriteLine("       LTSH                keep LTSH table");
            Console.WriteLine("       EBitmap             keep embedded bitmap tables (EBLC, EBDT)");
            Console.WriteLine("       ColorBitmap         keep color bitmap tables (CBLC, CBDT, COLR, CPAL, sbix)");
            Console.WriteLine("       Variations          keep variations tables (avar, cvar, fmtx, fvar, gvar, HVAR, MVAR, STAT, VVAR)");
            Console.WriteLine("       NoDsig              keep all tables except DSIG");
            Console.WriteLine("\n");
            Console.WriteLine("    Examples:");
            Console.WriteLine("    -k Minimum -k Device   results in minimum set + hdmx, vdmx");
            Console.WriteLine("   - k Device              results in default set, since hdmx and vdmx are in the default set");
            Console.WriteLine("    -k ColorBitmap         results in default set + CBLC, CBDT, sbix");
            Console.WriteLine("\n");
            Console.WriteLine("  output control:");
            Console.WriteLine("    -sfnt_ttf              output woff/woff2/eot will have a glyf/loca table (default: output will have same glyph table as input)");
            Console.WriteLine("    -sfnt_cff              output woff/woff2/eot will have a cff table (default: output will have same glyph table as input)");
            Console.WriteLine("    -woffcff               if true woff or woff2 output will have a cff table instead of glyf and loca tables");
            Console.WriteLine("    -woffcomp <0-9>        woff compression level; 0=uncompressed, 1=max speed, 9=min size");
            Console.WriteLine("    -woffminsize <size>    minimum table size for it to be compressed. 0 = no minimum");
            Console.WriteLine("    -woff2comp <0-11>      woff2 compression density; larger value gives smaller result but takes longer. default = 6");
            Console.WriteLine("    -tol <tol>             tolerance for matching contours when converting between quads and cubics (TTF and CFF). [0.3 - 10.0] default = 0.5");
            Console.WriteLine("    -post <version>        version of POST table to write [2 or 3 (or 0 to preserve original value)] default = 3 (0x00030000)");
            Console.WriteLine("    -upm <unitsPerEm>      [future use] units per em of output font (defaults: 1000 for otf, 2048 for other formats)");
            Console.WriteLine("    -svgID <font_id>       font-id to use when exporting SVG XML");
            Console.WriteLine("\n");
            Console.WriteLine("  WOFF/WOFF2 data:");
            Console.WriteLine("    -m <metadata file>     path to metadata file");
            Console.WriteLine("    -p <private data file> path to private data file");
            Console.WriteLine("\n");
            Console.WriteLine("    To remove the metadata or private data, specify -m NULL or -p NULL");
            Console.WriteLine("    To extract the metadata or private data, specify a path to a file which does not exist with -m or -p");
            Console.WriteLine("\n");
            Console.WriteLine("  Language Support:");
            Console.WriteLine("    -W###                  keep all glyphs associated with the language code");
            Console.WriteLine("    -L <name>              keep all digraphs associated with the language description");
            Console.WriteLine("\n");
            Console.WriteLine("  CSS Support:");
            Console.WriteLine("    -c <css file name>     output a sample css file");
        }

        /// <summary>
        /// Writes one format through the in-memory API. It asks getMaxFontSize for an upper bound,
        /// allocates that buffer, serializes into it, and writes the file outPath plus the format's
        /// extension. When writeBase64 is set, it serializes again with the base64 switch and
        /// writes a second file with ".b64" appended. It returns the library error code, or a
        /// mapped code when a .NET exception occurs.
        /// </summary>
        private static OTSubset.LF_ERROR writeMemoryBased(OTSubset otSubset, IntPtr lfFont, OTSubset.LF_WRITE_PARAMS wparams, string outPath, OTSubset.LF_FONT_TYPE type, bool writeBase64)
        {
            OTSubset.LF_ERROR error;
            try
            {
                // Placeholder that keeps rgByte non-null if getMaxFontSize fails; nothing is
                // written in that case.
                byte[] rgByte = new byte[1] { 0 };
                UInt32 maxByteSize = 0;
                error = otSubset.getMaxFontSize(lfFont, type, wparams, ref maxByteSize);
                if (error == OTSubset.LF_ERROR.LF_ERROR_OK)
                {
                    rgByte = new byte[maxByteSize];

                    // rgByte is passed by ref, so File.WriteAllBytes writes whatever array the
                    // call leaves in the variable.
                    error = otSubset.writeFontToMemory(lfFont, wparams, type, ref rgByte, false);
                    if (error == OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        string fontFileExt = OTSubset.getExtension(type);
                        File.WriteAllBytes(outPath + fontFileExt, rgByte);
                        if (writeBase64)
                        {
                            // The buffer variable is reused for the base64 text; the binary file
                            // has already been written by this point.
                            error = otSubset.writeFontToMemory(lfFont, wparams, type, ref rgByte, true);
                            if (error == OTSubset.LF_ERROR.LF_ERROR_OK)
                            {
                                File.WriteAllBytes(outPath + fontFileExt + ".b64", rgByte);
                            }
                        }
                    }
                }
            }
            catch (IOException e)
            {
                // A disk write failure maps to LF_ERROR_FILE_WRITE and any other exception maps to
                // LF_ERROR_INTERNAL. Main counts either one as a failed output.
                Console.WriteLine("Exception: {0}", e);
                error = OTSubset.LF_ERROR.LF_ERROR_FILE_WRITE;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e);
                error = OTSubset.LF_ERROR.LF_ERROR_INTERNAL;
            }
            return error;

        }

        /// <summary>
        /// Returns the file-name part of the output base for use in the CSS file. It looks for a
        /// backslash first and uses a forward slash only if there is none, so "out\web\font" and
        /// "out/web/font" both give "font". A name without separators is returned unchanged.
        /// </summary>
        private static string getBase(string basePath)
        {
            {
                int index = basePath.LastIndexOf('\\');
                if (index >= 0)
                {
                    return basePath.Substring(index + 1);
                }
            }
            {
                int index = basePath.LastIndexOf('/');
                if (index >= 0)
                {
                    return basePath.Substring(index + 1);
                }
            }
            return basePath;
        }

        /// <summary>
        /// Runs only when both values were given, meaning neither is the 0xFFFF sentinel. Following
        /// the OpenType head and OS/2 layouts, macStyle bit 0 (bold) must agree with fsSelection
        /// bit 5 (0x20, bold), and macStyle bit 1 (italic) must agree with fsSelection bit 0
        /// (italic). Example: macStyle 1 with fsSelection 0x20 passes; macStyle 1 with fsSelection
        /// 0 fails.
        /// </summary>
        private static bool validateSelectionVsMacStyle(UInt16 macStyle, UInt16 fsSelectionFlags)
        {
            if ((fsSelectionFlags != 0xFFFF) && (macStyle != 0xFFFF))
            {
                if (((macStyle & 0x0001) != 0) && ((fsSelectionFlags & 0x0020) == 0) ||
                    ((macStyle & 0x0001) == 0) && ((fsSelectionFlags & 0x0020) != 0) ||
                    ((macStyle & 0x0002) != 0) && ((fsSelectionFlags & 0x0001) == 0) ||
                    ((macStyle & 0x0002) == 0) && ((fsSelectionFlags & 0x0001) != 0))
                {
                    Console.WriteLine("Inconsistent macStyle and fsSelection bits have been specified!");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses the numeric OS/2 and head options again as Int32 and rejects any value outside
        /// its field's accepted range, printing the reason; Main returns -1 on false. Accepted
        /// ranges: fstype and fsselection 0..0x2FF, usweightclass 1..1000, macstyle 0..0xEF.
        /// </summary>
        private static bool validateParams(Arguments CommandLine)
        {
            if (CommandLine["fstype"] != null)
            {
                int val = Int32.Parse(CommandLine["fstype"]);
                if (val < 0 || val > 0x2FF)
                {
                    Console.WriteLine("Invalid fsType. Valid range is 0 to 767 (0x02FF).");
                    return false;
                }
            }

            if (CommandLine["fsselection"] != null)
            {
                int val = Int32.Parse(CommandLine["fsselection"]);
                if (val < 0 || val > 0x2FF)
                {
                    Console.WriteLine("Invalid fsSelection. Valid range is 0 to 767 (0x02FF).");
                    return false;
                }
            }

            if (CommandLine["usweightclass"] != null)
            {
                int val = Int32.Parse(CommandLine["usweightclass"]);
                if (val < 1 || val > 1000)
                {
                    Console.WriteLine("Invalid usWeightClass. Valid range is 0 to 1000.");  
                    return false;
                }
            }

            if (CommandLine["macstyle"] != null)
            {
                int val = Int32.Parse(CommandLine["macstyle"]);
                if (val < 0 || val > 0xEF)
                {
                    Console.WriteLine("Invalid macStyle. Valid range is 0 to 239 (0x00EF).");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns 0 on success. It returns -1 for a rejected argument, a failed library step, or
        /// when at least one selected output format could not be written. Every option is read and
        /// range-checked before the native font is created.
        /// </summary>
        static int Main(string[] args)
        {
            int retVal = 0;
            Stopwatch watch = new Stopwatch();
            watch.Start();
            // One OTSubset instance serves every helper; it also supplies the version string that
            // usage prints.
            OTSubset otSubset = new OTSubset();

            var CommandLine = new Arguments(args);
            bool bVerbose = getVerbose(CommandLine);
            bool bUseMemoryBasedAPIs = getUseMemoryBasedAPIs(CommandLine);

            // get input font
            string strInputPath = CommandLine["i"];
            // -i and -o are checked before most other options; a missing value prints usage and
            // exits.
            if ((strInputPath == null) || (strInputPath.Length == 0))
            {
                Console.WriteLine("No input font specified. ");
                usage(otSubset);
                return -1;
            }

            // Keep flags must be known before readFontFromFile because they are passed to the read
            // call.
            OTSubset.LF_KEEP keepFlags = getKeepFlags(CommandLine);

            // get output path name
            string strOutPath = CommandLine["o"];
            if ((strOutPath == null) || (strOutPath.Length == 0))
            {
                Console.WriteLine("No output base name specified. ");
                usage(otSubset);
                return -1;
            }

            int outputTypes = getOutputTypes(CommandLine);
            bool forceTTF = getSfntTTF(CommandLine);
            bool forceCFF = getSfntCFF(CommandLine);
            // get WOFF compression level
            UInt32 woffCompressionLevel = getWoffCompressionLevel(CommandLine);
            UInt32 woffMinTableSize = getWoffMinTableSize(CommandLine);

            // WOFF2 compression density
            UInt32 woff2CompressionLevel = getWoff2CompressionLevel(CommandLine);

            // tolerance
            float quadFitTolerance = getQuadFitTolerance(CommandLine);
            // Accepted tolerance is 0.1 to 10.0 inclusive; the default is 0.5.
            if (quadFitTolerance < 0.1f || quadFitTolerance > 10.0f)
            {
                Console.WriteLine("Fit tolerance is outside allowed range.\n\n");
                usage(otSubset);
                return -1;
            }

            // post table version
            UInt32 postTableVersion = getPostTableVersion(CommandLine);
            // getPostTableVersion multiplies the value by 0x00010000, so -post 2 gives 0x00020000
            // and -post 0 gives 0. Any other number, such as 1 giving 0x00010000, is rejected
            // here.
            if ((postTableVersion != 0x00000000) && (postTableVersion != 0x00020000) && (postTableVersion != 0x00030000))
            {
                Console.WriteLine("Invalid post table version.\n\n");
                usage(otSubset);
                return -1;
            }

            // 0 when -upm is absent; it is passed through unchanged to LF_WRITE_PARAMS.
            UInt16 unitsPerEm = getUnitsPerEm(CommandLine);

            // get SVG font id
            string strSVGFontID = getSVGFontID(CommandLine);

            // get metadata path
            string strMetaDataPath = CommandLine["m"];
            // The -m and -p paths stay null when absent. What is done with them after the edits
            // depends on whether either one names an existing file.
            string strPrivateDataPath = CommandLine["p"];

            // get css path
            string strCSSPath = CommandLine["c"];

            // get unicodes
            UInt32[] unicodes = getUnicodes(CommandLine);

            string[] languages = getLanguages(CommandLine);

            int prune = getPruneLevel(CommandLine);

            bool bNormalize = getNormalize(CommandLine);

            bool bVAlign = getVAlign(CommandLine);

            bool bNoHint = isNoHint(CommandLine);

            bool bObfuscate = getObfuscation(CommandLine);

            UInt16 embedding = getEmbedding(CommandLine);

            UInt16 selection = getSelection(CommandLine);

            UInt16 weightClass = getWeightClass(CommandLine);

            UInt16 macStyle = getMacStyle(CommandLine);

            // Field ranges are checked first; the macStyle/fsSelection consistency check runs only
            // after they pass.
            if (!validateParams(CommandLine))
            {
                return -1;
            }
            if (!validateSelectionVsMacStyle(macStyle, selection))
            {
                return -1;
            }

            try
            {
                if (bVerbose)
                {
                    string version = otSubset.getLibFontVersion();
                    Console.WriteLine("Subset (c) 2013-17 Vallania Imaging Inc.");
                    Console.WriteLine("Powered by LibFont v" + version);
                    // The build date shown is the executable file's last-write time on disk.
                    DateTime dt = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
                    Console.WriteLine("Build v" + version + " (" + dt.ToString("MMM d yyy") + " " + dt.ToString("HH:mm:ss") + ")");
                    Console.WriteLine("-----------------------------------------");
                }

                // Native font handle used by every later library call; destroyFont releases it,
                // and the normal path calls it after all outputs.
                IntPtr lfFont = otSubset.createFont();
                if (lfFont == IntPtr.Zero)
                {
                    Console.WriteLine("Failed to create font object\n");
                    return -1;
                }

                // Loads the input into the handle, keeping the tables chosen by keepFlags; on
                // failure the handle is destroyed before returning.
                OTSubset.LF_ERROR error = otSubset.readFontFromFile(lfFont, strInputPath, keepFlags);
                if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                {
                    Console.WriteLine("Unable to read source font file: " + strInputPath + "\n");
                    Console.WriteLine("Error code = " + error + "\n");
                    otSubset.destroyFont(lfFont);
                    return -1;
                }


                // Output types are validated only after the font has been read successfully.
                if (!validateOutputTypes(outputTypes, forceTTF, forceCFF))
                {
                    usage(otSubset);
                    return -1;
                }

                // Subsetting runs when any code points were collected or at least one language was
                // given; otherwise the whole font goes on to the edit and write steps.
                if ((unicodes != null) || (languages.Length != 0))
                {
                    OTSubset.LF_SUBSET_PARAMS lfParams = new OTSubset.LF_SUBSET_PARAMS();
                    // The -prune integer becomes the optimize level as is, for example the default
                    // 2.
                    lfParams.optimize = (OTSubset.LF_SUBSET_OPT_LEVEL)prune;
                    lfParams.normalize = bNormalize;

                    if (languages.Length != 0)
                    {
                        // Language slots are allocated first and then filled by index;
                        // destroyLanguages frees them on both the failure and the success path.
                        lfParams.createLanguages(languages.Length);
                        for (int i = 0; i < languages.Length; i++)
                        {
                            lfParams.addLanguage(languages[i], i);
                        }
                    }


                    // unicodes may be null here when only languages were given.
                    if ((error = otSubset.subsetFont(lfFont, unicodes, lfParams)) != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        Console.WriteLine("Failed to subset font\n");
                        Console.WriteLine("Error code = " + error + "\n");
                        lfParams.destroyLanguages();
                        otSubset.destroyFont(lfFont);
                        return -1;
                    }
                    lfParams.destroyLanguages();
                }

                // Hint removal and the edits that follow all act on the subset font, in this
                // order, before any output is produced.
                if (bNoHint)
                {
                    if ((error = otSubset.removeHints(lfFont)) != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        return -1;
                    }
                }

                if (bObfuscate)
                {
                    if ((error = otSubset.obfuscateFont(lfFont)) != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        return -1;
                    }
                }

                // vertical align? (windows/apple)
                if (bVAlign)
                {
                    // do v-align
                    otSubset.valignFont(lfFont);
                }

                // Each OS/2 or head field is written only when its option was given, detected
                // through the sentinel values returned by the get helpers.
                if (embedding != 0xFFFF)
                {
                    error = otSubset.setEmbedding(lfFont, embedding);
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        Console.WriteLine("Failed to set fstype.\n");
                        Console.WriteLine("Error code = " + error + ".\n");
                        otSubset.destroyFont(lfFont);
                        return -1;
                    }
                }

                if (selection != 0xFFFF)
                {
                    error = otSubset.setSelection(lfFont, selection);
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        Console.WriteLine("Failed to set fsSelection.\n");
                        Console.WriteLine("Error code = " + error + ".\n");
                        otSubset.destroyFont(lfFont);
                        return -1;
                    }
                }

                if (weightClass != 0)
                {
                    error = otSubset.setWeightClass(lfFont, weightClass);
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        Console.WriteLine("Failed to set usWeightClass.\n");
                        Console.WriteLine("Error code = " + error + ".\n");
                        otSubset.destroyFont(lfFont);
                        return -1;
                    }
                }

                if (macStyle != 0xFFFF)
                {
                    error = otSubset.setMacStyle(lfFont, macStyle);
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        Console.WriteLine("Failed to set macStyle.\n");
                        Console.WriteLine("Error code = " + error + ".\n");
                        otSubset.destroyFont(lfFont);
                        return -1;
                    }
                }

                // If either -m or -p names an existing file, both paths are passed to setMetaData
                // and setPrivateData to embed the data. Otherwise, "NULL" or "null" clears that
                // block, and any other non-empty path is used as a target file for
                // writeMetaDataFile or writePrivateDataFile. Failures in this block are only
                // printed and do not change the exit code.
                if (strMetaDataPath != null || strPrivateDataPath != null)
                {
                    if (File.Exists(strMetaDataPath) || File.Exists(strPrivateDataPath))
                    {
                        error = otSubset.setMetaData(lfFont, strMetaDataPath);
                        if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                        {
                            Console.WriteLine("Failed to set metadata\n");
                            Console.WriteLine("Error code = " + error + "\n");
                        }
                        error = otSubset.setPrivateData(lfFont, strPrivateDataPath);
                        if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                        {
                            Console.WriteLine("Failed to set private data\n");
                            Console.WriteLine("Error code = " + error + "\n");
                        }
                    }
                    else
                    {
                        // The comparison matches only "NULL" and "null"; any other spelling is
                        // treated as a target path.
                        if (strMetaDataPath == "NULL" || strMetaDataPath == "null")
                        {
                            error = otSubset.clearMetaData(lfFont);
                            if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                            {
                                Console.WriteLine("Failed to clear metadata\n");
                                Console.WriteLine("Error code = " + error + "\n");
                            }
                        }
                        else if ((strMetaDataPath != null) && (strMetaDataPath.Length > 0))
                        {
                            error = otSubset.writeMetaDataFile(lfFont, strMetaDataPath);
                            if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                            {
                                Console.WriteLine("Failed to write metadata file " + strMetaDataPath + "\n");
                                Console.WriteLine("Error code = " + error + "\n");
                            }
                        }

                        if (strPrivateDataPath == "NULL" || strPrivateDataPath == "null")
                        {
                            error = otSubset.clearPrivateData(lfFont);
                            if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                            {
                                Console.WriteLine("Failed to set private data\n");
                                Console.WriteLine("Error code = " + error + "\n");
                            }
                        }
                        else if ((strPrivateDataPath != null) && (strPrivateDataPath.Length > 0))
                        {
                            error = otSubset.writePrivateDataFile(lfFont, strPrivateDataPath);
                            if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                            {
                                Console.WriteLine("Failed to write private data file " + strPrivateDataPath + "\n");
                                Console.WriteLine("Error code = " + error + "\n");
                            }
                        }
                    }
                }

                // The write parameters are built after all edits and shared by every format
                // written below.
                OTSubset.LF_WRITE_PARAMS wparams = new OTSubset.LF_WRITE_PARAMS(forceTTF, forceCFF,
                    woffCompressionLevel, woffMinTableSize, woff2CompressionLevel,
                    quadFitTolerance,
                    postTableVersion, unitsPerEm,
                    strSVGFontID);

                // resolveOutputTypes runs after the font is read because it needs the font's
                // original outline flavor.
                if (!resolveOutputTypes(otSubset, lfFont, wparams, ref outputTypes))
                {
                    otSubset.destroyFont(lfFont);
                    usage(otSubset);
                    return -1;
                }
                // Base64 applies to every format written, giving each output a .b64 companion.
                bool writeBase64 = ((outputTypes & OUTPUT_BASE64) != 0);

                // Counts formats whose write returned a non-OK code. The following blocks keep
                // writing the remaining formats instead of stopping.
                int numSkipped = 0;

                // The six blocks differ only in the bit tested and the LF_FONT_TYPE passed;
                // OUTPUT_SFNT maps to SFNT and OUTPUT_CFF maps to OTF.
                if ((outputTypes & OUTPUT_SFNT) != 0)
                {
                    if (bUseMemoryBasedAPIs)
                    {
                        // writeMemoryBased builds the file names itself, while writeFontToFile
                        // receives the base path and the base64 flag directly.
                        error = writeMemoryBased(otSubset, lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.SFNT, writeBase64);
                    }
                    else
                    {
                        error = otSubset.writeFontToFile(lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.SFNT, writeBase64);
                    }
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        numSkipped++;
                    }
                }

                if ((outputTypes & OUTPUT_WOFF) != 0)
                {
                    if (bUseMemoryBasedAPIs)
                    {
                        error = writeMemoryBased(otSubset, lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.WOFF, writeBase64);
                    }
                    else
                    {
                        error = otSubset.writeFontToFile(lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.WOFF, writeBase64);
                    }
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        numSkipped++;
                    }
                }

                if ((outputTypes & OUTPUT_WOFF2) != 0)
                {
                    if (bUseMemoryBasedAPIs)
                    {
                        error = writeMemoryBased(otSubset, lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.WOFF2, writeBase64);
                    }
                    else
                    {
                        error = otSubset.writeFontToFile(lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.WOFF2, writeBase64);
                    }
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        numSkipped++;
                    }
                }

                if ((outputTypes & OUTPUT_EOT) != 0)
                {
                    if (bUseMemoryBasedAPIs)
                    {
                        error = writeMemoryBased(otSubset, lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.EOT, writeBase64);
                    }
                    else
                    {
                        error = otSubset.writeFontToFile(lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.EOT, writeBase64);
                    }
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        numSkipped++;
                    }
                }

                if ((outputTypes & OUTPUT_SVG) != 0)
                {
                    if (bUseMemoryBasedAPIs)
                    {
                        error = writeMemoryBased(otSubset, lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.SVG, writeBase64);
                    }
                    else
                    {
                        error = otSubset.writeFontToFile(lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.SVG, writeBase64);
                    }
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        numSkipped++;
                    }
                }

                if ((outputTypes & OUTPUT_CFF) != 0)
                {
                    if (bUseMemoryBasedAPIs)
                    {
                        error = writeMemoryBased(otSubset, lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.OTF, writeBase64);
                    }
                    else
                    {
                        error = otSubset.writeFontToFile(lfFont, wparams, strOutPath, OTSubset.LF_FONT_TYPE.OTF, writeBase64);
                    }
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        numSkipped++;
                    }
                }

                // Any failed format makes the exit code -1, even though the other files were still
                // written.
                if (numSkipped != 0)
                {
                    retVal = -1;
                    Console.WriteLine(string.Format("Warning! Failed to create {0} output font(s)", numSkipped));
                }


                // The CSS file is written only with -c. It lists every format selected in
                // outputTypes, whether or not that format was written successfully.
                if (strCSSPath != null)
                {
                    // Six slots, one per concrete format bit. numFormats counts the filled slots,
                    // which are filled in the order sfnt, eot, woff, woff2, svg, otf.
                    OTSubset.LF_FONT_TYPE[] formatTypes = new OTSubset.LF_FONT_TYPE[6];
                    int numFormats = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        formatTypes[i] = OTSubset.LF_FONT_TYPE.NOTDEF;
                    }

                    if ((outputTypes & OUTPUT_SFNT) != 0)
                    {
                        formatTypes[numFormats++] = OTSubset.LF_FONT_TYPE.SFNT;
                    }
                    if ((outputTypes & OUTPUT_EOT) != 0)
                    {
                        formatTypes[numFormats++] = OTSubset.LF_FONT_TYPE.EOT;
                    }
                    if ((outputTypes & OUTPUT_WOFF) != 0)
                    {
                        formatTypes[numFormats++] = OTSubset.LF_FONT_TYPE.WOFF;
                    }
                    if ((outputTypes & OUTPUT_WOFF2) != 0)
                    {
                        formatTypes[numFormats++] = OTSubset.LF_FONT_TYPE.WOFF2;
                    }
                    if ((outputTypes & OUTPUT_SVG) != 0)
                    {
                        formatTypes[numFormats++] = OTSubset.LF_FONT_TYPE.SVG;
                    }
                    if ((outputTypes & OUTPUT_CFF) != 0)
                    {
                        formatTypes[numFormats++] = OTSubset.LF_FONT_TYPE.OTF;
                    }

                    // The CSS writer is given the output base without its directory.
                    string fontBase = getBase(strOutPath);
                    error = otSubset.writeCSSFile(lfFont, fontBase, formatTypes, strSVGFontID, strCSSPath);
                    // A CSS failure is printed but does not change retVal.
                    if (error != OTSubset.LF_ERROR.LF_ERROR_OK)
                    {
                        Console.WriteLine("Failed to write CSS file " + strCSSPath + "\n");
                    }
                }

                // Releases the native font handle after its last use.
                otSubset.destroyFont(lfFont);

            }
            catch (ArgumentNullException e)
            {
                // An ArgumentNullException from any step inside the try block is reported as a
                // missing or invalid argument and sets the exit code to -1.
                Console.WriteLine("Missing or invalid command line arguments. " + e.Message);
                retVal = -1;
            }

            watch.Stop();
            TimeSpan ts = watch.Elapsed;
            if (bVerbose)
            {
                string timeString;
                // Only the Minutes, Seconds and Milliseconds components are printed, so 75.25 s
                // shows as "1 minute(s) 15.250 second(s)" and 3.004 s as "3.004 seconds".
                if (ts.Minutes > 0)
                {
                    timeString = string.Format("{0} minute(s) {1}.{2:000} second(s)", ts.Minutes, ts.Seconds, ts.Milliseconds);
                }
                else
                {
                    timeString = string.Format("{0}.{1:000} seconds", ts.Seconds, ts.Milliseconds);
                }
                Console.WriteLine("Time elapsed: " + timeString);
            }
            return retVal;
        }
    }
}
