// HarfBuzz, the native library of the NuGet package HarfBuzzSharp.NativeAssets.Linux, called by OTSubset
// (the replacement for LibFont) for subsetting and for reading outlines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MTILibFont
{
    internal static class HarfBuzz
    {
        private const string LIB = "libHarfBuzzSharp";

        // hb_subset_sets_t and hb_subset_flags_t
        private const int SETS_GLYPH_INDEX = 0;
        private const int SETS_UNICODE = 1;
        private const int SETS_DROP_TABLE_TAG = 3;
        private const int SETS_NAME_ID = 4;
        private const int SETS_LAYOUT_SCRIPT_TAG = 7;
        private const uint FLAGS_NO_HINTING = 0x1;
        private const uint FLAGS_RETAIN_GIDS = 0x2;
        private const uint FLAGS_KEEP = 0x8 | 0x20 | 0x40 | 0x80; // NAME_LEGACY, PASSTHROUGH_UNRECOGNIZED, NOTDEF_OUTLINE, GLYPH_NAMES

        [DllImport(LIB)] private static extern IntPtr hb_blob_create(byte[] data, uint length, int mode, IntPtr userData, IntPtr destroy);
        [DllImport(LIB)] private static extern void hb_blob_destroy(IntPtr blob);
        [DllImport(LIB)] private static extern IntPtr hb_blob_get_data(IntPtr blob, out uint length);
        [DllImport(LIB)] private static extern IntPtr hb_face_create(IntPtr blob, uint index);
        [DllImport(LIB)] private static extern void hb_face_destroy(IntPtr face);
        [DllImport(LIB)] private static extern IntPtr hb_face_reference_blob(IntPtr face);
        [DllImport(LIB)] private static extern uint hb_face_get_glyph_count(IntPtr face);
        [DllImport(LIB)] private static extern IntPtr hb_subset_input_create_or_fail();
        [DllImport(LIB)] private static extern void hb_subset_input_destroy(IntPtr input);
        [DllImport(LIB)] private static extern IntPtr hb_subset_input_set(IntPtr input, int setType);
        [DllImport(LIB)] private static extern uint hb_subset_input_get_flags(IntPtr input);
        [DllImport(LIB)] private static extern void hb_subset_input_set_flags(IntPtr input, uint flags);
        [DllImport(LIB)] private static extern void hb_subset_input_keep_everything(IntPtr input);
        [DllImport(LIB)] private static extern IntPtr hb_subset_plan_create_or_fail(IntPtr face, IntPtr input);
        [DllImport(LIB)] private static extern IntPtr hb_subset_plan_old_to_new_glyph_mapping(IntPtr plan);
        [DllImport(LIB)] private static extern IntPtr hb_subset_plan_execute_or_fail(IntPtr plan);
        [DllImport(LIB)] private static extern void hb_subset_plan_destroy(IntPtr plan);
        [DllImport(LIB)] private static extern uint hb_map_get(IntPtr map, uint key);
        [DllImport(LIB)] private static extern void hb_set_add(IntPtr set, uint codePoint);
        [DllImport(LIB)] private static extern void hb_set_clear(IntPtr set);
        [DllImport(LIB)] private static extern void hb_set_invert(IntPtr set);

        [DllImport(LIB)] private static extern IntPtr hb_font_create(IntPtr face);
        [DllImport(LIB)] private static extern void hb_font_destroy(IntPtr font);
        [DllImport(LIB)] private static extern int hb_font_get_glyph_h_advance(IntPtr font, uint glyph);
        [DllImport(LIB)] private static extern int hb_font_get_glyph_name(IntPtr font, uint glyph, byte[] name, uint size);
        [DllImport(LIB)] private static extern int hb_font_get_nominal_glyph(IntPtr font, uint unicode, out uint glyph);
        [DllImport(LIB)] private static extern void hb_font_draw_glyph(IntPtr font, uint glyph, IntPtr funcs, IntPtr data);
        [DllImport(LIB)] private static extern IntPtr hb_draw_funcs_create();
        [DllImport(LIB)] private static extern void hb_draw_funcs_destroy(IntPtr funcs);
        [DllImport(LIB)] private static extern unsafe void hb_draw_funcs_set_move_to_func(IntPtr funcs,
            delegate* unmanaged<IntPtr, IntPtr, IntPtr, float, float, IntPtr, void> func, IntPtr userData, IntPtr destroy);
        [DllImport(LIB)] private static extern unsafe void hb_draw_funcs_set_line_to_func(IntPtr funcs,
            delegate* unmanaged<IntPtr, IntPtr, IntPtr, float, float, IntPtr, void> func, IntPtr userData, IntPtr destroy);
        [DllImport(LIB)] private static extern unsafe void hb_draw_funcs_set_quadratic_to_func(IntPtr funcs,
            delegate* unmanaged<IntPtr, IntPtr, IntPtr, float, float, float, float, IntPtr, void> func, IntPtr userData, IntPtr destroy);
        [DllImport(LIB)] private static extern unsafe void hb_draw_funcs_set_cubic_to_func(IntPtr funcs,
            delegate* unmanaged<IntPtr, IntPtr, IntPtr, float, float, float, float, float, float, IntPtr, void> func, IntPtr userData, IntPtr destroy);
        [DllImport(LIB)] private static extern IntPtr hb_set_create();
        [DllImport(LIB)] private static extern void hb_set_destroy(IntPtr set);
        [DllImport(LIB)] private static extern int hb_set_next(IntPtr set, ref uint codePoint);
        [DllImport(LIB)] private static extern void hb_face_collect_unicodes(IntPtr face, IntPtr set);

        internal static IntPtr createFace(SortedDictionary<string, byte[]> tables)
        {
            byte[] sfnt = OTSubset.writeSfnt(tables);
            IntPtr blob = hb_blob_create(sfnt, (uint)sfnt.Length, 0, IntPtr.Zero, IntPtr.Zero);
            IntPtr face = hb_face_create(blob, 0);
            hb_blob_destroy(blob);
            return face;
        }

        // subsets the font to the code points (or, keeping everything, drops its hints) and replaces its tables
        internal static bool subset(LF_FONT lfFont, List<UInt32> codePoints, bool retainGids, bool removeHints)
        {
            IntPtr face = createFace(lfFont.tables);
            IntPtr input = hb_subset_input_create_or_fail();
            if (removeHints)
            {
                hb_subset_input_keep_everything(input);
                hb_subset_input_set_flags(input, hb_subset_input_get_flags(input) | FLAGS_NO_HINTING);
            }
            else
            {
                IntPtr unicodes = hb_subset_input_set(input, SETS_UNICODE);
                foreach (UInt32 codePoint in codePoints)
                {
                    hb_set_add(unicodes, codePoint);
                }
                if (retainGids)
                {
                    // the last glyph keeps the glyph count
                    hb_set_add(hb_subset_input_set(input, SETS_GLYPH_INDEX), hb_face_get_glyph_count(face) - 1);
                }
                hb_set_clear(hb_subset_input_set(input, SETS_DROP_TABLE_TAG));
                for (int set = SETS_NAME_ID; set <= SETS_LAYOUT_SCRIPT_TAG; set++)
                {
                    hb_set_clear(hb_subset_input_set(input, set));
                    hb_set_invert(hb_subset_input_set(input, set));
                }
                hb_subset_input_set_flags(input, FLAGS_KEEP | (retainGids ? FLAGS_RETAIN_GIDS : 0));
            }

            IntPtr plan = hb_subset_plan_create_or_fail(face, input);
            IntPtr result = (plan == IntPtr.Zero) ? IntPtr.Zero : hb_subset_plan_execute_or_fail(plan);
            if (result != IntPtr.Zero)
            {
                uint[] oldToNew = new uint[hb_face_get_glyph_count(face)];
                IntPtr map = hb_subset_plan_old_to_new_glyph_mapping(plan);
                for (uint gid = 0; gid < oldToNew.Length; gid++)
                {
                    oldToNew[gid] = hb_map_get(map, gid);
                }

                IntPtr blob = hb_face_reference_blob(result);
                uint length;
                IntPtr data = hb_blob_get_data(blob, out length);
                byte[] sfnt = new byte[length];
                Marshal.Copy(data, sfnt, 0, (int)length);
                hb_blob_destroy(blob);
                hb_face_destroy(result);

                SortedDictionary<string, byte[]> tables = OTSubset.readSfnt(sfnt);
                byte[] table;
                if (lfFont.tables.TryGetValue("kern", out table))
                {
                    tables["kern"] = remapKern(table, oldToNew);
                }
                if (lfFont.tables.TryGetValue("LTSH", out table))
                {
                    tables["LTSH"] = remapLTSH(table, oldToNew, OTSubset.u16(tables["maxp"], 4));
                }
                lfFont.tables = tables;
            }
            hb_subset_plan_destroy(plan);
            hb_subset_input_destroy(input);
            hb_face_destroy(face);
            return result != IntPtr.Zero;
        }

        // kern (version 0): format 0 pairs whose glyphs both survive, renumbered and sorted; other subtables as they are
        private static byte[] remapKern(byte[] kern, uint[] oldToNew)
        {
            MemoryStream stream = new MemoryStream();
            int count = OTSubset.u16(kern, 2);
            OTSubset.w16(stream, 0);
            OTSubset.w16(stream, count);
            int offset = 4;
            for (int i = 0; i < count; i++)
            {
                int length = OTSubset.u16(kern, offset + 2);
                int coverage = OTSubset.u16(kern, offset + 4);
                if ((coverage >> 8) != 0)
                {
                    stream.Write(kern, offset, length);
                    offset += length;
                    continue;
                }
                int numPairs = OTSubset.u16(kern, offset + 6);
                SortedDictionary<uint, int> pairs = new SortedDictionary<uint, int>();
                for (int p = 0; p < numPairs; p++)
                {
                    int pair = offset + 14 + 6 * p;
                    uint left = oldToNew[OTSubset.u16(kern, pair)];
                    uint right = oldToNew[OTSubset.u16(kern, pair + 2)];
                    if ((left != uint.MaxValue) && (right != uint.MaxValue))
                    {
                        pairs[(left << 16) | right] = OTSubset.u16(kern, pair + 4);
                    }
                }
                OTSubset.w16(stream, OTSubset.u16(kern, offset));
                OTSubset.w16(stream, 14 + 6 * pairs.Count);
                OTSubset.w16(stream, coverage);
                OTSubset.writeSearchHeader(stream, pairs.Count, 6);
                foreach (KeyValuePair<uint, int> pair in pairs)
                {
                    OTSubset.w32(stream, pair.Key);
                    OTSubset.w16(stream, pair.Value);
                }
                offset += 14 + 6 * numPairs;
            }
            return stream.ToArray();
        }

        // LTSH: one yPel byte per new glyph
        private static byte[] remapLTSH(byte[] ltsh, uint[] oldToNew, int numGlyphs)
        {
            byte[] result = new byte[4 + numGlyphs];
            OTSubset.set16(result, 2, numGlyphs);
            for (int gid = 0; gid < Math.Min(oldToNew.Length, ltsh.Length - 4); gid++)
            {
                if (oldToNew[gid] < numGlyphs)
                {
                    result[4 + oldToNew[gid]] = ltsh[4 + gid];
                }
            }
            return result;
        }

        // the outlines (contours of segments: a move point {x, y}, then lines {x, y}, quadratics {cx, cy, x, y}
        // and cubics {c1x, c1y, c2x, c2y, x, y} in font units), advances, names and cmap of every glyph
        internal static unsafe LF_GLYPHS readGlyphs(SortedDictionary<string, byte[]> tables)
        {
            IntPtr face = createFace(tables);
            IntPtr font = hb_font_create(face);
            IntPtr funcs = hb_draw_funcs_create();
            hb_draw_funcs_set_move_to_func(funcs, &moveTo, IntPtr.Zero, IntPtr.Zero);
            hb_draw_funcs_set_line_to_func(funcs, &lineTo, IntPtr.Zero, IntPtr.Zero);
            hb_draw_funcs_set_quadratic_to_func(funcs, &quadraticTo, IntPtr.Zero, IntPtr.Zero);
            hb_draw_funcs_set_cubic_to_func(funcs, &cubicTo, IntPtr.Zero, IntPtr.Zero);

            int count = (int)hb_face_get_glyph_count(face);
            LF_GLYPHS glyphs = new LF_GLYPHS();
            glyphs.outlines = new List<List<float[]>>[count];
            glyphs.advances = new int[count];
            glyphs.names = new string[count];
            byte[] name = new byte[256];
            for (uint gid = 0; gid < count; gid++)
            {
                glyphs.outlines[gid] = new List<List<float[]>>();
                GCHandle outline = GCHandle.Alloc(glyphs.outlines[gid]);
                hb_font_draw_glyph(font, gid, funcs, GCHandle.ToIntPtr(outline));
                outline.Free();
                glyphs.advances[gid] = hb_font_get_glyph_h_advance(font, gid);
                Array.Clear(name);
                glyphs.names[gid] = (hb_font_get_glyph_name(font, gid, name, (uint)name.Length) != 0) ?
                    System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)) : "glyph" + gid;
            }

            IntPtr unicodes = hb_set_create();
            hb_face_collect_unicodes(face, unicodes);
            uint codePoint = uint.MaxValue;
            while (hb_set_next(unicodes, ref codePoint) != 0)
            {
                uint glyph;
                hb_font_get_nominal_glyph(font, codePoint, out glyph);
                glyphs.cmap[(int)codePoint] = (int)glyph;
            }
            hb_set_destroy(unicodes);
            hb_draw_funcs_destroy(funcs);
            hb_font_destroy(font);
            hb_face_destroy(face);
            return glyphs;
        }

        private static void addSegment(IntPtr data, params float[] segment)
        {
            List<List<float[]>> outline = (List<List<float[]>>)GCHandle.FromIntPtr(data).Target;
            outline[outline.Count - 1].Add(segment);
        }

        [UnmanagedCallersOnly]
        private static void moveTo(IntPtr funcs, IntPtr data, IntPtr state, float x, float y, IntPtr userData)
        {
            ((List<List<float[]>>)GCHandle.FromIntPtr(data).Target).Add(new List<float[]>());
            addSegment(data, x, y);
        }

        [UnmanagedCallersOnly]
        private static void lineTo(IntPtr funcs, IntPtr data, IntPtr state, float x, float y, IntPtr userData)
        {
            addSegment(data, x, y);
        }

        [UnmanagedCallersOnly]
        private static void quadraticTo(IntPtr funcs, IntPtr data, IntPtr state, float cx, float cy, float x, float y, IntPtr userData)
        {
            addSegment(data, cx, cy, x, y);
        }

        [UnmanagedCallersOnly]
        private static void cubicTo(IntPtr funcs, IntPtr data, IntPtr state, float c1x, float c1y, float c2x, float c2y,
            float x, float y, IntPtr userData)
        {
            addSegment(data, c1x, c1y, c2x, c2y, x, y);
        }
    }

    // the glyphs of a font as HarfBuzz reads them
    internal class LF_GLYPHS
    {
        public List<List<float[]>>[] outlines;
        public int[] advances;
        public string[] names;
        public SortedDictionary<int, int> cmap = new SortedDictionary<int, int>();
    }
}
