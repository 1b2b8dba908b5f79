/*
 * Wraps a SerialPort with checked writes and typed reads of bytes, integers, lines and text.
 * Settings pass straight through to the port in H, whose write and read timeouts start at 5000 and
 * 1000 ms. Every byte, integer and string write funnels into the virtual Write(params byte[]), and
 * every fixed-size read into ReadBytes, so both assert the port is open; byte order comes from
 * BitConverter, which the Le methods use as is and the Be methods reverse.
 */
using System;
using System.IO.Ports;
using System.Text;

using log4net;

using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.LINQ;

namespace TORDAFEN.NET.IO
{
    public class SerialComm
    {
        static Logger logger = Logger.GetLogger();

        public int RetryCount { get; set; }
        public SerialPort H { get; set; }

        public SerialComm()
        {
            RetryCount = 3;
            H = new SerialPort();
            H.WriteTimeout = 5000;
            H.ReadTimeout = 1000;
        }
        public bool IsOpen { get { return H.IsOpen; } }
        public int ReadTimeout
        {
            get { return H.ReadTimeout; }
            set
            {
                // Zero is rejected; SerialPort.InfiniteTimeout (-1) is the way to wait without
                // limit.
                Assert.AreNotEqual(0, value, "Use infinite -1");
                H.ReadTimeout = value;
            }
        }
        public string NewLine
        {
            get { return H.NewLine; }
            set { H.NewLine = value; }
        }
        public string PortName
        {
            get { return H.PortName; }
            set { H.PortName = value; }
        }
        public bool DiscardNull
        {
            get { return H.DiscardNull; }
            set { H.DiscardNull = value; }
        }
        public int BaudRate
        {
            get { return H.BaudRate; }
            set { H.BaudRate = value; }
        }
        public Parity Parity
        {
            get { return H.Parity; }
            set { H.Parity = value; }
        }
        public int DataBits
        {
            get { return H.DataBits; }
            set { H.DataBits = value; }
        }
        public StopBits StopBits
        {
            get { return H.StopBits; }
            set { H.StopBits = value; }
        }
        public Handshake Handshake
        {
            get { return H.Handshake; }
            set { H.Handshake = value; }
        }
        public Encoding Encoding { get => H.Encoding; set => H.Encoding = value; }

        public virtual void Open()
        {
            H.Open();
        }
        public virtual void Close()
        {
            H.Close();
        }
        public void QuietClose()
        {
            try
            {
                // Close is virtual, so an override's exceptions are caught and logged here too.
                Close();
            }
            catch (Exception e)
            {
                logger.E(e);
            }
        }
        public bool IsReadDataExist { get { return H.BytesToRead > 0; } }

