/*
 * Wraps a SerialPort for blocking, byte-level exchanges. Init opens the port, and Send writes
 * MemoryBuffer contents. Read, ReadTo and Ignore pull bytes one at a time, and each asserts that
 * the port is open first. Clean discards both driver buffers, and Close shuts the port, logging a
 * failure rather than throwing it.
 */
using System;
using System.IO.Ports;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Utils;

namespace TORDAFEN.NET.V2
{
    public class SerialV2
    {
        private static Logger logger = Logger.GetLogger();
        
        public SerialV2()
        {
            Name = string.Empty;
            H = new SerialPort();
            // Both timeouts are 2000 ms, so a ReadByte or Write that stalls that long throws a
            // TimeoutException out of the read and send methods.
            H.WriteTimeout = H.ReadTimeout = 2000;
        }

        public SerialPort H { get; set; }
        public string Name { get; set; }

        public void Init()
        {
            Assert.IsFalse(H.IsOpen, "{0} already inited", this);
            H.Open();
            logger.I("{0} inited", this);
        }

        public void Send(params byte[] bb)
        {
            Send(new MemoryBuffer(bb));
        }

        public void Send(MemoryBuffer mb)
        {
            // An empty buffer returns before the open check, so sending nothing to a closed port
            // does not fail.
            if (mb.Length==0) return;
            Assert.IsTrue(H.IsOpen, "{0} not init", this);
            H.Write(mb.ToBytes, 0, mb.Length);
        }

        public MemoryBuffer Read(int size)
        {
            Assert.IsTrue(H.IsOpen, "{0} not init", this);
            MemoryBuffer mb = new MemoryBuffer(size);
            for (int i = 0; i < size; i++)
                mb.Append(H.ReadByte());
            // Rewinds so the caller reads from the first received byte.
            mb.PosChange(0);
            return mb;
        }

        public MemoryBuffer ReadTo(byte b)
        {
            Assert.IsTrue(H.IsOpen, "{0} not init", this);
            MemoryBuffer mb = new MemoryBuffer(128);
            while (true)
            {
                byte vread = (byte)H.ReadByte();
                // The delimiter is consumed but never stored; e.g. bytes 65, 66, 10 read with b =
                // 10 give a two-byte buffer.
                if (b.Equals(vread))
                    break;
                mb.Append(vread);
            }
            mb.PosChange(0);
            return mb;
        }

        public void Ignore(int size)
        {
            Assert.IsTrue(H.IsOpen, "{0} not init", this);
            for (int i = 0; i < size; i++)
                H.ReadByte();
        }

        public void Close()
        {
            try
            {
                H.Close();
            }
            catch (Exception e)
            {
                logger.E(e.Message);
            }
        }

        public void Clean()
        {
            CleanIn();
            CleanOut();
        }

        private void CleanIn()
        {
            H.DiscardInBuffer();
        }

        private void CleanOut()
        {
            H.DiscardOutBuffer();
        }

        public override string ToString()
        {
            return "Serial {0},{1}".format(Name, H.PortName);
        }
    }
}
