/*
 * A UDP endpoint. Init either binds PortNo on every local address with a large receive buffer
 * (server) or connects to IpAddr:PortNo (client), and it must run before any other call. Send
 * splits a buffer into 2048-byte datagrams. Read gathers datagrams into a 2 MB holding buffer
 * under lock1 until the requested count is met, and keeps any surplus for the next Read. Reply
 * answers the sender that Read last recorded.
 */
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.TCP;
using TORDAFEN.NET.Utils;
using System;
using System.Net;
using System.Net.Sockets;

namespace TORDAFEN.NET.V2
{
    public class UdpV2
    {
        private const int MAX_UDP_SIZE = 2048;
        private UdpClient U;
        /// <summary>
        /// Set by Receive to the sender of the latest datagram.
        /// </summary>
        private IPEndPoint iprep;
        public string IpAddr { get; set; }
        public int PortNo { get; set; }
        public int TTL { get; set; }
        public int BufferSize { get; set; }

        /// <summary>
        /// Holds bytes received but not yet returned by Read; its position marks how many are held.
        /// </summary>
        MemoryBuffer all = new MemoryBuffer(2097152); //2MB
        public Socket Sck { get { return U == null ? null : U.Client; } }

        public int Timeout
        {
            // Milliseconds; Sck is null until Init runs.
            get { return Sck.ReceiveTimeout; }
            set { Sck.ReceiveTimeout = value; }
        }

        public UdpV2()
        {
            IpAddr = "127.0.0.1";
            TTL = 8;
            PortNo = 7544;
            BufferSize = 10; // unit: MB
        }

        public void Init(bool server)
        {
            if (server)
            {
                U = new UdpClient();
                // BufferSize is in megabytes, so the default 10 asks for 10,485,760 bytes.
                U.Client.ReceiveBufferSize = BufferSize * ConstUtils.ONE_MEGA_BYTES;
                U.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPEndPoint anyIP = new IPEndPoint(IPAddress.Any, PortNo);
                U.Client.Bind(anyIP);
            }
            else
            {
                U = new UdpClient();
                U.Connect(new IPEndPoint(IPAddress.Parse(IpAddr), PortNo));
            }
            U.Ttl = (short)TTL;
            U.DontFragment = false;
        }

        object lock1 = new object();

        public void Send(MemoryBuffer mb)
        {
            // 5000 bytes go out as two 2048-byte datagrams and one of 904; a length that is an
            // exact multiple ends with an empty datagram. Sending without an endpoint uses the
            // connected remote host set by the client branch of Init.
            int unitCount = mb.Length / MAX_UDP_SIZE;
            mb.PosBegin();
            for (int i = 0; i < unitCount; i++)
                U.Send(mb.ReadBytes(MAX_UDP_SIZE), MAX_UDP_SIZE);
            byte[] rest = mb.ReadBytesRest();
            U.Send(rest, rest.Length);
        }

        public void Reply(MemoryBuffer mb)
        {
            Assert.NotNull(iprep, "Reply IPEndPoint null");
            U.Send(mb.ToBytes, mb.Length, iprep);
        }

        public void Clean()
        {
            lock (lock1)
            {
                // Read takes the position as the amount held, so rewinding drops everything held.
                all.PosBegin();
            }
        }

        public MemoryBuffer Read(int size)
        {
            lock (lock1)
            {
                try
                {
                    // Whole datagrams are appended until enough bytes are held. With nothing held,
                    // size 100 and datagrams of 60 and 80 bytes, 100 bytes are returned and the
                    // remaining 40 move to the front for the next Read.
                    while (all.Pos < size)
                        all.Append(U.Receive(ref iprep));
                    int all_len = all.Pos;
                    all.PosBegin();
                    if (size < 0) return new MemoryBuffer(0);
                    MemoryBuffer mb = new MemoryBuffer(all.ReadBytes(size));
                    
                    byte[] rest = all.ReadBytes(all_len - size);
                    all.PosBegin();
                    all.Append(rest);
                    return mb;
                }
                catch (SocketException e)
                {
                    logger.E("UdpV2 socket error,{0}", e.Message);
                    // Only a timeout is rethrown, as SocketTimeoutException; other errors are
                    // logged, and the caller gets an empty buffer.
                    if (e.SocketErrorCode == SocketError.TimedOut)
                        throw new SocketTimeoutException(e.Message);
                }
                catch (Exception e) { logger.E(e); }
                return new MemoryBuffer(0);
            }
        }

        public void Close()
        {
            try
            {
                if (U != null) U.Close();
            }
            catch (Exception) { }
        }

        private static Logger logger = Logger.GetLogger();
    } // End of class
} // End of namespace