        public void Dispose()
        {
            H.Dispose();
        }
        public virtual void Clean()
        {
            // Discards unread received bytes and unsent transmit bytes.
            CleanIn();
            CleanOut();
        }
        public void CleanIn()
        {
            H.DiscardInBuffer();

        }
        public void CleanOut()
        {
            H.DiscardOutBuffer();
        }
        public void WriteLeInt(int i)
        {
            // BitConverter yields host byte order, which is little-endian on common platforms, so
            // this sends the low byte first.
            byte[] bs = BitConverter.GetBytes(i);
            Write(bs);
        }
        public void WriteLeShort(int i)
        {
            // Values outside -32768..32767 fail the assert; -1 is sent as FF FF.
            bool ok = i.FwBtw(short.MinValue, short.MaxValue);
            Assert.IsTrue(ok, "Out of range:{0}", i);
            short s = (short)i;
            byte[] bs = BitConverter.GetBytes(s);
            Write(bs);
        }
        public void WriteBeInt(int i)
        {
            byte[] bs = BitConverter.GetBytes(i);
            // Reversal puts the high byte first on a little-endian host: 0x01020304 is sent as 01
            // 02 03 04.
            Array.Reverse(bs);
            Write(bs);
        }
        public void WriteBeShort(int i)
        {
            bool ok = i.FwBtw(short.MinValue, short.MaxValue);
            Assert.IsTrue(ok, "Out of range:{0}", i);
            short s = (short)i;
            byte[] bs = BitConverter.GetBytes(s);
            Array.Reverse(bs);
            Write(bs);
        }
        public int ReadBeShort()
        {
            byte[] bs = ReadBytes(2);
            // Bytes arrive high first and are reversed for BitConverter; FF FE reads as -2.
            Array.Reverse(bs);
            return BitConverter.ToInt16(bs, 0);
        }
        public int ReadBeUshort()
        {
            byte[] bs = ReadBytes(2);
            Array.Reverse(bs);
            // Same order as ReadBeShort, but unsigned: FF FE reads as 65534.
            return BitConverter.ToUInt16(bs, 0);
        }
        public int ReadBeInt()
        {
            byte[] bs = ReadBytes(4);
            Array.Reverse(bs);
            return BitConverter.ToInt32(bs, 0);
        }
        public int ReadLeShort()
        {
            byte[] bs = ReadBytes(2);
            return BitConverter.ToInt16(bs, 0);
        }
        public int ReadLeInt()
        {
            byte[] bs = ReadBytes(4);
            return BitConverter.ToInt32(bs, 0);
        }
        public string ReadAscii(int size)
        {
            return ReadAscii(size, Encoding.ASCII);
        }
        public string ReadAscii(int size, Encoding encoding)
        {
            return ReadBytes(size).stringOf(encoding);
        }
        public byte[] ReadBytes(int size)
        {
            Assert.IsTrue(IsOpen, "{0} Not Opened", PortName);

            byte[] bs = new byte[size];
            // Each byte is read separately under ReadTimeout; a timeout on any byte throws
            // TimeoutException and the bytes already read are lost to the caller.
            for (int i = 0; i < size; i++)
                bs[i] = (byte)H.ReadByte();
            return bs;
        }
        public byte[] ReadUntil(byte b)
        {
            MemoryBuffer mb = new MemoryBuffer(256);
            // Ends only when the delimiter arrives or a read throws; the delimiter is consumed but
            // not included in the result.
            for (; ; )
            {
                byte b1 = (byte)Read1Byte();
                if (b.Equals(b1))
                    break;
                mb.Append(b1);
            }
            return mb.ToBytes;
        }
        public void Write(string s)
        {
            // Converts through CharsetUtils.Change rather than the Encoding property, which
            // WriteLine and ReadLine use.
            byte[] bs = CharsetUtils.Change(s);
            Write(bs);
        }
        public void Write(int i)
        {
            // Accepts 0..255 only and sends it as a single byte.
            bool ok = i.FwBtw(byte.MinValue, byte.MaxValue);
            Assert.IsTrue(ok, "arg 0~255:{0}", i);
            byte b = (byte)i;
            Write(b);
        }
        public virtual void Write(params byte[] bs)
        {
            // Null or empty arrays are rejected and the port must be open; an override here sees
            // every typed write except WriteLine.
            Assert.NotNull(bs, "Illegal argument bs is null");
            Assert.IsTrue( bs.Length != 0, "Illegal argument bs length 0");
            Assert.IsTrue(IsOpen, "{0} Not Opened", PortName);
            H.Write(bs, 0, bs.Length);
        }
        public void WriteLine(string s)
        {
            Assert.IsTrue(IsOpen, "{0} Not Opened", PortName);
            // Appends the port's NewLine and encodes with its Encoding, bypassing the virtual
            // Write.
            H.WriteLine(s);
        }
        public string ReadLine()
        {
            Assert.IsTrue(IsOpen, "{0} Not Opened", PortName);
            return H.ReadLine();
        }
        public int Read1Byte()
        {
            Assert.IsTrue(IsOpen, "{0} Not Opened", PortName);
            return H.ReadByte();
        }
    }
}
