/*
 * Reads a single-precision float, a double or a 32-bit int from the start of a byte array, in the
 * machine's native byte order.
 */
using ToDataDll;
using System;
using System.Drawing.Drawing2D;

namespace ToDataDll
{
    class DataConvert
    {
        public static System.Single ToFloat(byte[] data)
        {
            return System.BitConverter.ToSingle(data, 0);
        }

        public static double ToDouble(byte[] data)
        {
            return System.BitConverter.ToDouble(data, 0);
        }

        public static int ToInt(byte[] data)
        {
            return System.BitConverter.ToInt32(data, 0);
        }
    }
}
