/*
 * Table-driven CRC-8, most significant bit first, and reflected CRC-16, least significant bit
 * first. A table is built once from a polynomial by the matching GenTable method and then passed
 * to the compute method, which does one lookup per input byte. Neither compute method applies a
 * final XOR.
 */
namespace TORDAFEN.NET.Utils
{
    /// <summary>
    /// 체크섬 1. 바이트 합산, 2. CRC - CheckSum Calculator<br/>
    /// CRC Standards<br/>
    /// https://en.wikipedia.org/wiki/Cyclic_redundancy_check
    /// </summary>
    public class ChksumUtils
    {
        /// <summary> 16 bit CRC polynomial, IBM (reflected) </summary>
        public const ushort POLY_16_IBM = 0xA001;

        public static ushort Crc16IBM(ushort[] table, int initCrcV, byte[] bs)
        {
            // Only the low 16 bits of initCrcV become the starting register.
            ushort crc = (ushort)initCrcV;
            ushort index;
            for (int i = 0; i < bs.Length; i++)
            {
                index = (ushort)(crc ^ bs[i]);
                // The low byte of crc XOR the input byte selects the entry, and the register
                // shifts right because Crc16GenTable builds a reflected table.
                crc = (ushort)((crc >> 8) ^ table[index & 0xff]);
            }
            return crc;
        }

        public static byte Crc8(byte[] table, byte[] bs)
        {
            byte rv = 0;
            // Starts from 0; rv ^ b stays within 0..255, so it always indexes the table.
            foreach (byte b in bs) rv = table[rv ^ b];
            return rv;
        }

        public static byte[] Crc8GenTable(int poly)
        {
            byte[] table = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int curr = i;
                for (int j = 0; j < 8; j++)
                {
                    // Bit 7 is tested before each shift; bits pushed above bit 7 are dropped by
                    // the byte cast, so only poly's low 8 bits matter.
                    if ((curr & 0x80) != 0)
                        curr = (curr << 1) ^ poly;
                    else
                        curr = curr << 1;
                }
                table[i] = (byte)curr;
            }
            return table;
        }

        public static ushort[] Crc16GenTable(int poly)
        {
            ushort[] table = new ushort[256];

            ushort crc, tmp;
            for (ushort i = 0; i < table.Length; i++)
            {
                crc = 0;
                tmp = i;

                for (byte j = 0; j < 8; j++)
                {
                    // Feeds the table index in lowest bit first, comparing it with the register's
                    // low bit at each step.
                    if (((crc ^ tmp) & 0x0001) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ poly);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                    tmp = (ushort)(tmp >> 1);
                }
                table[i] = crc;
            }
            return table;
        }
    } // End of class
}
