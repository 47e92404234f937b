/*
 * Tests ToData.SlcToData end to end. Each test writes a small binary SLC file into its own
 * temporary folder, converts it, and parses the .qdt text into per-layer blocks of row runs, which
 * are compared with runs worked out from the part's geometry. WriteSlc, Layers and the square
 * builders make the input, while Blocks, Row, Mirrored and HoleRow build or read the expected
 * output. The tests also check the returned status codes, ToData.ConvertStatus, progress from
 * Result("1"), stopping through Result("0"), and that rejected input leaves no .qdt file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ToDataDll;
using Xunit;

namespace ToDataDll.Tests
{
    /// <summary>
    /// ToData keeps its state in static members, so all tests stay in this one class and xunit
    /// runs them one after another.
    /// </summary>
    public class ToDataTests : IDisposable
    {
        // Millimetres are scaled by 20; X gets +2000 and Y +4000 (ToData.ConvertToData). The
        // full-size image is 4000 pixels wide, the 1/10-size one 400 (DataThread.ToImageData).
        const int Scale = 20, XOffset = 2000, YOffset = 4000, FullWidth = 4000, Ylength = 8000;
        /// <summary>
        /// X, Y and Z ranges in mm that enclose the ±5 mm squares used by most tests.
        /// </summary>
        const string Extents = "-5,5 -5,5 0,1";

        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "todata-" + Guid.NewGuid().ToString("N"));

        public ToDataTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// The recursive delete also removes the SLC and .qdt files a test leaves behind.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Writes an SLC file: the text header with its extents, 256 reserved bytes, one sampling
        /// table entry, each layer's boundaries (x,y pairs in mm) and the end record.
        /// </summary>
        string WriteSlc(string extents, float thickness, IList<float[][]> layers)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // The header text ends with CR, LF and the 0x1A byte, as an SLC header does.
            w.Write(Encoding.ASCII.GetBytes("-SLCVER 2.0 -UNIT MM -EXTENTS " + extents + " \r\n\x1a"));
            w.Write(new byte[256]);
            // The sampling table has a single entry.
            w.Write((byte)1);
            // Its four floats are the minimum Z level, the layer thickness, the line width
            // compensation and a reserved value.
            w.Write(0f); w.Write(thickness); w.Write(0.1f); w.Write(0f);
            for (int n = 0; n < layers.Count; n++)
            {
                // Layer n sits at Z = thickness × (n + 1), so with 0.05 mm the first layer is at
                // 0.05 mm.
                w.Write(thickness * (n + 1));
                w.Write(layers[n].Length);
                foreach (float[] boundary in layers[n])
                {
                    // The vertex count is half the float count, because each vertex is an x,y
                    // pair; the following 0 is the gap count.
                    w.Write(boundary.Length / 2);
                    w.Write(0);
                    foreach (float v in boundary) w.Write(v);
                }
            }
            // The end record is a Z value followed by 0xFFFFFFFF in place of a boundary count.
            w.Write(thickness * (layers.Count + 1));
            w.Write(0xFFFFFFFF);
            // Every call writes the same file name, so a later call in one test overwrites the
            // earlier file.
            string path = Path.Combine(dir, "part.slc");
            File.WriteAllBytes(path, stream.ToArray());
            return path;
        }

        /// <summary>
        /// Every layer shares the same boundary arrays.
        /// </summary>
        static float[][][] Layers(int count, params float[][] boundaries)
        {
            return Enumerable.Repeat(boundaries, count).ToArray();
        }

        // Closed squares centred on the origin.
        static float[] CounterClockwiseSquare(float h) { return new[] { -h, -h, h, -h, h, h, -h, h, -h, -h }; }
        /// <summary>
        /// The opposite winding to CounterClockwiseSquare, used as a hole inside an outer square.
        /// </summary>
        static float[] ClockwiseSquare(float h) { return new[] { -h, -h, -h, h, h, h, h, -h, -h, -h }; }

        /// <summary>One layer block of a .qdt file: per row number, that row's runs as "count,colour".</summary>
        class Block
        {
            public int No;
            /// <summary>
            /// Small holds the 1/10-size image rows and Full holds the full-size rows.
            /// </summary>
            public Dictionary<int, List<string>> Small = new Dictionary<int, List<string>>();
            public Dictionary<int, List<string>> Full = new Dictionary<int, List<string>>();
        }

        /// <summary>
        /// Skips the header line and stops at "FD", so the trailing layer count is ignored. A null
        /// section means the next line is a layer number. That number opens a block whose
        /// small-image rows run until "FB", whose full-image rows run until "FC".
        /// </summary>
        static List<Block> Blocks(string[] lines)
        {
            var blocks = new List<Block>();
            Dictionary<int, List<string>> section = null;
            foreach (string line in lines.Skip(1).TakeWhile(l => l != "FD"))
            {
                if (section == null)
                {
                    blocks.Add(new Block { No = int.Parse(line) });
                    section = blocks.Last().Small;
                }
                else if (line == "FB") section = blocks.Last().Full;
                else if (line == "FC") section = null;
                else
                {
                    // A run line is "row,count,colour"; for example "4001,1900,0" adds "1900,0"
                    // under row 4001.
                    string[] f = line.Split(',');
                    int row = int.Parse(f[0]);
                    // A row can hold several runs, so they are appended in file order.
                    if (!section.ContainsKey(row)) section[row] = new List<string>();
                    section[row].Add(f[1] + "," + f[2]);
                }
            }
            return blocks;
        }

        static string Row(Dictionary<int, List<string>> section, int row)
        {
            // A row with no runs gives "", so a comparison with "" checks that the row is empty.
            return section.ContainsKey(row) ? string.Join(" ", section[row]) : "";
        }

        static string Mirrored(string runs)
        {
            // Reversing the run order of a row gives the runs of that row flipped left to right.
            return string.Join(" ", runs.Split(' ').Reverse());
        }

        // A row through a filled square with a hole: black, white, black hole, white, black.
        static string HoleRow(int width, int left, int outer, int hole)
        {
            // Each filled band is half of what remains once the hole is taken out. With outer 201
            // and hole 81, side is 60, and at width 4000 and left 1900 the row becomes "1900,0
            // 60,1 81,0 60,1 1899,0".
            int side = (outer - hole) / 2;
            return string.Join(" ", left + ",0", side + ",1", hole + ",0", side + ",1", (width - left - outer) + ",0");
        }

        string ConvertSquareWithHole(int inLayers)
        {
            string src = WriteSlc(Extents, 0.05f, Layers(12, CounterClockwiseSquare(5), ClockwiseSquare(2)));
            // Passes 50 µm to match the 0.05 mm slices, with rotate 0; inLayers is the layer count
            // SlcToData is told to expect.
            return ToData.SlcToData(src, dir, "part", Ylength, 50, inLayers, 0);
        }

        string[] Output(string name = "part")
        {
            return File.ReadAllLines(Path.Combine(dir, name + ".qdt"));
        }

        [Fact]
        public void ConvertsEachLayerIntoRunsOfBothImages()
        {
            // Success returns "200", and ConvertStatus keeps the same code afterwards.
            Assert.Equal("200", ConvertSquareWithHole(12));
            Assert.Equal("200", ToData.ConvertStatus);

            string[] lines = Output();
            // The header carries the thickness in µm, the 4000-pixel width and Ylength.
            Assert.Equal("CaltaFen,50,4000," + Ylength + ",2,019,0,FA", lines[0]);
            // The file ends with the "FD" marker followed by the layer count.
            Assert.Equal(new[] { "FD", "12" }, lines.Skip(lines.Length - 2));
            List<Block> blocks = Blocks(lines);
            Assert.Equal(Enumerable.Range(1, 12), blocks.Select(b => b.No));

            // Edge pixels are filled on both sides, so a 10 mm square is 10 * 20 + 1 pixels wide.
            int left = XOffset - 5 * Scale;
            // left is 2000 − 100 = 1900; the outer square is 201 pixels and the hole 81.
            string full = HoleRow(FullWidth, left, 10 * Scale + 1, 4 * Scale + 1);
            // The 1/10 image gives "190,0 6,1 9,0 6,1 189,0", which adds up to 400.
            string small = HoleRow(FullWidth / 10, left / 10, 10 * Scale / 10 + 1, 4 * Scale / 10 + 1);
            foreach (Block b in blocks)
            {
                // Drawn row YOffset is written as row YOffset + 1; an even layer is turned upside
                // down, which puts it at row Ylength - YOffset.
                int fullRow = b.No % 2 == 1 ? YOffset + 1 : Ylength - YOffset;
                // Odd layers are expected at row 4001 and even layers at row 4000.
                Assert.Equal(full, Row(b.Full, fullRow));
                // The 1/10 image is expected at row 401 in every layer, whether odd or even.
                Assert.Equal(small, Row(b.Small, YOffset / 10 + 1));
            }

            // Converting again to the same name replaces the file instead of adding to it.
            Assert.Equal("200", ConvertSquareWithHole(12));
            // A second run with the same name must give exactly the same lines.
            Assert.Equal(lines, Output());
        }

        [Fact]
        public void ResultOneReportsLayersReadAgainstTheExpectedCount()
        {
            Assert.Equal("200", ConvertSquareWithHole(24));
            // 12 layers read out of 24 expected gives 50.
            Assert.Equal(12m * 100 / 24, decimal.Parse(ToData.Result("1")));
        }

        [Fact]
        public async Task ResultZeroStopsARunningConversion()
        {
            // 100 layers make the run long enough to be stopped partway through.
            string src = WriteSlc(Extents, 0.05f, Layers(100, CounterClockwiseSquare(5)));
            // The status is static and shared, so it is reset to keep a "201" left by an earlier
            // test from ending the wait too early.
            ToData.ConvertStatus = "0";
            Task<string> run = Task.Run(() => ToData.SlcToData(src, dir, "part", Ylength, 50, 100, 0));
            var clock = Stopwatch.StartNew();
            // The wait ends once the conversion reports "201", or after 60 seconds.
            while (ToData.ConvertStatus != "201" && clock.Elapsed.TotalSeconds < 60)
                Thread.Sleep(1);

            // Stopping a running conversion answers "220", and SlcToData then returns "311".
            Assert.Equal("220", ToData.Result("0"));
            Assert.Equal("311", await run);
            // Output() throws if the file is missing, so this also checks that the partial file
            // exists without its "FD" end marker.
            Assert.DoesNotContain("FD", Output());
        }

        [Theory]
        [InlineData("101", "", "dst", "part", 50, 0)]
        [InlineData("102", "missing.slc", "dst", "part", 50, 0)]
        [InlineData("103", "part.slc", "", "part", 50, 0)]
        [InlineData("104", "part.slc", "dst", "", 50, 0)]
        [InlineData("112", "part.slc", "dst", "part", 52, 0)]
        [InlineData("113", "part.slc", "dst", "part", 50, 2)]
        public void RejectsBadArguments(string code, string src, string dst, string name, int thick, int rotate)
        {
            // A valid part.slc is always present, so only the chosen argument can cause the
            // rejection.
            WriteSlc(Extents, 0.05f, Layers(1, CounterClockwiseSquare(5)));
            // An empty source stays empty; "missing.slc" becomes a path to a file that was never
            // written.
            if (src != "") src = Path.Combine(dir, src);
            // Any non-empty destination becomes the temporary folder, and "" stays empty.
            if (dst != "") dst = dir;

            Assert.Equal(code, ToData.SlcToData(src, dst, name, Ylength, thick, 1, rotate));
            Assert.Equal(code, ToData.ConvertStatus);
            // A rejected call must not create any .qdt file.
            Assert.Empty(Directory.GetFiles(dir, "*.qdt"));
        }

        [Theory]
        [InlineData("301", "-100.05,100 -5,5 0,1", Ylength)]
        [InlineData("302", Extents, 10 * Scale - 1)]
        [InlineData("310", null, Ylength)]
        public void RejectsPartsTooLargeAndFilesThatAreNotSlc(string code, string extents, int ylength)
        {
            // A null extents value selects a plain text file in place of the SLC file.
            string src = Path.Combine(dir, "part.slc");
            if (extents == null) File.WriteAllText(src, "not a slice file");
            else WriteSlc(extents, 0.05f, Layers(1, CounterClockwiseSquare(5)));

            // For "301" the X range is 200.05 mm, which is 4001 pixels at 20 per mm, wider than
            // the 4000-pixel image. For "302" a Ylength of 199 is shorter than the part's 200
            // pixels.
            Assert.Equal(code, ToData.SlcToData(src, dir, "part", ylength, 50, 1, 0));
            Assert.Empty(Directory.GetFiles(dir, "*.qdt"));
        }

        [Fact]
        public void RotateMirrorsAndEvenLayersAreTurned()
        {
            // An L: a foot along the bottom and an upright on the left, counter-clockwise.
            float[] l = { -5, -5, 5, -5, 5, -1, -1, -1, -1, 5, -5, 5, -5, -5 };
            string src = WriteSlc(Extents, 0.05f, Layers(2, l));
            // Both runs use the same input and write to different names; the only difference is
            // rotate 0 or 1.
            Assert.Equal("200", ToData.SlcToData(src, dir, "plain", Ylength, 50, 2, 0));
            Assert.Equal("200", ToData.SlcToData(src, dir, "mirror", Ylength, 50, 2, 1));
            List<Block> plain = Blocks(Output("plain")), mirror = Blocks(Output("mirror"));

            // Odd row r holds drawn row r - 1; even row r holds drawn row Ylength - r. Both
            // sections hold the rows between the Y extents.
            int asymmetric = 0;
            // Rows 3901 to 4099 cross the L.
            for (int row = YOffset - 5 * Scale + 1; row < YOffset + 5 * Scale; row++)
            {
                string odd = Row(plain[0].Full, row);
                // For example, row 3901 pairs with row 4100.
                int turned = Ylength + 1 - row;
                // Rotate 1 is expected to mirror each row in place.
                Assert.Equal(Mirrored(odd), Row(mirror[0].Full, row));
                // The even layer holds the odd layer's rows turned upside down.
                Assert.Equal(odd, Row(plain[1].Full, turned));
                Assert.Equal(Mirrored(odd), Row(mirror[1].Full, turned));
                if (odd != Mirrored(odd)) asymmetric++;
            }
            // All 199 rows must be asymmetric, so none of the mirror checks above can pass
            // trivially.
            Assert.Equal(10 * Scale - 1, asymmetric);
        }

        [Fact]
        public void BoundariesOfThreeOrFewerVerticesAreNotDrawn()
        {
            // Three vertices that do not return to the start.
            float[] open = { -5, -5, 5, -5, 0, 5 };
            // Repeating the first vertex closes the triangle with four vertices.
            float[] closed = open.Concat(new float[] { -5, -5 }).ToArray();
            // Layer 1 holds the open triangle and layer 2 the closed one.
            string src = WriteSlc(Extents, 0.05f, new[] { new[] { open }, new[] { closed } });
            Assert.Equal("200", ToData.SlcToData(src, dir, "part", Ylength, 50, 2, 0));

            List<Block> blocks = Blocks(Output());
            // A layer with nothing drawn writes no runs in either section.
            Assert.Empty(blocks[0].Small);
            Assert.Empty(blocks[0].Full);
            Assert.NotEmpty(blocks[1].Small);
            Assert.NotEmpty(blocks[1].Full);
        }
    }
}
