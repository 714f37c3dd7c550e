// OTSubset, the replacement for LibFont: conversion of the outlines between TrueType (glyf) and CFF, and the post table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MTILibFont
{
    public partial class OTSubset
    {
        // TrueType to CFF: each quadratic as its exact cubic, in Type 2 charstrings
        private static void convertToCFF(SortedDictionary<string, byte[]> tables, LF_GLYPHS glyphs)
        {
            // Converts glyph outlines, read through HarfBuzz.readGlyphs into LF_GLYPHS, between
            // TrueType and CFF, and rewrites the post table; buildFont calls these methods on its
            // own copy of the table set. convertToCFF raises each quadratic to its exact cubic,
            // with control points two thirds of the way toward the quadratic's control point. It
            // encodes charstrings in 16.16 fixed point with relative coordinates and assembles a
            // CFF from the name, Top DICT, string, charset, CharStrings and Private parts, then
            // removes the TrueType-only tables and writes a version 0.5 maxp. convertToTrueType
            // halves each cubic recursively until a single quadratic stays within the tolerance,
            // writes simple glyphs with long loca offsets, sets head's loca format and builds a
            // version 1.0 maxp. setPostVersion keeps post's 28 bytes after the version and adds a
            // name list only for version 2.
            List<byte[]> charStrings = new List<byte[]>();
            List<byte[]> names = new List<byte[]>();
            MemoryStream charset = new MemoryStream();
            charset.WriteByte(0);
            for (int gid = 0; gid < glyphs.advances.Length; gid++)
            {
                MemoryStream charString = new MemoryStream();
                charStringNumber(charString, (long)glyphs.advances[gid] << 16);
                long[] current = new long[2];
                foreach (List<float[]> contour in glyphs.outlines[gid])
                {
                    float[] last = contour[0];
                    foreach (float[] segment in contour)
                    {
                        float[] points = segment;
                        if (segment.Length == 4)
                        {
                            points = new float[6];
                            for (int i = 0; i < 2; i++)
                            {
                                points[i] = last[last.Length - 2 + i] + 2f / 3f * (segment[i] - last[last.Length - 2 + i]);
                                points[2 + i] = segment[2 + i] + 2f / 3f * (segment[i] - segment[2 + i]);
                                points[4 + i] = segment[2 + i];
                            }
                        }
                        for (int i = 0; i < points.Length; i++)
                        {
                            long value = (long)Math.Round(points[i] * 65536.0);
                            charStringNumber(charString, value - current[i % 2]);
                            current[i % 2] = value;
                        }
                        charString.WriteByte((byte)((segment == contour[0]) ? 21 : (points.Length == 2) ? 5 : 8));
                        last = segment;
                    }
                }
                charString.WriteByte(14);
                charStrings.Add(charString.ToArray());
                if (gid > 0)
                {
                    names.Add(Encoding.ASCII.GetBytes(glyphs.names[gid]));
                    w16(charset, 390 + gid);
                }
            }

            byte[] nameIndex = cffIndex(new List<byte[]> { Encoding.ASCII.GetBytes(getName(tables, 6)) });
            byte[] stringIndex = cffIndex(names);
            byte[] charStringIndex = cffIndex(charStrings);
            byte[] privateDict = new byte[] { 139, 21 };
            int charsetOffset = 4 + nameIndex.Length + 55 + stringIndex.Length + 2; // the Top DICT INDEX: 11 bytes and a 44 byte DICT
            int charStringsOffset = charsetOffset + (int)charset.Length;
            MemoryStream topDict = new MemoryStream();
            foreach (long[] entry in new long[][] {
                new long[] { (Int16)u16(tables["head"], 36), (Int16)u16(tables["head"], 38), (Int16)u16(tables["head"], 40), (Int16)u16(tables["head"], 42), 5 },
                new long[] { charsetOffset, 15 },
                new long[] { charStringsOffset, 17 },
                new long[] { privateDict.Length, charStringsOffset + charStringIndex.Length, 18 } })
            {
                for (int i = 0; i < entry.Length - 1; i++)
                {
                    topDict.WriteByte(29);
                    w32(topDict, entry[i]);
                }
                topDict.WriteByte((byte)entry[entry.Length - 1]);
            }

            MemoryStream cff = new MemoryStream();
            cff.Write(new byte[] { 1, 0, 4, 4 });
            cff.Write(nameIndex);
            cff.Write(cffIndex(new List<byte[]> { topDict.ToArray() }));
            cff.Write(stringIndex);
            cff.Write(new byte[2]);
            charset.WriteTo(cff);
            cff.Write(charStringIndex);
            cff.Write(privateDict);

            foreach (string tableTag in new string[] { "glyf", "loca", "cvt ", "fpgm", "prep", "hdmx", "VDMX", "LTSH" })
            {
                tables.Remove(tableTag);
            }
            tables["CFF "] = cff.ToArray();
            byte[] maxp = slice(tables["maxp"], 0, 6);
            set32(maxp, 0, 0x00005000);
            tables["maxp"] = maxp;
        }

        // an INDEX with 4-byte offsets
        private static byte[] cffIndex(List<byte[]> items)
        {
            MemoryStream index = new MemoryStream();
            w16(index, items.Count);
            index.WriteByte(4);
            int offset = 1;
            w32(index, offset);
            foreach (byte[] item in items)
            {
                offset += item.Length;
                w32(index, offset);
            }
            foreach (byte[] item in items)
            {
                index.Write(item);
            }
            return index.ToArray();
        }

        // a charstring operand given in 16.16 fixed point
        private static void charStringNumber(Stream stream, long value)
        {
            int integer = (int)(value >> 16);
            if (((value & 0xFFFF) != 0) || (integer < -32768) || (integer > 32767))
            {
                stream.WriteByte(255);
                w32(stream, value);
            }
            else if (Math.Abs(integer) <= 107)
            {
                stream.WriteByte((byte)(integer + 139));
            }
            else if (Math.Abs(integer) <= 1131)
            {
                int magnitude = Math.Abs(integer) - 108;
                stream.WriteByte((byte)((magnitude >> 8) + ((integer > 0) ? 247 : 251)));
                stream.WriteByte((byte)magnitude);
            }
            else
            {
                stream.WriteByte(28);
                w16(stream, integer);
            }
        }

        // CFF to TrueType: each cubic as quadratics within the tolerance, simple glyphs without instructions, long loca
        private static void convertToTrueType(SortedDictionary<string, byte[]> tables, LF_GLYPHS glyphs, float tolerance)
        {
            MemoryStream glyf = new MemoryStream();
            MemoryStream loca = new MemoryStream();
            int maxPoints = 0;
            int maxContours = 0;
            for (int gid = 0; gid < glyphs.advances.Length; gid++)
            {
                w32(loca, glyf.Length);
                List<List<double[]>> contours = new List<List<double[]>>();
                foreach (List<float[]> contour in glyphs.outlines[gid])
                {
                    // points {x, y, on curve}
                    List<double[]> points = new List<double[]>();
                    double[] last = null;
                    foreach (float[] segment in contour)
                    {
                        double[] end = new double[] { segment[segment.Length - 2], segment[segment.Length - 1], 1 };
                        if (segment.Length == 4)
                        {
                            points.Add(new double[] { segment[0], segment[1], 0 });
                        }
                        else if (segment.Length == 6)
                        {
                            cubicToQuadratics(points, last, new double[] { segment[0], segment[1] }, new double[] { segment[2], segment[3] }, end, tolerance);
                            points.RemoveAt(points.Count - 1);
                        }
                        points.Add(end);
                        last = end;
                    }
                    if ((points.Count > 1) && (points[0][0] == last[0]) && (points[0][1] == last[1]))
                    {
                        points.RemoveAt(points.Count - 1);
                    }
                    contours.Add(points);
                }
                if (contours.Count == 0)
                {
                    continue;
                }

                MemoryStream flags = new MemoryStream();
                MemoryStream coordinates = new MemoryStream();
                MemoryStream endPoints = new MemoryStream();
                int[] min = new int[] { int.MaxValue, int.MaxValue };
                int[] max = new int[] { int.MinValue, int.MinValue };
                int count = 0;
                foreach (int axis in new int[] { 0, 1 })
                {
                    int previous = 0;
                    foreach (List<double[]> contour in contours)
                    {
                        foreach (double[] point in contour)
                        {
                            int value = (int)Math.Round(point[axis]);
                            w16(coordinates, value - previous);
                            previous = value;
                            min[axis] = Math.Min(min[axis], value);
                            max[axis] = Math.Max(max[axis], value);
                            if (axis == 0)
                            {
                                flags.WriteByte((byte)point[2]);
                                count++;
                            }
                        }
                        if (axis == 0)
                        {
                            w16(endPoints, count - 1);
                        }
                    }
                }
                maxPoints = Math.Max(maxPoints, count);
                maxContours = Math.Max(maxContours, contours.Count);
                foreach (int value in new int[] { contours.Count, min[0], min[1], max[0], max[1] })
                {
                    w16(glyf, value);
                }
                endPoints.WriteTo(glyf);
                w16(glyf, 0);
                flags.WriteTo(glyf);
                coordinates.WriteTo(glyf);
                glyf.Write(new byte[pad4((int)glyf.Length) - (int)glyf.Length]);
            }
            w32(loca, glyf.Length);

            tables.Remove("CFF ");
            tables.Remove("CFF2");
            tables.Remove("VORG");
            tables["glyf"] = glyf.ToArray();
            tables["loca"] = loca.ToArray();
            tables["head"] = (byte[])tables["head"].Clone();
            set16(tables["head"], 50, 1);
            byte[] maxp = new byte[32];
            set32(maxp, 0, 0x00010000);
            set16(maxp, 4, glyphs.advances.Length);
            set16(maxp, 6, maxPoints);
            set16(maxp, 8, maxContours);
            set16(maxp, 14, 2);
            tables["maxp"] = maxp;
        }

        // adds the off- and on-curve points of quadratics that stay within tolerance of the cubic p0 c1 c2 p3
        private static void cubicToQuadratics(List<double[]> points, double[] p0, double[] c1, double[] c2, double[] p3, double tolerance)
        {
            double ex = p3[0] - 3 * c2[0] + 3 * c1[0] - p0[0];
            double ey = p3[1] - 3 * c2[1] + 3 * c1[1] - p0[1];
            if (Math.Sqrt(3) / 36 * Math.Sqrt(ex * ex + ey * ey) <= tolerance)
            {
                points.Add(new double[] { (3 * (c1[0] + c2[0]) - p0[0] - p3[0]) / 4, (3 * (c1[1] + c2[1]) - p0[1] - p3[1]) / 4, 0 });
                points.Add(new double[] { p3[0], p3[1], 1 });
                return;
            }
            double[] m01 = middle(p0, c1);
            double[] m12 = middle(c1, c2);
            double[] m23 = middle(c2, p3);
            double[] m012 = middle(m01, m12);
            double[] m123 = middle(m12, m23);
            double[] split = middle(m012, m123);
            cubicToQuadratics(points, p0, m01, m012, split, tolerance);
            cubicToQuadratics(points, split, m123, m23, p3, tolerance);
        }

        private static double[] middle(double[] a, double[] b)
        {
            return new double[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2, 1 };
        }

        // post version 3 drops the glyph names, 2 keeps or writes them, 0 leaves the table as it is
        private static void setPostVersion(SortedDictionary<string, byte[]> tables, UInt32 version, LF_GLYPHS glyphs)
        {
            byte[] post;
            if ((version == 0) || !tables.TryGetValue("post", out post) || (u32(post, 0) == version))
            {
                return;
            }
            MemoryStream table = new MemoryStream();
            w32(table, version);
            table.Write(post, 4, 28);
            if (version == 0x00020000)
            {
                w16(table, glyphs.names.Length);
                for (int gid = 0; gid < glyphs.names.Length; gid++)
                {
                    w16(table, 258 + gid);
                }
                foreach (string name in glyphs.names)
                {
                    table.WriteByte((byte)name.Length);
                    table.Write(Encoding.ASCII.GetBytes(name));
                }
            }
            tables["post"] = table.ToArray();
        }
    }
}
