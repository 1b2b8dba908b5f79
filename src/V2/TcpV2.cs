/*
 * One TCP connection, either opened outward with retries (Client) or accepted from a single
 * incoming peer (Server), chosen by Comm.Active in Init. Either way, DefSckOpt stores the socket
 * in Sck and builds RR and WW over its stream. Every read and send asserts Connected first. Reads
 * block for the exact byte count, and ChkException turns socket timeouts into
 * SocketTimeoutException; short reads become EndOfStreamException. Integer reads and writes follow
 * LittleEndian, and sends flush at once and warn when the write is slow.
 */
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.LINQ;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.TCP;
using TORDAFEN.NET.Utils;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TORDAFEN.NET.V2
{
    /// <summary>
    /// TCP client/server
    /// </summary>
    public class TcpV2
    {
        /// <summary>
        /// Reader and writer are replaced on each successful DefSckOpt, and both wrap the same
        /// NetworkStream.
        /// </summary>
        private BinaryReader RR { get; set; }
        private BinaryWriter WW { get; set; }
        /// <summary>
        /// False by default, so multi-byte integers are read and sent big-endian unless this is
        /// set.
        /// </summary>
        public bool LittleEndian { get; set; }
        public Socket Sck { get; private set; }
        public TcpComm Comm { get; set; }

        public TcpV2()
        {
            Comm = new TcpComm();
        }

        /// <summary>
        /// Must run before any read or send. When Comm.Active is false, this blocks until one peer
        /// connects.
        /// </summary>
        public void Init()
        {
            Assert.IsTrue(Comm.PortNo > 0, "Comm.PortNo Not Set");

            if (Comm.Active) Client();
            else Server();
        }

        /// <summary>
        /// Init the tcp listener & listen <br/>
        /// Waiting until a client connect<br/>
        /// </summary>
        private void Server()
        {
            // Loops until one client is accepted. A SocketException, such as a port in use, is
            // logged and retried after LockUtils.WaitK(Comm.T5), and any other exception is
            // retried at once. ThreadAbortException is rethrown so that aborting the thread still
            // ends the loop.
            while (true)
            {
                try
                {
                    logger.I("TCP {0} LISTENING", Comm.PortNo);
                    TcpListener tl = new TcpListener(IPAddress.Any, Comm.PortNo);
                    try
                    {
                        tl.Start();
                        TcpClient tclt = tl.AcceptTcpClient();
                        DefSckOpt(tclt);
                    }
                    finally
                    {
                        // The listener stops after the first accept, or when listening fails, so
                        // only one client is served per Init call and a retry can bind again.
                        tl.Stop();
                    }
                    break; // success to listen
                }
                catch (SocketException se)
                {
                    logger.W("TCP {0} LISTEN ERROR {1}", Comm.PortNo, TcpUtils.GetTcpErrMsg(se));
                    LockUtils.WaitK(Comm.T5);
                    continue;
                }
                catch (ThreadAbortException ex1) { throw ex1; }
                catch (Exception ex) { logger.E(ex); continue; }
            }
        }

        /// <summary>
        /// Client는 Retry하며 Connect를 기다린다.
        /// </summary>
        private void Client()
        {
            // T2 is the connect wait in seconds, multiplied by 1000 in TryClient, and is raised to
            // at least 2.
            if (Comm.T2 < 2) Comm.T2 = 2;

            // With RetryCnt of zero or less, no attempt is made. After the last failed attempt the
            // method returns quietly, so callers must check Connected.
            for (int i = 0; i < Comm.RetryCnt; i++)
            {
                int currPort = Comm.PortNo;
                try
                {
                    // Each attempt shifts the port by LinqEx.remain(i, Comm.RollCnt). The finally
                    // block restores Comm.PortNo, so the configured port is unchanged after the
                    // call, even when an exception escapes.
                    Comm.PortNo = currPort + LinqEx.remain(i, Comm.RollCnt);
                    var logTime = SwUtils.T;
                    lock (this) { TryClient(); }
                    if (Connected) return;
                    // Spaces attempts Comm.T5 seconds apart, measured from each attempt's start.
                    // With T5 of 5 and an attempt taking 2000 ms, the wait is 3000 ms; an attempt
                    // longer than the interval is followed at once by the next.
                    int wait = Comm.T5 * 1000 - (int)SwUtils.Elapsed(logTime);
                    if (wait > 0) LockUtils.Wait(wait);
                }
                finally
                {
                    Comm.PortNo = currPort;
                }
            }
        }

        public bool KeepAlive
        {
            set
            {
                // Without a connection the value is dropped; it is not kept for later sockets.
                if (Connected)
                    Sck.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value);
            }
        }

        /// <summary>
        /// 논블로킹 연결 시도
        /// </summary>
        private void TryClient()
        {
            TcpClient tclt = new TcpClient();
            tclt.Client.Ttl = 32;
            var logTime = SwUtils.T;
            logger.I("TCP {0} CONNECTING", Comm.Ipe);

            // Connecting asynchronously lets the wait below cap the attempt at T2 seconds.
            var ar = tclt.BeginConnect(Comm.Ip, Comm.PortNo, null, null);
            var hdl = ar.AsyncWaitHandle;
            ar.AsyncWaitHandle.WaitOne(Comm.T2 * 1000, false);
            try
            {
                // Runs whether or not the wait timed out; DefSckOpt configures the socket only if
                // it connected.
                DefSckOpt(tclt);
                if (Connected)
                {
                    logger.I("TCP {0},{1} CONNECTED {2}", Sck.RemoteEndPoint, Sck.LocalEndPoint, SwUtils.F(logTime));
                    // EndConnect completes the asynchronous operation started above; on failure
                    // the client is closed instead, leaving Connected false.
                    tclt.EndConnect(ar);
                }
                else
                {
                    logger.I("TCP {0} CONNECT ERROR {1}", Comm.Ipe, SwUtils.F(logTime));
                    tclt.Close();
                }
            }
            catch (ThreadAbortException ex) { throw ex; }
            catch (Exception ex) { logger.E(ex); }
            finally { hdl.Close(); }
        }

        /// <summary>
        /// 콜 할때마다 변경 됨, 연결에 실패 하더라도 참조는 남아 있음
        /// </summary>
        /// <param name="tclt"></param>
        protected internal void DefSckOpt(TcpClient tclt)
        {
            Sck = tclt.Client;
            if (Connected)
            {
                // NoDelay turns off Nagle batching so small packets leave at once, and the linger
                // option lets Close wait up to 1 second for unsent data.
                tclt.NoDelay = true;
                tclt.LingerState = new LingerOption(true, 1);
                // Comm.T6 is in seconds; a value of zero or less means reads block with no timeout
                // (-1).
                Sck.ReceiveTimeout = Comm.T6 > 0 ? Comm.T6 * 1000 : -1;

                WW = new BinaryWriter(tclt.GetStream());
                RR = new BinaryReader(tclt.GetStream());
            }
        }

        public void Close()
        {
            if (Sck == null) return;

            // Each step has its own try, so a failure such as RemoteEndPoint throwing on a socket
            // that never connected does not skip shutdown and close. Sck is not cleared, and
            // Connected reports false afterwards.
            try { logger.I("TCP {0},{1} CLOSED", Sck.RemoteEndPoint, Sck.LocalEndPoint); }
            catch (Exception) { }

            try { Sck.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }

            try { Sck.Close(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Read buffer clean
        /// </summary>
        public int Clean()
        {
            try
            {
                if (!Connected) return 0;
                // Discards only bytes the socket already holds and never waits for more. It
                // returns the number dropped, or 0 when not connected or on any error.
                var ignored = Sck.Available;
                if (ignored > 0) Ignore(ignored);
                return ignored;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// 수신 무시
        /// </summary>
        /// <param name="size"></param>
        public void Ignore(int size)
        {
            Read(size);
        }

        /// <summary>
        /// 정수 수신
        /// </summary>
        public virtual int ReadInt(int size)
        {
            Assert.IsTrue(Connected, "Not connected");
            Assert.IsTrue(size.FwBtw(1, 4), "size  1~4");

            try
            {
                // With LittleEndian, BinaryReader's own little-endian reads are used, so bytes 01
                // 02 give 513 for size 2; otherwise the bytes go into a MemoryBuffer and are
                // decoded there. Sizes 1 and 2 give unsigned values; size 4 gives a signed int.
                switch (size)
                {
                    case 1:
                        return RR.ReadByte() & 0xff;
                    case 2:
                        return LittleEndian ? RR.ReadUInt16() : Read(2).ReadBeUshort();
                    case 3:
                        return LittleEndian ? Read(3).ReadLeInt3() : Read(3).ReadBeInt3();
                    default:
                        return LittleEndian ? RR.ReadInt32() : Read(4).ReadBeInt();
                }
            }
            catch (IOException ioe)
            {
                throw ChkException(ioe);
            }
        }

        private IOException ChkException(IOException e)
        {
            // A timeout arrives as an IOException wrapping a SocketException that carries the
            // code. Any other error is returned unchanged, and the caller throws whatever comes
            // back.
            if (e.InnerException is SocketException)
            {
                SocketException e2 = (SocketException)e.InnerException;
                switch (e2.SocketErrorCode)
                {
                    case SocketError.TimedOut:
                    case SocketError.WouldBlock: // a receive timeout as Mono on Linux reports it
                        return new SocketTimeoutException(e.Message);
                }
            }
            return e;
        }

        /// <summary>
        /// byte수신
        /// </summary>
        public virtual MemoryBuffer Read(int size)
        {
            Assert.IsTrue(size >= 0, "Invalid read size, {0}", size);
            // A zero size returns an empty buffer without touching the socket, even when not
            // connected.
            if (size < 1) return new MemoryBuffer(0);
            Assert.IsTrue(Connected, "Not connected");

            try
            {
                var rs = RR.ReadBytes(size);
                // ReadBytes blocks until size bytes arrive or the stream ends, so fewer bytes
                // means the peer closed the connection.
                if (size != rs.Length)
                    throw new EndOfStreamException(LinqEx.format("EndOfStreamException exp[{0}] read[{1}]", size, rs.Length));
                return new MemoryBuffer(rs);
            }
            catch (IOException ioe)
            {
                throw ChkException(ioe);
            }
        }

        /// <summary>
        /// Same rules as Read, but the raw array is returned without a MemoryBuffer wrapper.
        /// </summary>
        internal byte[] _Read(int size)
        {
            Assert.IsTrue(size >= 0, "Invalid read size, {0}", size);
            if (size < 1) return new byte[0];
            Assert.IsTrue(Connected, "Not connected");

            try
            {
                var rs = RR.ReadBytes(size);
                if (size != rs.Length)
                    throw new EndOfStreamException(LinqEx.format("EndOfStreamException exp[{0}] read[{1}]", size, rs.Length));
                return rs;
            }
            catch (IOException ioe)
            {
                throw ChkException(ioe);
            }
        }

        /// <summary>
        /// 패킷 파서 지정된 문자열까지 수신, 지정된 문자 미포함, Blocking 기능 사용 안됨
        /// </summary>
        public MemoryBuffer ReadTo(byte etx)
        {
            Assert.IsTrue(Connected, "Not connected");
            try
            {
                MemoryBuffer ms = new MemoryBuffer(256);
                while (true)
                {
                    // Reads one byte at a time, so bytes after etx stay unread; for input A B etx
                    // the buffer holds A B. If the stream ends first, ReadByte throws
                    // EndOfStreamException, which ChkException passes through.
                    byte b = RR.ReadByte();
                    if (b == etx) break;
                    ms.Append(new byte[] { b });
                }
                // Rewinds so the caller reads from the first collected byte.
                ms.PosChange(0);
                return ms;
            }
            catch (IOException ioe)
            {
                throw ChkException(ioe);
            }
        }

        public bool Connected
        {
            get
            {
                if (Sck == null) return false;
                return Sck.Connected;
            }
        }

        /// <summary>
        /// 바이트 배열 전송
        /// </summary>
        public virtual void Send(MemoryBuffer mb)
        {
            Assert.IsTrue(Connected, "Not connected");
            long logTime = SwUtils.T;
            // MemoryStream.WriteTo writes the whole stream content regardless of its current
            // position.
            mb.MemStream.WriteTo(WW.BaseStream);
            WW.Flush();
            if (SwUtils.Gt(logTime, 1000))
                logger.W("TcpV2 Send Delay {0} {1}byte", SwUtils.F(logTime), mb.Length);
        }

        /// <summary>
        /// 바이트 배열 전송
        /// </summary>
        public virtual void Send(params byte[] bs)
        {
            Send(bs, 0, bs.Length);
        }

        /// <summary>
        /// 정수 전송
        /// </summary>
        public void Send(int i)
        {
            byte[] bs = BitConverter.GetBytes(i);
            // BitConverter gives host byte order; on a little-endian host with LittleEndian false,
            // 258 goes out as 00 00 01 02.
            if (!LittleEndian) Array.Reverse(bs);
            Send(bs);
        }

        internal void Send(byte[] bs, int offset, int size)
        {
            Assert.IsTrue(Connected, "Not connected");
            long logTime = SwUtils.T;
            WW.Write(bs, offset, size);
            WW.Flush();
            if (SwUtils.Gt(logTime, 1000))
                logger.W("TcpV2 Send Delay {0} {1}byte", SwUtils.F(logTime), bs.Length);
        }

        public virtual void ChgTimeout(bool infinite)
        {
            if (Connected)
            {
                if (infinite)
                {
                    if (Sck.ReceiveTimeout != -1)
                        Sck.ReceiveTimeout = -1;
                }
                else
                {
                    // With T6 of zero or less, the current timeout is left as it is.
                    if (Comm.T6 > 0)
                        Sck.ReceiveTimeout = Comm.T6 * 1000;
                }
            }
        }

        private static Logger logger = Logger.GetLogger();
    } // End of TcpV2

} // End of namespace
