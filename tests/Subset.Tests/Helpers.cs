/*
 * runs the built subset program in a fresh temporary folder and parses the binary font tables it
 * writes. newFolder and run start the process; subset and hello wrap them with the common "-i … -o
 * out/a -g Hello" arguments and assert a zero exit code; tables, u16, u32, numGlyphs and cmap read
 * big-endian sfnt structures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Subset.Tests
{
    // runs the built subset program as a user does, in a folder of its own, and reads what it wrote
    public static class Helpers
    {
        /// <summary>
        /// absolute system paths, so these fonts must be installed where the tests run
        /// </summary>
        public const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        public const string FreeSans = "/usr/share/fonts/opentype/freefont/FreeSans.otf";

        public static string newFolder()
        {
            // "N" formats the Guid as 32 hex digits, giving each call its own folder; out is
            // created because outputs are written under out/
            string folder = Path.Combine(Path.GetTempPath(), "subset-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "out"));
            return folder;
        }

        public static int run(string folder, out string output, params string[] args)
        {
            // the program is expected next to the test assembly
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "subset"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // relative paths such as out/a and meta.xml resolve inside the folder
            start.WorkingDirectory = folder;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // reading all of stdout before waiting keeps a full pipe from blocking the child;
                // stderr is not captured
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // runs subset in a new folder, asserts success and gives the folder
        public static string subset(params string[] args)
        {
            string folder = newFolder();
            string output;
            int exitCode = run(folder, out output, args);
            // the program's output becomes the failure message
            Xunit.Assert.True(exitCode == 0, output);
            return folder;
        }

        // subsets input to "Hello" with the options into out/a, and gives the folder
        public static string hello(string input, params string[] options)
        {
            return subset(new string[] { "-i", input, "-o", "out/a", "-g", "Hello" }.Concat(options).ToArray());
        }

        public static Dictionary<string, byte[]> helloTables(string extension, string input, params string[] options)
        {
            return tables(Path.Combine(hello(input, options), "out/a" + extension));
        }

        public static int u16(byte[] data, int offset)
        {
            // big-endian, as sfnt data is stored
            return (data[offset] << 8) | data[offset + 1];
        }

        public static long u32(byte[] data, int offset)
        {
            // long keeps values of 2^31 or more positive, so 0x80000000 stays 2147483648
            return ((long)u16(data, offset) << 16) | (long)u16(data, offset + 2);
        }

        public static Dictionary<string, byte[]> tables(byte[] sfnt, int start = 0)
        {
            Dictionary<string, byte[]> tables = new Dictionary<string, byte[]>();
            // numTables is at offset 4, and the 16-byte table records start at 12
            for (int i = 0; i < u16(sfnt, start + 4); i++)
            {
                int entry = start + 12 + 16 * i;
                byte[] table = new byte[u32(sfnt, entry + 12)];
                // each record's offset (at +8) is added to start, and its length (at +12) sizes
                // the copy
                Array.Copy(sfnt, start + u32(sfnt, entry + 8), table, 0, table.Length);
                // a repeated tag keeps the last record's data
                tables[Encoding.ASCII.GetString(sfnt, entry, 4)] = table;
            }
            return tables;
        }

        public static Dictionary<string, byte[]> tables(string path)
        {
            return tables(File.ReadAllBytes(path));
        }

        public static int numGlyphs(Dictionary<string, byte[]> tables)
        {
            return u16(tables["maxp"], 4);
        }

        // the code points that the Windows Unicode cmap subtable (format 4) maps
        public static string cmap(Dictionary<string, byte[]> tables)
        {
            byte[] cmap = tables["cmap"];
            for (int i = 0; i < u16(cmap, 2); i++)
            {
                int subtable = (int)u32(cmap, 8 + 8 * i);
                // any platform 3 encoding with format 4 qualifies, and the first matching subtable
                // wins
                if ((u16(cmap, 4 + 8 * i) == 3) && (u16(cmap, subtable) == 4))
                {
                    StringBuilder text = new StringBuilder();
                    // the header stores segCount times 2
                    int segments = u16(cmap, subtable + 6) / 2;
                    for (int s = 0; s < segments; s++)
                    {
                        int end = u16(cmap, subtable + 14 + 2 * s);
                        // endCode starts at +14; startCode follows it after a 2-byte pad
                        int begin = u16(cmap, subtable + 16 + 2 * segments + 2 * s);
                        // stopping at 0xFFFF keeps the final sentinel segment out, so the result
                        // comes in segment order, which is ascending code point order
                        for (int c = begin; c <= end && c != 0xFFFF; c++)
                        {
                            text.Append((char)c);
                        }
                    }
                    return text.ToString();
                }
            }
            // null when no such subtable exists
            return null;
        }
    }
}
