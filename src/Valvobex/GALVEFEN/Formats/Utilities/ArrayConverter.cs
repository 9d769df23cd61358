/*
 * Reinterprets raw byte arrays as arrays of a wider numeric type, and back again, by copying the
 * bytes unchanged with Buffer.BlockCopy. Values therefore keep the machine's native byte order,
 * and no per-element conversion happens. Each To method allocates a fresh result sized from the
 * byte count. Each GetBytes overload returns a new byte array of exactly the input's size in
 * bytes. Inputs are never modified.
 */
using System;

namespace Valvobex.GALVEFEN.Formats.Utilities
{
    public class ArrayConverter
    {
        /// <summary>
        /// Copies byte for byte, so the bit pattern is kept: a byte of 200 becomes the sbyte -56.
        /// </summary>
        public static sbyte[] ToSByte(byte[] ar)
        {
            sbyte[] o = new sbyte[ar.Length];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        /// <summary>
        /// The result length is the byte count divided by two, rounded down, so a trailing odd byte
        /// is dropped: 7 bytes yield 3 values built from the first 6. The 4- and 8-byte converters
        /// below truncate the same way.
        /// </summary>
        public static short[] ToInt16(byte[] ar)
        {
            short[] o = new short[ar.Length / 2];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 2);
            return o;
        }

        public static ushort[] ToUInt16(byte[] ar)
        {
            ushort[] o = new ushort[ar.Length / 2];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 2);
            return o;
        }

        public static int[] ToInt32(byte[] ar)
        {
            int[] o = new int[ar.Length / 4];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 4);
            return o;
        }

        public static uint[] ToUInt32(byte[] ar)
        {
            uint[] o = new uint[ar.Length / 4];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 4);
            return o;
        }

        public static long[] ToInt64(byte[] ar)
        {
            long[] o = new long[ar.Length / 8];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 8);
            return o;
        }

        public static ulong[] ToUInt64(byte[] ar)
        {
            ulong[] o = new ulong[ar.Length / 8];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 8);
            return o;
        }

        /// <summary>
        /// Floats are rebuilt from their raw IEEE 754 bits, so NaN and infinity patterns in the
        /// input come through as such.
        /// </summary>
        public static float[] ToSingle(byte[] ar)
        {
            float[] o = new float[ar.Length / 4];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 4);
            return o;
        }

        public static double[] ToDouble(byte[] ar)
        {
            double[] o = new double[ar.Length / 8];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length * 8);
            return o;
        }

        public static byte[] GetBytes(double[] ar)
        {
            byte[] o = new byte[ar.Length * 8];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(float[] ar)
        {
            byte[] o = new byte[ar.Length * 4];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(ulong[] ar)
        {
            byte[] o = new byte[ar.Length * 8];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(long[] ar)
        {
            byte[] o = new byte[ar.Length * 8];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(uint[] ar)
        {
            byte[] o = new byte[ar.Length * 4];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(int[] ar)
        {
            byte[] o = new byte[ar.Length * 4];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(ushort[] ar)
        {
            byte[] o = new byte[ar.Length * 2];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(short[] ar)
        {
            byte[] o = new byte[ar.Length * 2];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }

        public static byte[] GetBytes(sbyte[] ar)
        {
            byte[] o = new byte[ar.Length];
            Buffer.BlockCopy(ar, 0, o, 0, o.Length);
            return o;
        }
    }
}
