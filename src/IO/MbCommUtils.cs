/*
 * Builds Modbus RTU request frames and checks their CRC-16 with one lookup table built in the
 * static constructor. Each builder appends the header fields big-endian, then the CRC over all
 * bytes so far, low byte first, starting from 0xFFFF.
 */
using System;

using TORDAFEN.NET.Utils;
using ChksumUtils = TORDAFEN.NET.Utils.ChksumUtils;

namespace TORDAFEN.NET.IO
{
    public static class MbCommUtils
    {
        static ushort[] crcTable;
        /// <summary>
        /// POLY_16_IBM is the reflected form of the CRC-16 polynomial, and the table is built once
        /// per process.
        /// </summary>
        static MbCommUtils() => crcTable = ChksumUtils.Crc16GenTable(ChksumUtils.POLY_16_IBM);

        public static MemoryBuffer ReadReqCrcRTU(int unitNo, byte device, int addr, int size)
        {
            // Eight bytes: unit and device one byte each, address and count two bytes each, then
            // two CRC bytes.
            MemoryBuffer mb = new MemoryBuffer(8);
            mb.Append(unitNo);
            mb.Append(device);
            mb.AppendBeUshort(addr);
            mb.AppendBeUshort(size);     // word count
            mb.AppendLeUshort(ChksumUtils.Crc16IBM(crcTable, 0xFFFF, mb.ToBytes));
            return mb;
        }
        public static MemoryBuffer WriteSingleWordCrcRTU(int unitNo, byte device, int addr, int v)
        {
            MemoryBuffer mb = new MemoryBuffer(8);
            mb.Append(unitNo);
            mb.Append(device);
            mb.AppendBeUshort(addr);
            mb.AppendBeUshort(v);
            mb.AppendLeUshort(ChksumUtils.Crc16IBM(crcTable, 0xFFFF, mb.ToBytes));
            return mb;
        }

        public static MemoryBuffer WriteWordCrcRTU(int unitNo, byte device, int addr, byte[] bs)
        {
            Assert.IsTrue( NumUtils.IsMultiple(bs.Length, 2), "Word must have even length");
            // Capacity 9 + bs.Length counts six header bytes, one byte-count byte, the data and
            // two CRC bytes; four data bytes give word count 2, byte count 4 and a 13-byte frame.
            MemoryBuffer mb = new MemoryBuffer(9 + bs.Length);
            mb.Append(unitNo);
            mb.Append(device);
            mb.AppendBeUshort(addr);
            mb.AppendBeUshort(bs.Length / 2);    // word count
            mb.Append(bs.Length);
            mb.Append(bs);
            mb.AppendLeUshort(ChksumUtils.Crc16IBM(crcTable, 0xFFFF, mb.ToBytes));
            return mb;
        }
        [Obsolete("deprecated")]
        public static MemoryBuffer ReadRspCrcRTU(SerialComm h)
        {
            MemoryBuffer mb = new MemoryBuffer(64);
            mb.Append(h.ReadBytes(3));            //unitNo,func(!0x0A), size       
            // Steps back over the third byte to read it as the data length, then reads that many
            // bytes plus the two CRC bytes; a length of 4 makes a 9-byte frame, left positioned at
            // its start.
            mb.PosShift(-1);
            int size = mb.Read1Byte();
            mb.Append( h.ReadBytes( size));
            mb.Append( h.ReadBytes( 2));            // crc
            mb.PosBegin();
            return mb;
        }
        public static void CrcCheck(MemoryBuffer mb)
        {
            // The caller's read position is saved and restored in finally, so checking never moves
            // it, even when the assert throws.
            int pos = mb.Pos;
            try {
                mb.PosChange(0);
                byte[] bs = mb.ReadBytes(mb.Length - 2);
                int crc1 = ChksumUtils.Crc16IBM(crcTable, 0xFFFF, bs);
                int crc2 = mb.ReadLeUshort();
                Assert.IsTrue( crc1 == crc2, "Modbus crc error exp[{0:X4}] recd[{1:X4}]",crc1,crc2);
            } finally {
                mb.PosChange(pos);
            }
        }
    }
}
