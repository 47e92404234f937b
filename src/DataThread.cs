/*
 * Fills polygon contours from ContourList into two black bitmaps, a full-scale one 4000 pixels
 * wide and a tenth-scale one 400 wide, then run-length encodes their rows into the print tables.
 * Contours are filled in descending XVertices order, each white or black by its winding at one
 * vertex, so later fills overwrite earlier ones. Every row of the tenth-scale image goes into
 * PrintListS. The full-scale image is flipped by SNo's parity and IsMirror, and only a row range
 * from SampleT goes into PrintListB.
 */
using ToDataDll;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ToDataDll
{
    class DataThread
    {
        /// <summary>
        /// Each output row is (1-based image row, run length in pixels, 0 for a black run or 1 for
        /// a non-black run). SampleT is parsed before the try, so a bad value there throws to the
        /// caller instead of returning "303".
        /// </summary>
        public string ToImageData(DataTable SampleT, DataTable Contour, DataTable ContourList, DataTable PrintListS, DataTable PrintListB, int SNo, string DstPath, bool IsMirror)
        {
            String Msg = "000";
            // The tenth-scale bitmap gets the integer quotient, so a height of 1234 gives 123
            // rows. Both bitmaps use the default 32-bit ARGB format, which the fixed strides below
            // rely on.
            int myHEIGHT = int.Parse(SampleT.Rows[0][12].ToString());
            Bitmap TargetImageS = new Bitmap(4000, myHEIGHT);
            Bitmap TargetImageB = new Bitmap(400, myHEIGHT / 10);
            Graphics grS = Graphics.FromImage(TargetImageS);
            grS.Clear(Color.Black);
            Graphics grB = Graphics.FromImage(TargetImageB);
            grB.Clear(Color.Black);
            Pen ERASER = new Pen(Color.Black, 1);

            SolidBrush BrushS = new SolidBrush(Color.White);
            SolidBrush BrushB = new SolidBrush(Color.White);

            // Rebuilding the table from the sorted view makes row m follow descending XVertices,
            // which fixes the drawing order.
            Contour.DefaultView.Sort = "XVertices DESC";
            Contour = Contour.DefaultView.ToTable();

            int RowCnt = Contour.Rows.Count;
            int indexS = int.Parse(SampleT.Rows[0][6].ToString());
            int indexE = int.Parse(SampleT.Rows[0][7].ToString());
            int indexS_MIRROR = int.Parse(SampleT.Rows[0][8].ToString());
            int indexE_MIRROR = int.Parse(SampleT.Rows[0][9].ToString());
            int indexS_ORIGINAL = int.Parse(SampleT.Rows[0][10].ToString());
            int indexE_ORIGINAL = int.Parse(SampleT.Rows[0][11].ToString());
            int indexS_CAL = 0;
            int indexE_CAL = 0;
            int j = 0;

            try
            {
                for (int m = 0; m < RowCnt; m++)
                {
                    // Columns 1 and 2 hold the contour's first and last ContourList rows, both
                    // inclusive, so one is added for an exclusive end.
                    int indexCS = int.Parse(Contour.Rows[m][1].ToString());
                    int indexCE = int.Parse(Contour.Rows[m][2].ToString()) + 1;

                    // Start 10 and end 12 give three points, so that contour is skipped.
                    if (indexCE - indexCS > 3)
                    {
                        GraphicsPath path = new GraphicsPath();
                        GraphicsPath path_1_10 = new GraphicsPath();

                        Point[] p = new Point[indexCE - indexCS];
                        Point[] p_1_10 = new Point[indexCE - indexCS];
                        int idxCnt = 0;

                        for (j = indexCS; j < indexCE; j++)
                        {
                            // Math.Round rounds halves to even and Abs drops the sign, so 12.5
                            // gives 12 and -3.6 gives 4. The tenth-scale point divides before
                            // rounding, so 123.4 gives 12.
                            p[idxCnt].X = (int)Math.Abs(Math.Round(float.Parse(ContourList.Rows[j][3].ToString())));// 소수점 첫째자리에서 반올림
                            p[idxCnt].Y = (int)Math.Abs(Math.Round(float.Parse(ContourList.Rows[j][4].ToString())));
                            p_1_10[idxCnt].X = (int)Math.Abs(Math.Round(float.Parse(ContourList.Rows[j][3].ToString()) / 10));// 소수점 첫째자리에서 반올림
                            p_1_10[idxCnt].Y = (int)Math.Abs(Math.Round(float.Parse(ContourList.Rows[j][4].ToString()) / 10));
                            idxCnt = idxCnt + 1;
                        }

                        int Upper = 0;
                        int Center = 0;
                        int Down = 0;
                        float X1 = 0;
                        float X2 = 0;
                        float X3 = 0;
                        float Y1 = 0;
                        float Y2 = 0;
                        float Y3 = 0;

                        // Column 3 is the test vertex's offset in the contour; Upper, Center and
                        // Down become the rows of its previous, own and next points, wrapping at
                        // the ends. For start 10 and end 20, offset 0 gives 19, 10, 11; offset 10
                        // gives 19, 20, 11; offset 4 gives 13, 14, 15.
                        if (int.Parse(Contour.Rows[m][3].ToString()) == 0)// Start Point
                        {
                            Upper = int.Parse(Contour.Rows[m][2].ToString()) - 1;
                            Center = int.Parse(Contour.Rows[m][1].ToString());
                            Down = int.Parse(Contour.Rows[m][1].ToString()) + 1;
                        }
                        else if (int.Parse(Contour.Rows[m][3].ToString()) == (int.Parse(Contour.Rows[m][2].ToString()) - int.Parse(Contour.Rows[m][1].ToString())))// End Point
                        {
                            Upper = int.Parse(Contour.Rows[m][2].ToString()) - 1;
                            Center = int.Parse(Contour.Rows[m][2].ToString());
                            Down = int.Parse(Contour.Rows[m][1].ToString()) + 1;
                        }
                        else
                        {
                            Upper = int.Parse(Contour.Rows[m][1].ToString()) + int.Parse(Contour.Rows[m][3].ToString()) - 1;
                            Center = int.Parse(Contour.Rows[m][1].ToString()) + int.Parse(Contour.Rows[m][3].ToString());
                            Down = int.Parse(Contour.Rows[m][1].ToString()) + int.Parse(Contour.Rows[m][3].ToString()) + 1;
                        }

                        X1 = float.Parse(ContourList.Rows[Upper][3].ToString());
                        X2 = float.Parse(ContourList.Rows[Center][3].ToString());
                        X3 = float.Parse(ContourList.Rows[Down][3].ToString());
                        Y1 = float.Parse(ContourList.Rows[Upper][4].ToString());
                        Y2 = float.Parse(ContourList.Rows[Center][4].ToString());
                        Y3 = float.Parse(ContourList.Rows[Down][4].ToString());

                        // 반시계 방향으로 진행되는 Polygon
                        if ((X2 - X1) * (Y3 - Y2) - (Y2 - Y1) * (X3 - X2) > 0)// CCW
                        {
                            // A positive cross product of the edges into and out of Center paints
                            // white. Anything else, including zero for collinear points, paints
                            // black over what earlier contours left.
                            BrushS.Color = Color.White;
                            BrushB.Color = Color.White;
                        }
                        else
                        {
                            BrushS.Color = Color.Black;
                            BrushB.Color = Color.Black;
                        }

                        // FillPath fills an open figure as if closed, so the last point need not
                        // repeat the first.
                        path.AddLines(p);
                        path_1_10.AddLines(p_1_10);

                        grS.FillPath(BrushS, path);
                        grB.FillPath(BrushB, path_1_10);                     
                        path.Dispose();
                        path_1_10.Dispose();
                    }                                      
                }

                // Prepare to Use Scanline algotithm
                Rectangle rect = new Rectangle(0, 0, TargetImageB.Width, TargetImageB.Height);
                // The pixels are copied to a managed array, stride times height bytes, so the
                // bitmap and its Graphics can be released before scanning.
                System.Drawing.Imaging.BitmapData bitmapData = TargetImageB.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, TargetImageB.PixelFormat);
                IntPtr ptr = bitmapData.Scan0;
                int bytes = Math.Abs(bitmapData.Stride) * TargetImageB.Height;
                byte[] rgbValues = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytes);
                TargetImageB.UnlockBits(bitmapData);
                int tempWidth = TargetImageB.Width;
                int tempHeight = TargetImageB.Height;
                TargetImageB.Dispose();
                grB.Dispose();
                int index = 0;
                int sIndex = 0;
                int check = 0;
                // A pixel counts as black only when its three color bytes are 0 and its alpha is
                // 255. flag is 0 inside a black run and 1 inside a non-black run, and cnt holds
                // the current run's length.
                for (int y = 0; y < tempHeight; y++)
                {
                    int cnt = 0;
                    int x = 0;
                    int flag = 0;

                    index = 0;
                    while (index < (tempWidth * 4))
                    {
                        // 1600 is the stride of a 400-pixel row at four bytes per pixel, so it
                        // matches this array only for that width.
                        sIndex = y * 1600;

                        if (rgbValues[index + sIndex] == 0 &&
                            rgbValues[index + 1 + sIndex] == 0 &&
                            rgbValues[index + 2 + sIndex] == 0 &&
                            rgbValues[index + 3 + sIndex] == 255)
                        {
                            // A black pixel after a non-black run records that run with x 1 and
                            // starts a black run of length 1.
                            if (flag == 0)
                            {
                                cnt++;
                            }
                            else if (flag == 1)
                            {
                                // right
                                PrintListS.Rows.Add(y + 1, cnt, x);
                                flag = 0;
                                cnt = 1;
                                x = 0;
                            }
                        }
                        else
                        {
                            // A non-black pixel marks the row as having content; it records any
                            // preceding black run with x 0 and opens a non-black run.
                            check = 1;
                            if (flag == 0)
                            {
                                // left
                                if (cnt != 0)
                                {
                                    PrintListS.Rows.Add(y + 1, cnt, x);
                                }
                                flag = 1;
                                cnt = 1;
                                x = 1;
                            }
                            else if (flag == 1)
                            {
                                cnt = cnt + 1;
                            }
                        }

                        index += 4;
                    }

                    // The open run is recorded only for rows with a non-black pixel, so all-black
                    // rows add nothing. A row black, black, white, white, white, black adds (y+1,
                    // 2, 0), (y+1, 3, 1) and (y+1, 1, 0).
                    if (check == 1)
                    {
                        PrintListS.Rows.Add(y + 1, cnt, x);
                        check = 0;
                    }
                }

                // libgdiplus loses a flip on a bitmap a Graphics drew on, so a clone is flipped.
                grS.Dispose();
                using (Bitmap drawn = TargetImageS) TargetImageS = (Bitmap)drawn.Clone();

                // SNo % 2 is -1 for negative odd numbers, so those take this branch too.
                // Rotate180FlipX amounts to a vertical flip; with mirroring the image is rotated
                // 180 degrees instead.
                if (SNo % 2 != 1)
                {
                    if (IsMirror)
                        TargetImageS.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    else
                        TargetImageS.RotateFlip(RotateFlipType.Rotate180FlipX);

                    indexS_CAL = indexS_ORIGINAL;
                    indexE_CAL = indexE_ORIGINAL;
                }
                else if (SNo % 2 == 1)
                {
                    // Odd SNo flips horizontally only when mirroring and otherwise keeps the image
                    // as drawn.
                    if (IsMirror)
                        TargetImageS.RotateFlip(RotateFlipType.RotateNoneFlipX);

                    indexS_CAL = indexS_MIRROR;
                    indexE_CAL = indexE_MIRROR;
                }

                // Prepare to Use Scanline algotithm
                Rectangle rect2 = new Rectangle(0, 0, TargetImageS.Width, TargetImageS.Height);
                // These flips keep the 4000 by height size, so the copied rows keep the 16000-byte
                // stride used below.
                System.Drawing.Imaging.BitmapData bitmapData2 = TargetImageS.LockBits(rect2, System.Drawing.Imaging.ImageLockMode.ReadOnly, TargetImageS.PixelFormat);
                IntPtr ptr2 = bitmapData2.Scan0;
                int bytes2 = Math.Abs(bitmapData2.Stride) * TargetImageS.Height;
                byte[] rgbValues2 = new byte[bytes2];
                System.Runtime.InteropServices.Marshal.Copy(ptr2, rgbValues2, 0, bytes2);
                TargetImageS.UnlockBits(bitmapData2);
                tempWidth = TargetImageS.Width;
                tempHeight = TargetImageS.Height;
                TargetImageS.Dispose();

                check = 0;
                // Rows from the start index up to, not including, the end are encoded; an end at
                // or below the start adds nothing, and an index past the image height throws and
                // returns "303".
                for (int y = indexS_CAL; y < indexE_CAL; y++)
                {
                    int cnt = 0;
                    int x = 0;
                    int flag = 0;

                    index = 0;
                    while (index < (tempWidth * 4))
                    {
                        sIndex = y * (4000 * 4);

                        // Same run encoding as the tenth-scale scan, written into PrintListB.
                        if (rgbValues2[index + sIndex] == 0 &&
                            rgbValues2[index + 1 + sIndex] == 0 &&
                            rgbValues2[index + 2 + sIndex] == 0 &&
                            rgbValues2[index + 3 + sIndex] == 255)
                        {
                            if (flag == 0)
                            {
                                cnt++;
                            }
                            else if (flag == 1)
                            {
                                // right
                                PrintListB.Rows.Add(y + 1, cnt, x);
                                flag = 0;
                                cnt = 1;
                                x = 0;
                            }
                        }
                        else
                        {
                            check = 1;
                            if (flag == 0)
                            {
                                // left
                                if (cnt != 0)
                                {
                                    PrintListB.Rows.Add(y + 1, cnt, x);
                                }
                                flag = 1;
                                cnt = 1;
                                x = 1;
                            }
                            else if (flag == 1)
                            {
                                cnt = cnt + 1;
                            }
                        }

                        index += 4;
                    }

                    if (check == 1)
                    {
                        PrintListB.Rows.Add(y + 1, cnt, x);
                        check = 0;
                    }
                }

                Msg = "202";
            }
            catch
            {
                // Any exception from parsing, indexing or drawing lands here; the tables keep
                // whatever rows were added before it.
                Msg = "303";
            }

            // pens, brushes, graphics and bitmaps dispose; disposing again does nothing
            ERASER.Dispose();
            BrushS.Dispose();
            BrushB.Dispose();
            grS.Dispose();
            grB.Dispose();
            TargetImageS.Dispose();
            TargetImageB.Dispose();

            return Msg;
        }
    }
}
