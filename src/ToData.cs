/*
 * Converts a binary slice file into a comma-separated .qdt text file and reports every outcome as
 * a numeric status string. SlcToData checks the arguments and calls ConvertToData, which loads the
 * whole source into memory, parses the header's extent text and four floats, then reads each
 * layer's boundaries and vertices into one of ten bucket tables picked by the layer number modulo
 * 10. After every tenth layer, and once for any leftover layers, DataThread.ToImageData tasks
 * process the buckets in parallel and WriteToFile appends their rows in layer order. Static
 * status, progress and stop fields link the converter to Result.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ToDataDll
{
    /// <summary>
    /// Every member is static, so the progress counters, the status code and the stop flag belong
    /// to the process rather than to a call. A second conversion started while one is running
    /// shares and overwrites them.
    /// </summary>
    public class ToData
    {
        /// <summary>
        /// Set only by Result("0") and cleared when ConvertToData starts, so a stop requested
        /// before a conversion begins is discarded. The converter tests it once per layer, right
        /// after reading that layer's header, and then returns 311.
        /// </summary>
        public static bool IsStop { get; set; }

        /// <summary>
        /// Number of layers read so far. It is reset to 0 before the layer loop and becomes 1 when
        /// the first layer header is read. It picks the bucket through Layer % 10 and is the
        /// numerator of Result's percentage.
        /// </summary>
        public static int Layer { get; set; }
        /// <summary>
        /// Total layer count as given by the caller to SlcToData, never taken from the file, so
        /// Result's percentage is only as accurate as that figure.
        /// </summary>
        public static int Layers { get; set; }
        /// <summary>
        /// Last status code as text. Codes set in this class: 0 at reset, 101 to 104 and 112 to 113
        /// for rejected arguments, 110 and 201 while starting, 200 when done, 301 and 302 for
        /// oversized extents, 303 when an image step reports it, 310 for any exception, 311 when
        /// stopped.
        /// </summary>
        public static string ConvertStatus { get; set; }

        /// <summary>
        /// 將SLC檔依規則轉換
        /// </summary>
        /// <param name="SrcFile"></param>
        /// <param name="DstPath"></param>
        /// <param name="FileName"></param>
        /// <param name="Ylength">Delta Y,入版Y方向的長度</param>
        /// <param name="inThick">單層厚度(單位um，需為5的倍數(1-60))</param>
        /// <param name="inLayers">階段數</param>
        /// <param name="Rotate">翻轉 0:不翻轉,1:翻轉</param>
        /// <returns></returns>
        public static string SlcToData(string SrcFile, string DstPath, string FileName, int Ylength, int inThick, int inLayers, int Rotate)
        {
            // Reset first so that a code from an earlier run does not survive. Each failed check
            // below overwrites it and returns the same string.
            ConvertStatus = "0";
            // Stored before any check, so Layers changes even when the call is rejected.
            Layers = inLayers;
            bool IsMirror = false;
            // Checks run in this order and stop at the first failure. An empty source path reports
            // 101 before the existence test. A null SrcFile is not equal to "" and reaches
            // File.Exists, which returns false for null, so it reports 102.
            if (SrcFile == "")
            {
                ConvertStatus = "101";
                return ConvertStatus;
            }
            else if (!File.Exists(SrcFile))
            {
                // Reported when the path is not empty but File.Exists finds no file at it.
                ConvertStatus = "102";
                return ConvertStatus;
            }
            else if (DstPath == "")
            {
                // Only an empty string is refused here. A folder that does not exist passes and
                // fails later when the output stream is opened, which ends the run as 310.
                ConvertStatus = "103";
                return ConvertStatus;
            }
            else if (FileName == "")
            {
                // The converter appends .qdt to this name inside DstPath.
                ConvertStatus = "104";
                return ConvertStatus;
            }
            else if(inThick%5 != 0)
            {
                // Only divisibility by 5 is tested, so values such as 0 or 65 also pass. The value
                // is then forwarded to ConvertToData.
                ConvertStatus = "112";
                return ConvertStatus;
            }
            else if(Rotate != 0 && Rotate != 1)
            {
                // Any Rotate other than 0 or 1, for example 2 or -1, is refused with 113.
                ConvertStatus = "113";
                return ConvertStatus;
            }
            else
            {
                // Maps Rotate onto the mirror flag that is passed through to every ToImageData
                // call. The check above guarantees that one of these two branches runs.
                if (Rotate == 0)
                {
                    IsMirror = false;
                }
                else if (Rotate == 1)
                {
                    IsMirror = true;
                }
                // Other threads polling ConvertStatus see 110 only briefly. ConvertToData replaces
                // it with 201 as it starts and then with its final code, which is also returned
                // here.
                ConvertStatus = "110";
                ConvertStatus = ConvertToData(SrcFile, DstPath, FileName, Ylength, inThick, IsMirror);
                return ConvertStatus;
            }
            
        }

        /// <summary>
        /// 轉換或ToImage產生結果回傳
        /// </summary>
        /// <param name="code">1:ToImage中 0:Stop驅動</param>
        /// <returns></returns>
        public static string Result(string code)
        {
            // Any code other than "0" or "1" returns "0" and changes nothing.
            string result = "0";
            if(code== "0")//強制停止
            {
                // The converter sees the flag at its next layer header, disposes the print tables,
                // closes the output and reports 311. The 220 reply only acknowledges the request.
                // A stop sent after the last layer header has been read has no effect.
                IsStop = true;
                result = "220";
            }
            else if(code== "1")//ToImage中
            {
                decimal per;
                try
                {
                    // Percentage of layers read: the ratio Layer/Layers is rounded to four decimal
                    // places and then scaled by 100, so at most two decimals remain. Example:
                    // Layer 25 and Layers 200 give 0.125, which is 12.5 percent. Decimal division
                    // keeps the exact ratio before rounding.
                    per = Math.Round((decimal)Layer / Layers, 4) * 100;
                }
                catch
                {
                    // A Layers value of 0 makes the decimal division throw DivideByZeroException,
                    // and this catch turns it into 0 percent.
                    per = 0;
                }
                
                // Formatted with the current culture, so the decimal separator depends on the
                // system settings.
                result = per.ToString();
            }
            return result;
        }

        /// <summary>
        /// 轉換程式
        /// </summary>
        /// <param name="SrcPath">來源檔</param>
        /// <param name="DstPath">轉換檔</param>
        /// <param name="FileName">檔名</param>
        /// <param name="Ylength">y長度</param>
        /// <param name="LayerThick">層厚</param>
        /// <param name="IsMirror">翻轉</param>
        /// <returns></returns>
        private static string ConvertToData(string SrcPath, string DstPath, string FileName, int Ylength, int LayerThick, bool IsMirror)
        {
            // Declared outside try so that finally can close the output on every exit, including
            // exceptions thrown after the file is opened. Both stay null on the early 301 and 302
            // returns, which happen before the file is created.
            FileStream FSW = null;
            StreamWriter StreamWriter = null;
            try
            {
                int ylen = Ylength;
                // Clears any stop left from an earlier run. A stop requested before this point is
                // lost.
                ToData.IsStop = false;
                ToData.ConvertStatus = "201";
                System.Diagnostics.Stopwatch SW = new System.Diagnostics.Stopwatch();
                SW.Start();
                // The whole source is loaded into fs_byte, and every later step indexes that array
                // directly. A read past its end throws IndexOutOfRangeException, which the outer
                // catch reports as 310. The input stream is closed before any parsing starts.
                FileStream fs_in = new FileStream(SrcPath, FileMode.Open, FileAccess.Read);
                BinaryReader BR = new BinaryReader(fs_in);
                long fs_size = fs_in.Length;
                byte[] fs_byte = new byte[fs_size];
                string hex = "";
                int index = 0;
                while (BR.BaseStream.Position < BR.BaseStream.Length)
                {
                    fs_in.Read(fs_byte, 0, fs_byte.Length);
                }
                fs_in.Close();
                //data-->rows,columns
                DataTable SampleT = new DataTable();
                SampleT.Columns.Add("TableSize", typeof(string));
                SampleT.Columns.Add("ZLevel", typeof(string));
                SampleT.Columns.Add("LThickness", typeof(string));
                SampleT.Columns.Add("LineWidth", typeof(string));
                SampleT.Columns.Add("XChange", typeof(string));
                SampleT.Columns.Add("YChange", typeof(string));
                SampleT.Columns.Add("XMin", typeof(string));
                SampleT.Columns.Add("XMax", typeof(string));
                SampleT.Columns.Add("YMin", typeof(string));//Y+
                SampleT.Columns.Add("YMax", typeof(string));//Y-
                SampleT.Columns.Add("YMin1", typeof(string));//Y-
                SampleT.Columns.Add("YMax1", typeof(string));//Y+
                SampleT.Columns.Add("PrintY", typeof(string));
                SampleT.Columns.Add("Reserved", typeof(string));

                // Gets one row per layer read, whether or not the layer is later written. Its row
                // count becomes the output file's last line.
                DataTable ContourSize = new DataTable();
                ContourSize.Columns.Add("No", typeof(string));
                ContourSize.Columns.Add("ZLayer", typeof(string));
                ContourSize.Columns.Add("Boundaries", typeof(string));
                ContourSize.Columns.Add("Vertices", typeof(string));
                ContourSize.Columns.Add("Gaps", typeof(string));//暫時佔位

                // Contour1 to Contour10 and ContourList1 to ContourList10 form ten buckets with
                // identical schemas. Bucket k receives the layer whose number modulo 10 is k, and
                // bucket 10 takes remainder 0. ContourList gets one row per vertex. Contour gets
                // one row per boundary, with its Start/End row span in ContourList and the vertex
                // with the largest X. Contour keeps coordinates as float, while ContourList keeps
                // them as round-trip text.
                DataTable Contour1 = new DataTable();
                Contour1.Columns.Add("Boundarie", typeof(string));
                Contour1.Columns.Add("Start", typeof(string));
                Contour1.Columns.Add("End", typeof(string));
                Contour1.Columns.Add("Order", typeof(string));
                Contour1.Columns.Add("XVertices", typeof(float));
                Contour1.Columns.Add("YVertices", typeof(float));
                DataTable ContourList1 = new DataTable();
                ContourList1.Columns.Add("No", typeof(string));
                ContourList1.Columns.Add("ZLayer", typeof(string));
                ContourList1.Columns.Add("Order", typeof(string));
                ContourList1.Columns.Add("XVertices", typeof(string));
                ContourList1.Columns.Add("YVertices", typeof(string));
                ContourList1.Columns.Add("Boundarie", typeof(string));


                // Bucket 2 receives layers 2, 12, 22 and so on. Each bucket below follows the same
                // pattern, shifted by one remainder.
                DataTable Contour2 = new DataTable();
                Contour2.Columns.Add("Boundarie", typeof(string));
                Contour2.Columns.Add("Start", typeof(string));
                Contour2.Columns.Add("End", typeof(string));
                Contour2.Columns.Add("Order", typeof(string));
                Contour2.Columns.Add("XVertices", typeof(float));
                Contour2.Columns.Add("YVertices", typeof(float));
                DataTable ContourList2 = new DataTable();
                ContourList2.Columns.Add("No", typeof(string));
                ContourList2.Columns.Add("ZLayer", typeof(string));
                ContourList2.Columns.Add("Order", typeof(string));
                ContourList2.Columns.Add("XVertices", typeof(string));
                ContourList2.Columns.Add("YVertices", typeof(string));
                ContourList2.Columns.Add("Boundarie", typeof(string));

                DataTable Contour3 = new DataTable();
                Contour3.Columns.Add("Boundarie", typeof(string));
                Contour3.Columns.Add("Start", typeof(string));
                Contour3.Columns.Add("End", typeof(string));
                Contour3.Columns.Add("Order", typeof(string));
                Contour3.Columns.Add("XVertices", typeof(float));
                Contour3.Columns.Add("YVertices", typeof(float));
                DataTable ContourList3 = new DataTable();
                ContourList3.Columns.Add("No", typeof(string));
                ContourList3.Columns.Add("ZLayer", typeof(string));
                ContourList3.Columns.Add("Order", typeof(string));
                ContourList3.Columns.Add("XVertices", typeof(string));
                ContourList3.Columns.Add("YVertices", typeof(string));
                ContourList3.Columns.Add("Boundarie", typeof(string));

                DataTable Contour4 = new DataTable();
                Contour4.Columns.Add("Boundarie", typeof(string));
                Contour4.Columns.Add("Start", typeof(string));
                Contour4.Columns.Add("End", typeof(string));
                Contour4.Columns.Add("Order", typeof(string));
                Contour4.Columns.Add("XVertices", typeof(float));
                Contour4.Columns.Add("YVertices", typeof(float));
                DataTable ContourList4 = new DataTable();
                ContourList4.Columns.Add("No", typeof(string));
                ContourList4.Columns.Add("ZLayer", typeof(string));
                ContourList4.Columns.Add("Order", typeof(string));
                ContourList4.Columns.Add("XVertices", typeof(string));
                ContourList4.Columns.Add("YVertices", typeof(string));
                ContourList4.Columns.Add("Boundarie", typeof(string));

                DataTable Contour5 = new DataTable();
                Contour5.Columns.Add("Boundarie", typeof(string));
                Contour5.Columns.Add("Start", typeof(string));
                Contour5.Columns.Add("End", typeof(string));
                Contour5.Columns.Add("Order", typeof(string));
                Contour5.Columns.Add("XVertices", typeof(float));
                Contour5.Columns.Add("YVertices", typeof(float));
                DataTable ContourList5 = new DataTable();
                ContourList5.Columns.Add("No", typeof(string));
                ContourList5.Columns.Add("ZLayer", typeof(string));
                ContourList5.Columns.Add("Order", typeof(string));
                ContourList5.Columns.Add("XVertices", typeof(string));
                ContourList5.Columns.Add("YVertices", typeof(string));
                ContourList5.Columns.Add("Boundarie", typeof(string));

                DataTable Contour6 = new DataTable();
                Contour6.Columns.Add("Boundarie", typeof(string));
                Contour6.Columns.Add("Start", typeof(string));
                Contour6.Columns.Add("End", typeof(string));
                Contour6.Columns.Add("Order", typeof(string));
                Contour6.Columns.Add("XVertices", typeof(float));
                Contour6.Columns.Add("YVertices", typeof(float));
                DataTable ContourList6 = new DataTable();
                ContourList6.Columns.Add("No", typeof(string));
                ContourList6.Columns.Add("ZLayer", typeof(string));
                ContourList6.Columns.Add("Order", typeof(string));
                ContourList6.Columns.Add("XVertices", typeof(string));
                ContourList6.Columns.Add("YVertices", typeof(string));
                ContourList6.Columns.Add("Boundarie", typeof(string));

                DataTable Contour7 = new DataTable();
                Contour7.Columns.Add("Boundarie", typeof(string));
                Contour7.Columns.Add("Start", typeof(string));
                Contour7.Columns.Add("End", typeof(string));
                Contour7.Columns.Add("Order", typeof(string));
                Contour7.Columns.Add("XVertices", typeof(float));
                Contour7.Columns.Add("YVertices", typeof(float));
                DataTable ContourList7 = new DataTable();
                ContourList7.Columns.Add("No", typeof(string));
                ContourList7.Columns.Add("ZLayer", typeof(string));
                ContourList7.Columns.Add("Order", typeof(string));
                ContourList7.Columns.Add("XVertices", typeof(string));
                ContourList7.Columns.Add("YVertices", typeof(string));
                ContourList7.Columns.Add("Boundarie", typeof(string));

                DataTable Contour8 = new DataTable();
                Contour8.Columns.Add("Boundarie", typeof(string));
                Contour8.Columns.Add("Start", typeof(string));
                Contour8.Columns.Add("End", typeof(string));
                Contour8.Columns.Add("Order", typeof(string));
                Contour8.Columns.Add("XVertices", typeof(float));
                Contour8.Columns.Add("YVertices", typeof(float));
                DataTable ContourList8 = new DataTable();
                ContourList8.Columns.Add("No", typeof(string));
                ContourList8.Columns.Add("ZLayer", typeof(string));
                ContourList8.Columns.Add("Order", typeof(string));
                ContourList8.Columns.Add("XVertices", typeof(string));
                ContourList8.Columns.Add("YVertices", typeof(string));
                ContourList8.Columns.Add("Boundarie", typeof(string));

                DataTable Contour9 = new DataTable();
                Contour9.Columns.Add("Boundarie", typeof(string));
                Contour9.Columns.Add("Start", typeof(string));
                Contour9.Columns.Add("End", typeof(string));
                Contour9.Columns.Add("Order", typeof(string));
                Contour9.Columns.Add("XVertices", typeof(float));
                Contour9.Columns.Add("YVertices", typeof(float));
                DataTable ContourList9 = new DataTable();
                ContourList9.Columns.Add("No", typeof(string));
                ContourList9.Columns.Add("ZLayer", typeof(string));
                ContourList9.Columns.Add("Order", typeof(string));
                ContourList9.Columns.Add("XVertices", typeof(string));
                ContourList9.Columns.Add("YVertices", typeof(string));
                ContourList9.Columns.Add("Boundarie", typeof(string));

                // Bucket 10 receives layers 10, 20, 30 and so on, which are the layers with
                // remainder 0.
                DataTable Contour10 = new DataTable();
                Contour10.Columns.Add("Boundarie", typeof(string));
                Contour10.Columns.Add("Start", typeof(string));
                Contour10.Columns.Add("End", typeof(string));
                Contour10.Columns.Add("Order", typeof(string));
                Contour10.Columns.Add("XVertices", typeof(float));
                Contour10.Columns.Add("YVertices", typeof(float));
                DataTable ContourList10 = new DataTable();
                ContourList10.Columns.Add("No", typeof(string));
                ContourList10.Columns.Add("ZLayer", typeof(string));
                ContourList10.Columns.Add("Order", typeof(string));
                ContourList10.Columns.Add("XVertices", typeof(string));
                ContourList10.Columns.Add("YVertices", typeof(string));
                ContourList10.Columns.Add("Boundarie", typeof(string));

                hex = fs_byte[18].ToString() + fs_byte[19];
                // Extents read from the header text, in input units times 20 and rounded away from
                // zero. Each stays 0 if the header marker is not found.
                decimal xpmin = 0;
                decimal xpmax = 0;
                decimal ypmin = 0;
                decimal ypmax = 0;
                int xchange = 0;
                int ychange = 0;
                int xpositive = 0;
                int ypositive = 0;
                string ReStatus1 = "";
                string ReStatus2 = "";
                string ReStatus3 = "";
                string ReStatus4 = "";
                string ReStatus5 = "";
                string ReStatus6 = "";
                string ReStatus7 = "";
                string ReStatus8 = "";
                string ReStatus9 = "";
                string ReStatus10 = "";
                // Scans at most the first 2048 bytes for the three-byte marker 0x45 0x58 0x54 and
                // for the terminator 0x0D 0x0A 0x1A. Both tests run at every position, and the
                // scan ends at the terminator. If the terminator is not found, index stays 0 and
                // the parameters are read from the start of the file. A file that ends before the
                // scan finishes throws from these reads and ends as 310.
                for (int i = 0; i < 2048; i++)
                {
                    // The non-short-circuit & evaluates all three reads every time, so fs_byte[i +
                    // 2] must exist even when the first byte already differs.
                    if (fs_byte[i] == 0x45 & fs_byte[i + 1] == 0x58 & fs_byte[i + 2] == 0x54)
                    {
                        // split 0 means the X pair is being read and 1 means the Y pair. The four
                        // numbers arrive as min, max, min, max: byte 0x2C closes a minimum and
                        // byte 0x20 closes a maximum.
                        int split = 0;
                        string XY = "";
                        // Text starts eight bytes after the marker's first byte. The scan stops at
                        // absolute offset 400, so all four numbers must end before that point, or
                        // the later ones stay 0.
                        for (int j = i + 8; j < 400; j++)
                        {
                            if (fs_byte[j] == 0x2D)
                            {
                                // A minus sign restarts the accumulated text instead of appending
                                // to it, so it is only handled as the first character of a number.
                                XY = "-";
                            }
                            else if (fs_byte[j] == 0x2E)
                            {
                                XY += ".";
                            }
                            else if (fs_byte[j] == 0x2C)
                            {
                                if (split == 0)
                                {
                                    // Example: text -12.5 gives -250, and 0.025 gives 0.5, which
                                    // rounds away from zero to 1. With the invariant culture,
                                    // empty text or text that is only a minus sign throws
                                    // FormatException, which ends the run as 310.
                                    xpmin = Math.Round((Convert.ToDecimal(XY, CultureInfo.InvariantCulture) * 20), 0, MidpointRounding.AwayFromZero);
                                }
                                else
                                {
                                    ypmin = Math.Round((Convert.ToDecimal(XY, CultureInfo.InvariantCulture) * 20), 0, MidpointRounding.AwayFromZero);
                                }
                                XY = "";
                            }
                            else if (fs_byte[j] == 0x20)
                            {
                                if (split == 0)
                                {
                                    xpmax = Math.Round((Convert.ToDecimal(XY, CultureInfo.InvariantCulture) * 20), 0, MidpointRounding.AwayFromZero);
                                    // The first 0x20 closes X max and switches the parser to the Y
                                    // pair. The text is cleared below, after the if.
                                    split = 1;
                                }
                                else
                                {
                                    ypmax = Math.Round((Convert.ToDecimal(XY, CultureInfo.InvariantCulture) * 20), 0, MidpointRounding.AwayFromZero);
                                    // Moving i to the last parsed byte lets the outer scan
                                    // continue from the next position, after i++, looking for the
                                    // terminator.
                                    i = j;
                                    break;
                                }
                                XY = "";
                            }
                            else
                            {
                                // Bytes 0x30 to 0x39 add the digits 0 to 9. Any other byte adds
                                // the text of a negative or multi-digit number, which the decimal
                                // parse later rejects.
                                XY += (fs_byte[j] - 0x30).ToString();
                            }
                        }
                    }
                    if (fs_byte[i] == 0x0D)
                    {
                        if (fs_byte[i + 1] == 0x0A)
                        {
                            if (fs_byte[i + 2] == 0x1A)
                            {
                                // The new index lies 256 bytes past the end of the three-byte
                                // terminator. From here on, index names the last byte already
                                // consumed, so each field is read from index + 1 onward. The byte
                                // at index itself is stored as TableSize.
                                index = i + 259;
                                break;
                            }
                        }
                    }

                }
                // Spans in the scaled units. Example: xpmin -250 and xpmax 745 give xchange 995.
                // The cast cannot lose anything, because both ends are already whole numbers.
                xchange = (int)(xpmax - xpmin);
                ychange = (int)(ypmax - ypmin);
                // An X span above 4000 is refused with 301 before any output is created. Exactly
                // 4000 passes.
                if (xchange > 4000)
                {
                    ToData.ConvertStatus = "301";
                    return ToData.ConvertStatus;
                }
                // The Y span is compared with the caller's Ylength in the same scaled units. An
                // equal span passes, and a larger one returns 302.
                if (ychange > ylen)
                {
                    ToData.ConvertStatus = "302";
                    return ToData.ConvertStatus;
                }
                // Fixed offsets, added to the extents here and to every vertex below so that both
                // use the same origin. Example: xpmin -250 becomes 1750 and xpmax 745 becomes
                // 2745.
                xpositive = 2000;
                ypositive = 4000;
                xpmin = xpositive + xpmin;
                xpmax = xpositive + xpmax;
                ypmin = ypositive + ypmin;
                ypmax = ypositive + ypmax;
                byte[] FloatByte;
                int BoundaryCount = 0;
                int VertexCount = 0;
                // Four consecutive 4-byte floats follow the TableSize byte, and
                // DataConvert.ToFloat turns each group into a value. The SampleT row built from
                // them stores the second float times 1000 as LThickness, and the fixed offsets
                // 2000 and 4000 in XChange and YChange. YMin1 and YMax1 are the Y extents mirrored
                // against Ylength + 1: with Ylength 6000 and shifted Y min/max 3900/4100, YMin1 is
                // 1901 and YMax1 is 2101.
                float[] LayerValue = new float[4];
                for (int i = 0; i < 4; i++)
                {
                    FloatByte = new byte[] {
                        fs_byte[index + 1 + (i * 4)],
                        fs_byte[index + 2 + (i * 4)],
                        fs_byte[index + 3 + (i * 4)],
                        fs_byte[index + 4 + (i * 4)]
                        };
                    float Value = DataConvert.ToFloat(FloatByte);
                    LayerValue[i] = Value;
                }
                //row(0):Z(mm),row1:LThickness(mm),row2:LineWidth(mm),row3:Reserved
                SampleT.Rows.Add(new object[] { fs_byte[index].ToString(), LayerValue[0].ToString(), (LayerValue[1] * 1000).ToString(), LayerValue[2].ToString(), xpositive, ypositive, xpmin, xpmax, ypmin, ypmax, (ylen + 1) - ypmax, (ylen + 1) - ypmin, ylen.ToString(), LayerValue[3].ToString() });

                // Skips the four floats. index now names the last byte of the fourth float, so the
                // first layer's Z starts at index + 1.
                index = index + 16;//下一個位置
                // Reset before the layer loop so that Result reports 0 percent until the first
                // layer header is read.
                ToData.Layer = 0;

                // Ten pairs of print tables, one pair per bucket. Each pair is handed to
                // ToImageData, and WriteToFile writes whatever rows the pair then holds. Every
                // batch reuses the same tables.
                DataTable PrintListS1 = new DataTable();
                PrintListS1.Columns.Add("YLine", typeof(string));
                PrintListS1.Columns.Add("Counts", typeof(string));
                PrintListS1.Columns.Add("Type", typeof(string));

                DataTable PrintListB1 = new DataTable();
                PrintListB1.Columns.Add("YLine", typeof(string));
                PrintListB1.Columns.Add("Counts", typeof(string));
                PrintListB1.Columns.Add("Type", typeof(string));

                DataTable PrintListS2 = new DataTable();
                PrintListS2.Columns.Add("YLine", typeof(string));
                PrintListS2.Columns.Add("Counts", typeof(string));
                PrintListS2.Columns.Add("Type", typeof(string));

                DataTable PrintListB2 = new DataTable();
                PrintListB2.Columns.Add("YLine", typeof(string));
                PrintListB2.Columns.Add("Counts", typeof(string));
                PrintListB2.Columns.Add("Type", typeof(string));

                DataTable PrintListS3 = new DataTable();
                PrintListS3.Columns.Add("YLine", typeof(string));
                PrintListS3.Columns.Add("Counts", typeof(string));
                PrintListS3.Columns.Add("Type", typeof(string));

                DataTable PrintListB3 = new DataTable();
                PrintListB3.Columns.Add("YLine", typeof(string));
                PrintListB3.Columns.Add("Counts", typeof(string));
                PrintListB3.Columns.Add("Type", typeof(string));

                DataTable PrintListS4 = new DataTable();
                PrintListS4.Columns.Add("YLine", typeof(string));
                PrintListS4.Columns.Add("Counts", typeof(string));
                PrintListS4.Columns.Add("Type", typeof(string));

                DataTable PrintListB4 = new DataTable();
                PrintListB4.Columns.Add("YLine", typeof(string));
                PrintListB4.Columns.Add("Counts", typeof(string));
                PrintListB4.Columns.Add("Type", typeof(string));

                DataTable PrintListS5 = new DataTable();
                PrintListS5.Columns.Add("YLine", typeof(string));
                PrintListS5.Columns.Add("Counts", typeof(string));
                PrintListS5.Columns.Add("Type", typeof(string));

                DataTable PrintListB5 = new DataTable();
                PrintListB5.Columns.Add("YLine", typeof(string));
                PrintListB5.Columns.Add("Counts", typeof(string));
                PrintListB5.Columns.Add("Type", typeof(string));


                DataTable PrintListS6 = new DataTable();
                PrintListS6.Columns.Add("YLine", typeof(string));
                PrintListS6.Columns.Add("Counts", typeof(string));
                PrintListS6.Columns.Add("Type", typeof(string));

                DataTable PrintListB6 = new DataTable();
                PrintListB6.Columns.Add("YLine", typeof(string));
                PrintListB6.Columns.Add("Counts", typeof(string));
                PrintListB6.Columns.Add("Type", typeof(string));


                DataTable PrintListS7 = new DataTable();
                PrintListS7.Columns.Add("YLine", typeof(string));
                PrintListS7.Columns.Add("Counts", typeof(string));
                PrintListS7.Columns.Add("Type", typeof(string));

                DataTable PrintListB7 = new DataTable();
                PrintListB7.Columns.Add("YLine", typeof(string));
                PrintListB7.Columns.Add("Counts", typeof(string));
                PrintListB7.Columns.Add("Type", typeof(string));


                DataTable PrintListS8 = new DataTable();
                PrintListS8.Columns.Add("YLine", typeof(string));
                PrintListS8.Columns.Add("Counts", typeof(string));
                PrintListS8.Columns.Add("Type", typeof(string));

                DataTable PrintListB8 = new DataTable();
                PrintListB8.Columns.Add("YLine", typeof(string));
                PrintListB8.Columns.Add("Counts", typeof(string));
                PrintListB8.Columns.Add("Type", typeof(string));


                DataTable PrintListS9 = new DataTable();
                PrintListS9.Columns.Add("YLine", typeof(string));
                PrintListS9.Columns.Add("Counts", typeof(string));
                PrintListS9.Columns.Add("Type", typeof(string));

                DataTable PrintListB9 = new DataTable();
                PrintListB9.Columns.Add("YLine", typeof(string));
                PrintListB9.Columns.Add("Counts", typeof(string));
                PrintListB9.Columns.Add("Type", typeof(string));


                DataTable PrintListS10 = new DataTable();
                PrintListS10.Columns.Add("YLine", typeof(string));
                PrintListS10.Columns.Add("Counts", typeof(string));
                PrintListS10.Columns.Add("Type", typeof(string));

                DataTable PrintListB10 = new DataTable();
                PrintListB10.Columns.Add("YLine", typeof(string));
                PrintListB10.Columns.Add("Counts", typeof(string));
                PrintListB10.Columns.Add("Type", typeof(string));

                // The output folder must already exist; otherwise the FileStream constructor
                // throws and the run ends as 310.
                string WN = DstPath + "\\" + FileName + ".qdt";
                // FileMode.Create replaces an existing file of the same name.
                FSW = new FileStream(WN, FileMode.Create, FileAccess.Write);
                StreamWriter = new StreamWriter(FSW, Encoding.ASCII);
                // Header line: fixed fields around the layer thickness from SampleT column 2 and
                // the caller's Ylength. Example: a second header float of 0.1 with Ylength 6000
                // writes CaltaFen,100,4000,6000,2,019,0,FA.
                StreamWriter.WriteLine("CaltaFen," + SampleT.Rows[0][2].ToString() + ",4000," + ylen + ",2,019,0,FA");
                // VertexOrder is a running vertex number across all layers. It is never reset, so
                // Order values keep increasing from bucket to bucket.
                int VertexOrder = 0;
                // Counts vertices within the current boundary. It is reset at each boundary and at
                // each layer.
                int ContourListIndex = 0;
                // One DataThread instance is shared by all ten tasks of every batch.
                DataThread DT = new DataThread();
                // The loop variable is overwritten with index after each layer's counts and while
                // vertices are read. The loop therefore ends once index passes fs_size - 8. The i++
                // of the loop header only advances it by one extra byte.
                for (int i = index; i < fs_size - 8; i++)
                {

                    // Layer header: Z as a float, then up to three 4-byte integers. index advances
                    // by 4 after each field, so it always names the last consumed byte.
                    FloatByte = new byte[]  {
                          fs_byte[index + 1],
                          fs_byte[index + 2],
                          fs_byte[index + 3],
                          fs_byte[index + 4],
                        };
                    index = index + 4;
                    // Index 0 is the Z float, and indexes 1-3 are integer counts: boundaries,
                    // first boundary's vertices, and gaps. A layer with no boundaries has only its
                    // boundary count.
                    float[] LayerHeader = new float[4];
                    LayerHeader[0] = DataConvert.ToFloat(FloatByte);
                    for (int j = 1; j < 4; j++)
                    {
                        FloatByte = new byte[]  {
                          fs_byte[index + 1],
                          fs_byte[index + 2],
                          fs_byte[index + 3],
                          fs_byte[index + 4]
                        };
                        // Counts are read as integers but held in the float array, and they are
                        // cast back to int further down.
                        float value = DataConvert.ToInt(FloatByte);
                        LayerHeader[j] = value;
                        index = index + 4;
                        // Tested after every read, but it only matters once the boundary count is
                        // in. A zero boundary count stops here, so that layer occupies just eight
                        // bytes.
                        if (LayerHeader[1] == 0)
                            break;
                    }
                    // Keeps the for variable level with index, so the loop condition tests the
                    // real read position.
                    i = index;
                    // Incremented before the stop test, so a stopped run's progress includes the
                    // layer whose header was just read.
                    ToData.Layer++;
                    // Layers already sorted into buckets but not yet handed to ToImageData are
                    // dropped. Only batches that were already written stay in the file.
                    if (IsStop)
                    {
                        PrintListS1.Dispose();
                        PrintListB1.Dispose();
                        PrintListS2.Dispose();
                        PrintListB2.Dispose();
                        PrintListS3.Dispose();
                        PrintListB3.Dispose();
                        PrintListS4.Dispose();
                        PrintListB4.Dispose();
                        PrintListS5.Dispose();
                        PrintListB5.Dispose();
                        PrintListS6.Dispose();
                        PrintListB6.Dispose();
                        PrintListS7.Dispose();
                        PrintListB7.Dispose();
                        PrintListS8.Dispose();
                        PrintListB8.Dispose();
                        PrintListS9.Dispose();
                        PrintListB9.Dispose();
                        PrintListS10.Dispose();
                        PrintListB10.Dispose();
                        StreamWriter.Close();
                        FSW.Close();
                        GC.Collect();
                        ToData.ConvertStatus = "311";
                        return ToData.ConvertStatus;

                    }
                    // The counts are stored as read. For a layer with no boundaries, the vertex
                    // and gap entries keep their initial 0.
                    ContourSize.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), LayerHeader[1].ToString(), LayerHeader[2].ToString(), LayerHeader[3].ToString() });
                    BoundaryCount = (int)LayerHeader[1];
                    // Starts as the first boundary's vertex count and is replaced by each
                    // following boundary's count as the boundaries are read.
                    VertexCount = (int)LayerHeader[2];
                    string NoV = fs_byte[index + 1].ToString();
                    int MultipleCounts = 0;//多個連續數量
                    // ContourList row at which the current boundary starts. Each bucket holds only
                    // one layer per batch, so this restarts at 0 for every layer and its rows
                    // index that bucket's ContourList directly.
                    int ContourIndex = 0;
                    ContourListIndex = 0;

                    //目前只有10輪
                    if (ToData.Layer % 10 == 1)
                    {
                        // A layer with 0 boundaries adds no rows and reads no vertices.
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            // Per-boundary state: XYMax and YMax track the vertex with the largest
                            // X, and XYMaxIndex holds its position within the boundary. XYMax
                            // starts at 0, so X values at or below 0 never replace it.
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            // Moves the start row past the previous boundary's vertices. Example:
                            // a first boundary of 4 vertices gets Start 0 and End 3.
                            // ContourListIndex is then 4, so the second boundary starts at row 4.
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            // Each vertex takes 8 bytes: the X float at index + 1 to + 4 and the Y
                            // float at index + 5 to + 8.
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                // Scaled by 20 like the header extents, rounded to 4 decimals,
                                // then shifted by the X offset. Example: x 1.25 gives 25 + 2000 =
                                // 2025.
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                // Y gets the 4000 offset. Example: y -2.5 gives -50 + 4000 = 3950.
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                // The row carries the layer number, the Z text, the running
                                // VertexOrder, round-trip ("r") text of X and Y, and the 1-based
                                // boundary number.
                                ContourList1.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                // Strict greater-than keeps the first vertex when several share
                                // the largest X.
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                // The summary row is added on the boundary's last vertex, so a
                                // boundary with 0 vertices gets none. End is inclusive, because
                                // ContourListIndex is incremented only after this row is added.
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour1.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                // index and the outer i move together past the 8-byte vertex.
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }

                            // Between boundaries come the next boundary's 4-byte vertex count and
                            // a further 4 bytes, which the 8-byte advance skips. After the last
                            // boundary nothing is read, so the next layer header starts right
                            // after the last vertex.
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 2 takes layers 2, 12, 22 and so on. Each bucket block repeats bucket
                    // 1's byte walk exactly and differs only in the tables it fills, so a change
                    // to the vertex layout must be made in all ten blocks.
                    if (ToData.Layer % 10 == 2)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            // Example: boundaries of 5 and 2 vertices occupy rows 0-4 and then
                            // 5-6, so their Contour2 rows hold Start/End 0/4 and 5/6.
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                // Same scaling as bucket 1. Example: x -0.4 gives -8 + 2000 =
                                // 1992.
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList2.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    // If the largest X sits on the third vertex, Order is 2. Order
                                    // is a 0-based index within the boundary, not a ContourList
                                    // row, so the matching row is Start + Order.
                                    Contour2.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 3 takes layers 3, 13, 23 and so on. The ten remainder tests are
                    // separate ifs, but a layer number has exactly one remainder, so exactly one
                    // block runs per layer.
                    if (ToData.Layer % 10 == 3)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                // Rounding happens after scaling. Example: x 0.00001 scales to
                                // 0.0002 and keeps it, while 0.000001 scales to 0.00002 and rounds
                                // to 0.
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList3.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour3.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                // VertexOrder carries on from earlier layers, so the first vertex
                                // of layer 3 is numbered after all the vertices of layers 1 and 2.
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 4 takes layers 4, 14, 24 and so on.
                    if (ToData.Layer % 10 == 4)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList4.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour4.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                // The count read here replaces VertexCount before the next
                                // boundary's loop. A count of 0 gives a boundary with no vertices
                                // and no Contour4 row, and the following boundary keeps the same
                                // Start.
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 5 takes layers 5, 15, 25 and so on.
                    if (ToData.Layer % 10 == 5)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList5.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    // Example: two boundaries of 3 vertices each produce Contour5
                                    // rows for boundary 1 spanning 0-2 and boundary 2 spanning
                                    // 3-5.
                                    Contour5.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 6 takes layers 6, 16, 26 and so on. Example: a layer with one
                    // boundary of 4 vertices spans 16 header bytes plus 32 vertex bytes.
                    if (ToData.Layer % 10 == 6)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList6.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour6.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 7 takes layers 7, 17, 27 and so on.
                    if (ToData.Layer % 10 == 7)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList7.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour7.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                // Byte count example: two boundaries of 3 and 2 vertices take 16
                                // header bytes, 24 vertex bytes, 8 bytes between the boundaries
                                // and 16 more vertex bytes, 64 in all.
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 8 takes layers 8, 18, 28 and so on.
                    if (ToData.Layer % 10 == 8)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                // Z is the text of the layer header float in the current culture,
                                // and it is the same for every vertex of the layer.
                                ContourList8.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour8.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 9 takes layers 9, 19, 29 and so on.
                    if (ToData.Layer % 10 == 9)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList9.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    // XYMax and YMax are stored as floats in Contour9, unlike the
                                    // text coordinates in ContourList9.
                                    Contour9.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // Bucket 10 takes remainder 0, that is layers 10, 20, 30 and so on. It is
                    // filled on the same pass that launches the batch below.
                    if (ToData.Layer % 10 == 0)
                    {
                        for (int j = 0; j < BoundaryCount; j++)
                        {
                            int VertexIndex = 0;
                            float X = 0;
                            float Y = 0;
                            int XYMaxIndex = 0;
                            float XYMax = 0;
                            float YMax = 0;
                            ContourIndex = ContourIndex + ContourListIndex;
                            ContourListIndex = 0;
                            VertexIndex = 0;
                            for (; VertexIndex < VertexCount; VertexIndex++)
                            {
                                FloatByte = new byte[] {
                                             fs_byte[index + 1],
                                             fs_byte[index + 2],
                                             fs_byte[index + 3],
                                             fs_byte[index + 4]
                                           };
                                X = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + xpositive);
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 5],
                                    fs_byte[index + 6],
                                    fs_byte[index + 7],
                                    fs_byte[index + 8]
                                };
                                Y = (float)((Math.Round(DataConvert.ToFloat(FloatByte) * 20, 4)) + ypositive);
                                ContourList10.Rows.Add(new object[] { ToData.Layer, LayerHeader[0].ToString(), VertexOrder.ToString(), X.ToString("r"), Y.ToString("r"), (j + 1).ToString() });
                                if (X > XYMax)
                                {
                                    XYMax = X;
                                    YMax = Y;
                                    XYMaxIndex = ContourListIndex;
                                }
                                if (VertexIndex == VertexCount - 1)
                                {
                                    Contour10.Rows.Add(new object[] { (j + 1).ToString(), ContourIndex.ToString(), (ContourIndex + ContourListIndex).ToString(), XYMaxIndex.ToString(), XYMax, YMax });
                                }
                                index = index + 8;
                                i = index;
                                ContourListIndex++;
                                VertexOrder++;
                            }
                            if (j + 1 < BoundaryCount)
                            {
                                FloatByte = new byte[]
                                {
                                    fs_byte[index + 1],
                                    fs_byte[index + 2],
                                    fs_byte[index + 3],
                                    fs_byte[index + 4]
                                };
                                MultipleCounts = MultipleCounts + VertexCount;
                                VertexCount = DataConvert.ToInt(FloatByte);//下一個陣列數量
                                index = index + 8;
                                i = index;
                            }
                        }
                    }
                    // On every tenth layer each bucket holds exactly one layer, so the batch
                    // covers layers Layer - 9 to Layer. Example: at Layer 30, bucket 1 holds layer
                    // 21 and bucket 10 holds layer 30.
                    if ((ToData.Layer % 10) == 0)
                    {
                        // The tasks are created without starting so that they can all be started
                        // together below. Each lambda writes its own ReStatus variable, and
                        // reading that variable after Task.WaitAll on the same task sees the
                        // written value. All ten tasks read the same SampleT table.
                        Task TaskData1 = new Task(() => { ReStatus1 = DT.ToImageData(SampleT, Contour1, ContourList1, PrintListS1, PrintListB1, ToData.Layer - 9, DstPath, IsMirror); });
                        Task TaskData2 = new Task(() => { ReStatus2 = DT.ToImageData(SampleT, Contour2, ContourList2, PrintListS2, PrintListB2, ToData.Layer - 8, DstPath, IsMirror); });
                        Task TaskData3 = new Task(() => { ReStatus3 = DT.ToImageData(SampleT, Contour3, ContourList3, PrintListS3, PrintListB3, ToData.Layer - 7, DstPath, IsMirror); });
                        Task TaskData4 = new Task(() => { ReStatus4 = DT.ToImageData(SampleT, Contour4, ContourList4, PrintListS4, PrintListB4, ToData.Layer - 6, DstPath, IsMirror); });
                        Task TaskData5 = new Task(() => { ReStatus5 = DT.ToImageData(SampleT, Contour5, ContourList5, PrintListS5, PrintListB5, ToData.Layer - 5, DstPath, IsMirror); });
                        Task TaskData6 = new Task(() => { ReStatus6 = DT.ToImageData(SampleT, Contour6, ContourList6, PrintListS6, PrintListB6, ToData.Layer - 4, DstPath, IsMirror); });
                        Task TaskData7 = new Task(() => { ReStatus7 = DT.ToImageData(SampleT, Contour7, ContourList7, PrintListS7, PrintListB7, ToData.Layer - 3, DstPath, IsMirror); });
                        Task TaskData8 = new Task(() => { ReStatus8 = DT.ToImageData(SampleT, Contour8, ContourList8, PrintListS8, PrintListB8, ToData.Layer - 2, DstPath, IsMirror); });
                        Task TaskData9 = new Task(() => { ReStatus9 = DT.ToImageData(SampleT, Contour9, ContourList9, PrintListS9, PrintListB9, ToData.Layer - 1, DstPath, IsMirror); });
                        Task TaskData10 = new Task(() => { ReStatus10 = DT.ToImageData(SampleT, Contour10, ContourList10, PrintListS10, PrintListB10, ToData.Layer, DstPath, IsMirror); });
                        // Started together so the ten layers are processed concurrently while this
                        // thread blocks on the waits below.
                        TaskData1.Start();
                        TaskData2.Start();
                        TaskData3.Start();
                        TaskData4.Start();
                        TaskData5.Start();
                        TaskData6.Start();
                        TaskData7.Start();
                        TaskData8.Start();
                        TaskData9.Start();
                        TaskData10.Start();

                        // Waiting in bucket order writes the layers to the file in ascending
                        // order, whichever task finishes first. If the task threw, WaitAll
                        // rethrows the exception wrapped in AggregateException, and the outer
                        // catch returns 310.
                        Task.WaitAll(TaskData1);
                        // 202 means the layer is written, 303 aborts the run, and any other code
                        // skips that layer silently. When the run aborts, later tasks in the batch
                        // are left running; the writer is closed in finally.
                        if (ReStatus1 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 9, PrintListS1, PrintListB1);
                        else if (ReStatus1 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        // The second layer of the batch is written only after the first has been
                        // written, whatever its own finishing time.
                        Task.WaitAll(TaskData2);
                        if (ReStatus2 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 8, PrintListS2, PrintListB2);
                        else if (ReStatus2 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData3);
                        if (ReStatus3 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 7, PrintListS3, PrintListB3);
                        else if (ReStatus3 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData4);
                        if (ReStatus4 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 6, PrintListS4, PrintListB4);
                        else if (ReStatus4 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData5);
                        if (ReStatus5 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 5, PrintListS5, PrintListB5);
                        else if (ReStatus5 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData6);
                        if (ReStatus6 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 4, PrintListS6, PrintListB6);
                        else if (ReStatus6 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData7);
                        if (ReStatus7 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 3, PrintListS7, PrintListB7);
                        else if (ReStatus7 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData8);
                        if (ReStatus8 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 2, PrintListS8, PrintListB8);
                        else if (ReStatus8 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        Task.WaitAll(TaskData9);
                        if (ReStatus9 == "202")
                            WriteToFile(StreamWriter, ToData.Layer - 1, PrintListS9, PrintListB9);
                        else if (ReStatus9 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        // The last layer of the batch, numbered Layer itself. After it is written,
                        // all ten buckets are emptied.
                        Task.WaitAll(TaskData10);
                        if (ReStatus10 == "202")
                            WriteToFile(StreamWriter, ToData.Layer, PrintListS10, PrintListB10);
                        else if (ReStatus10 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                        // WriteToFile already empties the print tables it writes, so these clears
                        // matter for layers whose status was neither 202 nor 303.
                        PrintListS1.Rows.Clear();
                        PrintListB1.Rows.Clear();
                        PrintListS2.Rows.Clear();
                        PrintListB2.Rows.Clear();
                        PrintListS3.Rows.Clear();
                        PrintListB3.Rows.Clear();
                        PrintListS4.Rows.Clear();
                        PrintListB4.Rows.Clear();
                        PrintListS5.Rows.Clear();
                        PrintListB5.Rows.Clear();
                        PrintListS6.Rows.Clear();
                        PrintListB6.Rows.Clear();
                        PrintListS7.Rows.Clear();
                        PrintListB7.Rows.Clear();
                        PrintListS8.Rows.Clear();
                        PrintListB8.Rows.Clear();
                        PrintListS9.Rows.Clear();
                        PrintListB9.Rows.Clear();
                        PrintListS10.Rows.Clear();
                        PrintListB10.Rows.Clear();
                        // Start and End in a Contour row are row positions in the matching
                        // ContourList, so both tables are emptied together. Otherwise the next
                        // layer's vertices would follow the old rows and the stored spans would
                        // point at the wrong vertices.
                        Contour1.Rows.Clear();
                        Contour2.Rows.Clear();
                        Contour3.Rows.Clear();
                        Contour4.Rows.Clear();
                        Contour5.Rows.Clear();
                        Contour6.Rows.Clear();
                        Contour7.Rows.Clear();
                        Contour8.Rows.Clear();
                        Contour9.Rows.Clear();
                        Contour10.Rows.Clear();
                        ContourList1.Rows.Clear();
                        ContourList2.Rows.Clear();
                        ContourList3.Rows.Clear();
                        ContourList4.Rows.Clear();
                        ContourList5.Rows.Clear();
                        ContourList6.Rows.Clear();
                        ContourList7.Rows.Clear();
                        ContourList8.Rows.Clear();
                        ContourList9.Rows.Clear();
                        ContourList10.Rows.Clear();
                    }
                }
                //剩餘層數
                if(ToData.Layer % 10 > 0)
                {
                    // Flags mark which leftover tasks were started. Bucket 1 needs no flag,
                    // because Layer % 10 > 0 guarantees it holds a layer.
                    bool IsContList2 = false;
                    bool IsContList3 = false;
                    bool IsContList4 = false;
                    bool IsContList5 = false;
                    bool IsContList6 = false;
                    bool IsContList7 = false;
                    bool IsContList8 = false;
                    bool IsContList9 = false;
                    // The first leftover layer follows the last full batch. The other buckets
                    // are numbered consecutively after it.
                    int TabMin = ToData.Layer - ToData.Layer % 10 + 1;
                    // Example: 23 layers leave 3 over, so TabMin = 23 - 3 + 1 = 21 and buckets 1
                    // to 3 go out as layers 21, 22 and 23. Tasks 4 to 9 are still created but
                    // never run. Bucket 10 is never a leftover, because remainder 0 always
                    // completes a full batch.
                    Task TaskData1 = new Task(() => { ReStatus1 = DT.ToImageData(SampleT, Contour1, ContourList1, PrintListS1, PrintListB1, TabMin, DstPath, IsMirror); });
                    Task TaskData2 = new Task(() => { ReStatus2 = DT.ToImageData(SampleT, Contour2, ContourList2, PrintListS2, PrintListB2, TabMin+1, DstPath, IsMirror); });
                    Task TaskData3 = new Task(() => { ReStatus3 = DT.ToImageData(SampleT, Contour3, ContourList3, PrintListS3, PrintListB3, TabMin + 2, DstPath, IsMirror); });
                    Task TaskData4 = new Task(() => { ReStatus4 = DT.ToImageData(SampleT, Contour4, ContourList4, PrintListS4, PrintListB4, TabMin + 3, DstPath, IsMirror); });
                    Task TaskData5 = new Task(() => { ReStatus5 = DT.ToImageData(SampleT, Contour5, ContourList5, PrintListS5, PrintListB5, TabMin + 4, DstPath, IsMirror); });
                    Task TaskData6 = new Task(() => { ReStatus6 = DT.ToImageData(SampleT, Contour6, ContourList6, PrintListS6, PrintListB6, TabMin + 5, DstPath, IsMirror); });
                    Task TaskData7 = new Task(() => { ReStatus7 = DT.ToImageData(SampleT, Contour7, ContourList7, PrintListS7, PrintListB7, TabMin + 6, DstPath, IsMirror); });
                    Task TaskData8 = new Task(() => { ReStatus8 = DT.ToImageData(SampleT, Contour8, ContourList8, PrintListS8, PrintListB8, TabMin + 7, DstPath, IsMirror); });
                    Task TaskData9 = new Task(() => { ReStatus9 = DT.ToImageData(SampleT, Contour9, ContourList9, PrintListS9, PrintListB9, TabMin + 8, DstPath, IsMirror); });
                    // Bucket 1 always runs here, since at least one layer is left over.
                    TaskData1.Start();
                    // Only buckets that received a layer get their task started, even a layer
                    // with no boundaries. The matching flag ensures that no unstarted task is
                    // waited on, which would block forever.
                    if (ToData.Layer % 10 >= 2)
                    {
                        IsContList2 = true;
                        TaskData2.Start();
                    }
                    if (ToData.Layer % 10 >= 3)
                    {
                        IsContList3 = true;
                        TaskData3.Start();
                    }
                    if (ToData.Layer % 10 >= 4)
                    {
                        IsContList4 = true;
                        TaskData4.Start();
                    }
                    if (ToData.Layer % 10 >= 5)
                    {
                        IsContList5 = true;
                        TaskData5.Start();
                    }
                    if (ToData.Layer % 10 >= 6)
                    {
                        IsContList6 = true;
                        TaskData6.Start();
                    }
                    if (ToData.Layer % 10 >= 7)
                    {
                        IsContList7 = true;
                        TaskData7.Start();
                    }
                    if (ToData.Layer % 10 >= 8)
                    {
                        IsContList8 = true;
                        TaskData8.Start();
                    }
                    if (ToData.Layer % 10 >= 9)
                    {
                        IsContList9 = true;
                        TaskData9.Start();
                    }
                    

                    // Leftover results are written from TabMin upward, just as in a full batch, so
                    // layer numbers in the file keep rising through the final partial batch.
                    Task.WaitAll(TaskData1);
                    if (ReStatus1 == "202")
                        WriteToFile(StreamWriter, TabMin, PrintListS1, PrintListB1);
                    else if(ReStatus1=="303")
                    {
                        ToData.ConvertStatus = "303";
                        return ToData.ConvertStatus;
                    }

                    if (IsContList2)
                    {
                        Task.WaitAll(TaskData2);
                        if (ReStatus2 == "202")
                            WriteToFile(StreamWriter, TabMin+1, PrintListS2, PrintListB2);
                        else if (ReStatus2 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList3)
                    {
                        Task.WaitAll(TaskData3);
                        if (ReStatus3 == "202")
                            WriteToFile(StreamWriter, TabMin+2, PrintListS3, PrintListB3);
                        else if (ReStatus3 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList4)
                    {
                        Task.WaitAll(TaskData4);
                        if (ReStatus4 == "202")
                            WriteToFile(StreamWriter, TabMin+3, PrintListS4, PrintListB4);
                        else if (ReStatus4 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList5)
                    {
                        Task.WaitAll(TaskData5);
                        if (ReStatus5 == "202")
                            WriteToFile(StreamWriter, TabMin + 4, PrintListS5, PrintListB5);
                        else if (ReStatus5 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList6)
                    {
                        Task.WaitAll(TaskData6);
                        if (ReStatus6 == "202")
                            WriteToFile(StreamWriter, TabMin + 5, PrintListS6, PrintListB6);
                        else if (ReStatus6 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList7)
                    {
                        Task.WaitAll(TaskData7);
                        if (ReStatus7 == "202")
                            WriteToFile(StreamWriter, TabMin + 6, PrintListS7, PrintListB7);
                        else if (ReStatus7 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList8)
                    {
                        Task.WaitAll(TaskData8);
                        if (ReStatus8 == "202")
                            WriteToFile(StreamWriter, TabMin + 7, PrintListS8, PrintListB8);
                        else if (ReStatus8 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                    if (IsContList9)
                    {
                        Task.WaitAll(TaskData9);
                        if (ReStatus9 == "202")
                            WriteToFile(StreamWriter, TabMin + 8, PrintListS9, PrintListB9);
                        else if (ReStatus9 == "303")
                        {
                            ToData.ConvertStatus = "303";
                            return ToData.ConvertStatus;
                        }
                    }
                }
                
                // The print tables are released after the last write. ContourSize is still read
                // below for the layer count.
                PrintListS1.Dispose();
                PrintListB1.Dispose();
                PrintListS2.Dispose();
                PrintListB2.Dispose();
                PrintListS3.Dispose();
                PrintListB3.Dispose();
                PrintListS4.Dispose();
                PrintListB4.Dispose();
                PrintListS5.Dispose();
                PrintListB5.Dispose();
                PrintListS6.Dispose();
                PrintListB6.Dispose();
                PrintListS7.Dispose();
                PrintListB7.Dispose();
                PrintListS8.Dispose();
                PrintListB8.Dispose();
                PrintListS9.Dispose();
                PrintListB9.Dispose();
                PrintListS10.Dispose();
                PrintListB10.Dispose();
                // Trailer: FD, then the number of layers read. Example: with 23 layers, the last
                // two lines are FD and 23.
                StreamWriter.WriteLine("FD");
                StreamWriter.WriteLine(ContourSize.Rows.Count);
                // The file is only complete on this path. The stop and 303 paths end without the
                // FD trailer; finally closes the writer on every path.
                StreamWriter.Close();
                FSW.Close();
                SW.Stop();
                GC.Collect();
                // 200 is set only after the writer is closed, so a caller polling ConvertStatus
                // sees 200 only once the file is complete.
                ToData.ConvertStatus = "200";
                return ToData.ConvertStatus;
            }
            catch
            {
                // Any exception ends here as 310. That includes index errors from a short file, a
                // header number that fails to parse, a missing output folder and a faulted image
                // task. A partly written output file may remain.
                ToData.ConvertStatus = "310";
                return ToData.ConvertStatus;
            }
            finally
            {
                // Closing again after the stop or done path does nothing.
                if (StreamWriter != null) StreamWriter.Close();
                if (FSW != null) FSW.Close();
            }
        }

        /// <summary>
        /// Writes one layer block: the layer number, each PrintListS row, FB, each PrintListB row,
        /// then FC. Both tables are emptied after writing, and the method returns "0" every time.
        /// Exceptions from the writer reach the caller's catch and end the run as 310.
        /// </summary>
        private static string WriteToFile(StreamWriter SW, int LayerNo, DataTable PrintListS, DataTable PrintListB)
        {
            string Err = "0";
            string WritStr = "";
            // The layer number heads this block. The B section's rows follow the FB marker.
            SW.WriteLine(LayerNo);
            // An empty PrintListS writes nothing between the layer number and FB.
            for (int i = 0; i < PrintListS.Rows.Count; i++)
            {
                WritStr = "";

                for (int j = 0; j < PrintListS.Columns.Count; j++)
                {
                    // Each cell's ToString is used as it is, so a DBNull cell becomes empty text
                    // between two commas.
                    string pstr = PrintListS.Rows[i][j].ToString();
                    WritStr = WritStr + pstr;
                    // There is no comma after the last column, so three columns give two commas.
                    // Example: cells 12, 3 and 1 become 12,3,1.
                    if (j < PrintListS.Columns.Count - 1)
                    {
                        WritStr = WritStr + ",";
                    }
                }
                SW.WriteLine(WritStr);
            }
            // Emptied here so the table starts empty when the next batch reuses it.
            PrintListS.Rows.Clear();
            SW.WriteLine("FB");
            // B rows use the same comma joining as the S rows. An empty table writes nothing
            // between FB and FC.
            for (int i = 0; i < PrintListB.Rows.Count; i++)
            {
                WritStr = "";

                for (int j = 0; j < PrintListB.Columns.Count; j++)
                {
                    string pstr = PrintListB.Rows[i][j].ToString();
                    WritStr = WritStr + pstr;
                    if (j < PrintListB.Columns.Count - 1)
                    {
                        WritStr = WritStr + ",";
                    }
                }
                SW.WriteLine(WritStr);
            }
            PrintListB.Rows.Clear();
            // FC closes the block. The next line is either the next layer number or the FD
            // trailer.
            SW.WriteLine("FC");
            return Err;
        }
    }
}
