/*
 * Byte and bit conversions: in-place cleanup of text bytes, binary strings for Int32 values, and
 * expansion of values into one byte (0 or 1) per bit. All of these follow BitArray's order, where
 * index 0 is the least significant bit of the first byte or int.
 */
using System;
using System.Collections;

namespace TORDAFEN.NET.Utils
{
    public static class BitUtils
    {
        private const byte BYTE_1 = 1;
        private const byte BYTE_0 = 0;

        public static void ReplaceNullToSpace(byte[] bs)
        {
            for (int i = 0; i < bs.Length; i++)
            {
                byte b = bs[i];
                // 32 is the ASCII space; the caller's array is changed in place.
                if (b.Equals(BYTE_0))
                    bs[i] = 32;
            }
        }

        /* 아스키코드 32~127의 문자*/
        public static void ReplaceNonAsciiToSpace(byte[] bs)
        {
            for (int i = 0; i < bs.Length; i++)
            {
                byte b = bs[i];
                // Bytes 32 through 127 are kept; control codes and bytes above 127 become spaces.
                if (b < 32 || b > 127)
                {
                    bs[i] = 32;
                }
            }
        }

        public static string ChgString(int i, int len)
        {
            var bits = ChgString(i).PadLeft(len, '0');
            // Pads or trims to exactly len digits, keeping the low-order bits. 5 with len 8 gives
            // "00000101", and -1 with len 8 gives "11111111", the last 8 of its 32 ones.
            return bits.Length > len ? bits.Substring(bits.Length - len) : bits;
        }

        public static string ChgString(int i)
        {
            return Convert.ToString(i, 2);
        }

        public static int ChgInt32(string v)
        {
            // A 32-digit string that starts with 1 yields a negative number.
            return Convert.ToInt32(v, 2);
        }

        public static byte[] ChgBytes(int v)
        {
            var ba = ChgBitArray(v);
            byte[] bytes = new byte[32];
            // bytes[0] holds bit 0, so 6 gives 0,1,1,0 followed by zeros.
            for (int i = 0; i < 32; i++) bytes[i] = ba[i] ? BYTE_1 : BYTE_0;
            return bytes;
        }

        public static byte[] ChgBytes(short v)
        {
            // The short widens to int with sign extension, but only its 16 low bits are copied.
            var ba = ChgBitArray(v);
            byte[] bytes = new byte[16];
            for (int i = 0; i < 16; i++) bytes[i] = ba[i] ? BYTE_1 : BYTE_0;
            return bytes;
        }

        public static byte[] ChgBytes(BitArray ba)
        {
            Assert.IsTrue((ba.Length % 8).Equals(0), "BitArray is not 8 multiple");

            var byteSize = ba.Length / 8;
            byte[] bytes = new byte[byteSize];
            // Packs 8 bits per byte, with index 0 going into the lowest bit of byte 0.
            ba.CopyTo(bytes, 0);
            return bytes;
        }

        public static BitArray ChgBitArray(int i)
        {
            return new BitArray(new int[] { i });
        }

        public static BitArray ChgBitArray(byte[] bs)
        {
            return new BitArray(bs);
        }

        /// <summary>
        /// BitArray로 2진수의 각 Bit를 변경
        /// </summary>
        public static int ChgInt32(BitArray ba)
        {
            int[] arr = new int[1];
            ba.CopyTo(arr, 0);
            return arr[0];
        }

        /// <summary>
        /// BIT연산이 불가능하고 배열만 가능할 경우, 바이트 배열을 늘린다.
        /// </summary>
        public static byte[] Enlarge8(byte[] bs)
        {
            int bSize = bs.Length * 8;
            byte[] rs = new byte[bSize];
            BitArray ba = new BitArray(bs);
            // Each input byte becomes 8 output bytes, low bit first: {0x03} becomes
            // 1,1,0,0,0,0,0,0.
            for (int i = 0; i < rs.Length; i++)
            {
                if (ba[i])
                    rs[i] = BYTE_1;
            }
            return rs;
        }
    }
}
