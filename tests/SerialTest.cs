/*
 * Tests the serial wrappers against a pseudo-terminal pair made by socat. Each test instance gets
 * its own temp directory holding two pty links. The test opens the peer end itself to act as the
 * device and hands the other path to the code under test. Bytes the wrapper writes are read back
 * through DeviceReads, and bytes the test writes on the device side are parsed by the wrapper's
 * read methods. The constructor must finish making the links before any test opens the port, and
 * Dispose tears down in order: device, socat, then the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using TORDAFEN.NET.IO;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.V2;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    /// <summary>
    /// A socat pty pair stands in for the serial device: the class under test opens one end, the
    /// test plays the device on the other.
    /// </summary>
    public class SerialTest : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own directory, so the pty link paths of
        /// different runs do not collide.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
        readonly Process socat;
        readonly SerialPort device;
        readonly string port;

        public SerialTest()
        {
            Directory.CreateDirectory(dir);
            port = Path.Combine(dir, "port");
            string peer = Path.Combine(dir, "peer");
            // raw,echo=0 on both ends stops the terminal from echoing or translating bytes, so
            // what one side writes arrives unchanged on the other.
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={peer}") { UseShellExecute = false });
            // socat creates the links after it starts, and opening the peer before they exist
            // would fail, so this polls for both.
            TestLog.Until(() => File.Exists(port) && File.Exists(peer));
            // The 2 s read timeout makes DeviceReads fail with a timeout instead of hanging when
            // the wrapper sends fewer bytes than expected.
            device = new SerialPort(peer) { ReadTimeout = 2000 };
            // If Open fails, the constructor throws and Dispose never runs, so socat is killed
            // here before rethrowing.
            try { device.Open(); }
            catch { socat.Kill(); throw; }
        }

        public void Dispose()
        {
            device.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Reads exactly n bytes, one at a time; each ReadByte can wait up to the 2 s timeout.
        /// </summary>
        byte[] DeviceReads(int n)
        {
            byte[] bs = new byte[n];
            for (int i = 0; i < n; i++) bs[i] = (byte)device.ReadByte();
            return bs;
        }

        /// <summary>
        /// Builds a frame from the payload followed by its CRC-16 (IBM polynomial, start value
        /// 0xFFFF), appended little-endian. For example, WithCrc(1,3,2,0,0x0A) gives 5 + 2 = 7
        /// bytes.
        /// </summary>
        static MemoryBuffer WithCrc(params byte[] bs)
        {
            MemoryBuffer mb = new MemoryBuffer(bs);
            mb.PosEnd();
            mb.AppendLeUshort(ChksumUtils.Crc16IBM(ChksumUtils.Crc16GenTable(ChksumUtils.POLY_16_IBM), 0xFFFF, bs));
            return mb;
        }

        [Fact]
        public void SerialCommWithADevice()
        {
            SpDetail detail = new SpDetail();
            SerialComm sc = new SerialComm
            {
                PortName = port, BaudRate = detail.BaudRate, DataBits = detail.DataBits,
                Parity = detail.Parity, StopBits = detail.StopBits, Handshake = detail.Handshake, NewLine = "\n"
            };
            // Reading before Open is expected to throw, and so is writing an empty array after
            // Open.
            Assert.Throws<AssertException>(() => sc.ReadBytes(1));
            sc.Open();
            Assert.Throws<AssertException>(() => sc.Write(new byte[0]));

            sc.Write(1, 2);
            sc.Write("AB");
            sc.WriteBeShort(0x1234);
            sc.WriteLeInt(5);
            sc.Write(0x7F);
            // The expected 11 bytes are 01 02, then "AB" as 41 42, then 0x1234 big-endian as 12
            // 34, then 5 little-endian over four bytes, then 7F.
            Assert.Equal("01 02 41 42 12 34 05 00 00 00 7F", HexaUtils.ToString(DeviceReads(11)));
            sc.WriteLine("hi");
            // NewLine was set to "\n", so WriteLine sends three bytes.
            Assert.Equal("hi\n", Encoding.ASCII.GetString(DeviceReads(3)));

            // The reads below consume these 13 bytes in order: 12 34 gives 0x1234, FE FF
            // little-endian gives -2, 00 00 01 00 big-endian gives 256, 4F 4B gives "OK", and 61
            // 62 up to the terminator 03 gives "ab".
            device.Write(new byte[] { 0x12, 0x34, 0xFE, 0xFF, 0, 0, 1, 0, 0x4F, 0x4B, 0x61, 0x62, 0x03 }, 0, 13);
            Assert.Equal(0x1234, sc.ReadBeUshort());
            Assert.Equal(-2, sc.ReadLeShort());
            Assert.Equal(256, sc.ReadBeInt());
            Assert.Equal("OK", sc.ReadAscii(2));
            Assert.Equal("ab", Encoding.ASCII.GetString(sc.ReadUntil(3)));
            device.Write("yo\n");
            Assert.Equal("yo", sc.ReadLine());

            device.Write(new byte[] { 9, 9, 9 }, 0, 3);
            // The pause lets the bytes reach the wrapper's receive side before IsReadDataExist is
            // checked.
            Thread.Sleep(200);
            Assert.True(sc.IsReadDataExist);
            sc.Clean();
            Assert.False(sc.IsReadDataExist);
            sc.Close();
            Assert.False(sc.IsOpen);
        }

        [Fact]
        public void ModbusReplyReadFromTheDevice()
        {
            SerialComm sc = new SerialComm { PortName = port };
            sc.Open();
            // The seven bytes are address 1, function 3, byte count 2, two data bytes and the two
            // CRC bytes.
            device.Write(WithCrc(1, 3, 2, 0, 0x0A).ToBytes, 0, 7);
            MemoryBuffer rsp = MbCommUtils.ReadRspCrcRTU(sc);
            Assert.Equal(7, rsp.Length);
            MbCommUtils.CrcCheck(rsp);
            // CrcCheck is expected to leave the position at the start of the frame.
            Assert.Equal(0, rsp.Pos);

            byte[] bad = WithCrc(1, 3, 2, 0, 0x0A).ToBytes;
            // Index 6 is the CRC's high byte; flipping all its bits makes the check fail.
            bad[6] ^= 0xFF;
            device.Write(bad, 0, 7);
            Assert.Throws<AssertException>(() => MbCommUtils.CrcCheck(MbCommUtils.ReadRspCrcRTU(sc)));
            sc.Close();
        }

        [Fact]
        public void SerialV2WithADevice()
        {
            SerialV2 sv = new SerialV2 { Name = "dev" };
            sv.H.PortName = port;
            sv.Init();
            // A second Init on an instance that is already open is expected to throw.
            Assert.Throws<AssertException>(() => sv.Init());
            sv.Send(1, 2, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, DeviceReads(3));
            device.Write(new byte[] { 5, 6, 0x41, 0x42, 0x0D, 7, 8 }, 0, 7);
            Assert.Equal(new byte[] { 5, 6 }, sv.Read(2).ToBytes);
            // ReadTo consumes bytes up to and including 0x0D but returns only "AB", with its
            // position at the start; the next Ignore(1) then skips the 7.
            MemoryBuffer line = sv.ReadTo(0x0D);
            Assert.Equal("AB", line.ToAscii);
            Assert.Equal(0x41, line.Read1Byte());
            sv.Ignore(1);
            Assert.Equal(8, sv.Read(1).Read1Byte());
            sv.Close();
            Assert.False(sv.H.IsOpen);
        }
    }
}
