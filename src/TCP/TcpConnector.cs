/*
 * Another TCP wrapper. It connects to IpAddress:Port and reads and writes through a BinaryReader
 * and BinaryWriter. Connect(TcpComm) runs either timed connect attempts over rotating ports or
 * repeated listen-and-accept, then applies a receive timeout of T6 seconds. Every successful path
 * ends in SetTcpClient, which sets Socket, Reader and Writer for the read and write methods. State
 * messages go to OnTcpStateChanged when it has subscribers, otherwise to the logger. Writes are
 * serialized on lockRW; reads take no lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TORDAFEN.NET;
using TORDAFEN.NET.LINQ;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.Concurrent;

namespace TORDAFEN.NET.TCP {
    public class TcpConnector {
        private static Logger logger = Logger.GetLogger();
        private string ipAddress = "127.0.0.1";
        private TcpListener listener;
        /// <summary>
        /// Guards WriteFlush only; no read takes this lock.
        /// </summary>
        private readonly object lockRW = new object();

        internal BinaryReader Reader { get; set; }
        internal BinaryWriter Writer { get; set; }
        public event Action<string> OnTcpStateChanged;

        public int Port { get; set; }
        public string IpAddress {
            get {
                return ipAddress;
            }
            // Trims the value and maps "localhost" in any case to 127.0.0.1. Empty values fail the
            // Assert. Other names are stored as given, and IPClient can't parse them.
            set {
                Assert.IsFalse(value.empty(), "IpAddress must not be null");
                string ip = value.Trim();
                if (ip.ToLower().Equals("localhost")) ip = "127.0.0.1";
                ipAddress = ip;
            }
        }

        /// <summary>
        /// Active mode: attempt i sets Port to the base port offset by remain(i, RollCnt) and
        /// allows T5 seconds for the connect. Port is reset to the base in finally even after
        /// success, so afterwards Port and IPClient show the base port, not the one actually
        /// connected.
        /// </summary>
        public void Connect(TcpComm v) {
            if (v.Active) {
                this.IpAddress = v.Ip;
                var baseport = this.Port = v.PortNo;
                try {
                    for (int i = 0; i < v.RetryCnt; i++) {
                        this.Port = baseport + LinqEx.remain(i, v.RollCnt);
                        var t = SwUtils.T;
                        lock (this) {
                            TryOnceConnectUntilTimeout(v.T5 * 1000);
                        }
                        if (Connected) {
                            ChangeRecvTimeout(v.T6 * 1000);
                            break;
                        } else {
                            // Pads a failed attempt to T5 seconds. For example, with T5 = 5 and an
                            // attempt that returned after 1200 ms, rest = 3800. A full-timeout
                            // failure leaves rest <= 0 and no extra wait.
                            int rest = (v.T5 * 1000) - (int)SwUtils.Elapsed(t); // connect + wait
                            if (rest > 0)
                                LockUtils.Wait(rest);
                        }
                    }
                } finally {
                    this.Port = baseport;
                }
            } else {
                // Passive mode: each attempt blocks in TryToListen until a client connects or
                // listening fails. Failures pause for LockUtils.WaitK(v.T5) before the next
                // attempt.
                this.Port = v.PortNo;
                for (int i = 0; i < v.RetryCnt; i++) {
                    TryToListen();
                    if (Connected) {
                        ChangeRecvTimeout(v.T6 * 1000);
                        break;
                    } else {
                        LockUtils.WaitK(v.T5);
                    }
                }
            }
        }

        /// <summary>
        /// BitConverter gives host byte order, so the reversal produces big-endian on little-endian
        /// hosts; 1 is sent as 00 00 00 01 there.
        /// </summary>
        public void WriteBeInt(int i) {
            byte[] bytes = System.BitConverter.GetBytes(i);
            System.Array.Reverse(bytes);
            WriteFlush(bytes);
        }

        public void WriteAscii(string s) {
            WriteAscii(s, System.Text.Encoding.ASCII);
        }

        public void WriteAscii(string s, Encoding encode) {
            byte[] bsMsg = CharsetUtils.Change(s, encode);
            WriteFlush(bsMsg);
        }

        public virtual void WriteFlush(byte[] bs) {
            WriteFlush(bs, 0, bs.Length);
        }

        internal void Flush(MemoryBuffer mb) {
            WriteFlush(mb.ToBytes);
        }

        /// <summary>
        /// Requires a connection. Writes and flushes under lockRW and warns when that took over a
        /// second. IOExceptions, timeouts included, reach the caller unchanged.
        /// </summary>
        public void WriteFlush(byte[] bs, int offset, int size) {
            Assert.IsTrue(Connected, "Not connected");
            var t = SwUtils.T;
            lock (lockRW) {
                // SocketTimeout
                Writer.Write(bs, offset, size);
                Writer.Flush();
            }
            if (SwUtils.Gt(t, 1000))
                logger.W("TcpWrite Delay {0} {1}byte offset:{2} total:{3}", SwUtils.F(t), size, offset, bs.Length);
        }

        private void WriteAsync(byte[] bs) {
            // Passes the socket as async state; CbWriteAsync casts it back and calls EndSend,
            // which rethrows any send error on the callback thread.
            Socket.BeginSend(bs, 0, bs.Length, SocketFlags.None,
                new AsyncCallback(CbWriteAsync), Socket);
        }

        private void CbWriteAsync(IAsyncResult iar) {
            Socket socket = (Socket)iar.AsyncState;
            socket.EndSend(iar);
        }

        /// <summary>
        /// Discards the bytes already buffered and returns their count. Unlike Tcp4.Clean it
        /// catches nothing, so it needs a live Socket.
        /// </summary>
        public int CleanIn() {
            // SocketTimeout
            var size = Socket.Available;
            if (size > 0)
                ReadBytes(size);
            return size;
        }

        public int Read1Byte() {
            return ReadByte() & 0xFF;
        }

        public byte ReadByte() {
            // SocketTimeout
            return Reader.ReadByte();
        }

        public virtual byte[] ReadBytes(int size) {
            // Sizes below 1 return an empty array. Otherwise it blocks until size bytes arrive,
            // and a short result means the stream ended.
            if (size < 1) return new byte[0];
            // SocketTimeout
            byte[] bs = this.Reader.ReadBytes(size);

            if (!bs.Length.Equals(size))
                throw new EndOfStreamException(LinqEx.format("EndOfStreamException exp[{0}] read[{1}]", size, bs.Length));
            return bs;
        }

        /// <summary>
        /// Rewinds to position 0 so the caller decodes from the first byte read.
        /// </summary>
        public MemoryBuffer ReadBuf(int size) {
            var mb = new MemoryBuffer(size);
            mb.Append(this.ReadBytes(size));
            mb.PosChange(0);
            return mb;
        }

        /// <summary>
        /// The delimiter is consumed but not returned. End of stream before it arrives throws
        /// EndOfStreamException.
        /// </summary>
        public virtual byte[] ReadUntil(byte b) { // SocketTimeout
            var tmb = new MemoryBuffer(512);
            while (true) {
                var x = this.ReadByte();
                if (b.Equals(x)) {
                    break;
                }
                tmb.Append(x);
            }
            return tmb.ToBytes;
        }

        public string ReadUntilAscii(byte b) { // SocketTimeout
            var bs = this.ReadUntil(b);
            // Nulls are replaced with spaces in place, before CharsetUtils.Change converts the
            // bytes.
            BitUtils.ReplaceNullToSpace(bs);
            return CharsetUtils.Change(bs);
        }

        public string ReadAscii(int size) {
            return this.ReadAscii(size, System.Text.Encoding.ASCII);
        }

        public string ReadAscii(int size, Encoding encoding) {
            // SocketTimeout
            return this.ReadBuf(size).ReadAscii(size, encoding);
        }

        /// <summary>
        /// BinaryReader always reads little-endian, whatever the host order.
        /// </summary>
        public int ReadLeUshort() {
            // SocketTimeout
            return this.Reader.ReadUInt16();
        }

        public int ReadLeShort() {
            // SocketTimeout
            return this.Reader.ReadInt16();
        }

        public int ReadLeInt() {
            // SocketTimeout
            return this.Reader.ReadInt32();
        }

        /// <summary>
        /// Big endian(2byte) 입력 받음
        /// </summary>
        /// <returns></returns>
        public int ReadBeShort() {
            // SocketTimeout
            return this.ReadBuf(2).ReadBeShort();
        }

        public int ReadBeUshort() {
            // SocketTimeout
            return this.ReadBuf(2).ReadBeUshort();
        }

        /// <summary>
        /// Reads little-endian and converts with NetworkToHostOrder. On a little-endian host the
        /// bytes 00 00 01 00 give 65536, which is then swapped to 256.
        /// </summary>
        public int ReadBeInt() {
            // SocketTimeout
            return IPAddress.NetworkToHostOrder(this.ReadLeInt());
        }

        public IPEndPoint IPClient {
            get {
                // Needs a literal IP. A failed parse is logged and ErrEp is returned.
                try {
                    return new IPEndPoint(IPAddress.Parse(ipAddress), Port);
                } catch (System.Exception e) {
                    logger.E(e.Message);
                    return this.ErrEp;
                }
            }
        }
        private IPEndPoint ErrEp { get { return new IPEndPoint(IPAddress.Any, 0); } }

        public EndPoint EpRemote {
            get {
                // Returns the placeholder when there is no socket or RemoteEndPoint throws, as on
                // a closed or unconnected socket.
                if (Socket == null) return ErrEp;
                try {
                    return Socket.RemoteEndPoint;
                } catch (System.Exception e) {
                    logger.E(e.Message);
                    return this.ErrEp;
                }
            }
        }

        public virtual bool Connected {
            get {
                if (Socket == null) return false;
                return Socket.Connected;
            }
        }

        public void StopListen() {
            // Errors from stopping are logged, not thrown.
            try { if (this.listener != null) listener.Stop(); } catch (System.Exception e) { logger.E(e); }
        }

        //   호출 전 Port 및 IP 를 설정해 줘야 함
        public void TryToListen() {
            // Binds all interfaces on Port; IpAddress isn't used here. It blocks until one client
            // arrives, and the finally block stops the listener after the accept or any error.
            // Socket errors pause LockUtils.WaitK(1). ThreadAbortException is rethrown. Other
            // errors, including an unset Port, are only logged, so callers must check Connected.
            try {
                ChkTcpInfo();
                IPAddress ipAdd = IPAddress.Any;
                this.listener = new TcpListener(ipAdd, this.Port);
                this.listener.Start();

                LogOrEvent("TCP LISTENING {0}", Port);
                TcpClient client = this.listener.AcceptTcpClient();
                LogOrEvent("TCP CONNECTED {0}<{1}", Port, client.Client.RemoteEndPoint);

                this.SetTcpClient(client);
            } catch (SocketException se) {
                LogOrEvent("TCP LISTEN ERROR PASSIVE({0}) ERRCODE:{1} {2}", Port, se.ErrorCode, se.Message);
                LockUtils.WaitK(1);
            } catch (ThreadAbortException e) {
                throw e;
            } catch (System.Exception e) {
                logger.E(e);
                LogOrEvent("TCP LISTEN ERROR PASSIVE({0}) {1}", Port, e.Message);
            } finally {
                StopListen();
            }
        }

        public Socket Socket { get; private set; }
        public int Available { get {
                try {
                    // -1 means no socket or a failed query, which keeps it distinct from 0 bytes
                    // pending.
                    return Socket == null ? -1 : Socket.Available; // SocketTimeout
                } catch (System.Exception) {
                    return -1;
                }
            }
        }

        public virtual void TryToConnect(int sleep_ms) {
            this.TryToConnect(int.MaxValue, sleep_ms);
        }

        /// <summary>
        /// Each attempt uses a blocking Connect with no timeout of its own, and every attempt
        /// except the last is followed by a sleep of sleep_ms. Non-socket exceptions, including a
        /// failed Assert, are logged and swallowed, so success shows only through Connected.
        /// </summary>
        public virtual void TryToConnect(int retryCount, int sleep_ms) {
            try {
                Assert.IsTrue(retryCount > 0, "RetryCount > 0");

                ChkTcpInfo();
                for (int i = 0; i < retryCount; i++) {
                    TcpClient client = new TcpClient();
                    try {
                        LogOrEvent("TCP {0} CONNECTING", IPClient);
                        client.Connect(IPClient);
                        this.SetTcpClient(client);
                        LogOrEvent("TCP {0}>{1} CONNECTED", client.Client.LocalEndPoint, IPClient);
                        break;
                    } catch (SocketException se) {
                        LogOrEvent("TCP {0} CONNECT ERROR ERRCODE:{1} {2}", IPClient, se.ErrorCode, se.Message);
                        client.Close();
                        if (i < retryCount - 1)
                            LockUtils.Wait(sleep_ms);
                    }
                }
            } catch (ThreadAbortException e) {
                throw e;
            } catch (System.Exception e) {
                logger.E(e);
            }
        }

        private void ChkTcpInfo() {
            Assert.IsTrue(Port > 0, "TCP Port Not Set");
        }

        /// <summary>
        /// Mirrors Tcp4.DefSckOpt but leaves the socket's timeouts unchanged. Socket is replaced
        /// even when cl isn't connected.
        /// </summary>
        public void SetTcpClient(TcpClient cl) {
            Socket = cl.Client;
            if (Connected) {
                cl.NoDelay = true;
                cl.LingerState = new LingerOption(true, 1);
                this.Writer = new BinaryWriter(cl.GetStream());
                this.Reader = new BinaryReader(cl.GetStream());
            }
        }

        /// <summary>
        /// One blocking attempt. Every error except ThreadAbortException is reported through
        /// LogOrEvent and not thrown.
        /// </summary>
        public void TryOneConnect() {
            TcpClient client = null;
            try {
                ChkTcpInfo();
                client = new TcpClient();
                LogOrEvent("TCP CONNECTING {0}", IPClient);
                client.Connect(IPClient);
                this.SetTcpClient(client);
                LogOrEvent("TCP CONNECTED {0}>{1}", client.Client.LocalEndPoint, IPClient);
            } catch (SocketException se) {
                LogOrEvent("TCP CONNECT ERROR {0} ({1}) {2}", IPClient, se.ErrorCode, se.Message);
                client?.Close();
            } catch (ThreadAbortException e) {
                throw e;
            } catch (System.Exception e) {
                LogOrEvent("TCP CONNECT ERROR {0} {1}", IPClient, e.Message);
            }
        }

        public virtual void TryOnceConnectUntilTimeout(int timeout) {
            // Floors the wait at 1500 ms; T5 = 1 gives 1000 ms, which becomes 1500.
            if (timeout < 1500) {
                timeout = 1500;
            }
            ChkTcpInfo();
            LogOrEvent("TCP {0} CONNECTING", IPClient);
            TcpClient client = new TcpClient();
            var t = SwUtils.T;
            // Connects by the IpAddress string, unlike the IPEndPoint used by the blocking
            // connects. ChkTcpInfo and BeginConnect sit outside the try, so their exceptions reach
            // the caller.
            IAsyncResult result = client.BeginConnect(IpAddress, Port, null, null);
            WaitHandle handle = result.AsyncWaitHandle;
            result.AsyncWaitHandle.WaitOne(timeout, false);
            try {
                this.SetTcpClient(client);
                if (Connected) {
                    LogOrEvent("TCP {0}>{1} CONNECTED {2}", client.Client.LocalEndPoint, IPClient, SwUtils.F(t));
                    client.EndConnect(result);
                } else {
                    LogOrEvent("TCP {0} CONNECT ERROR {1}", IPClient, SwUtils.F(t));
                    // On failure both the adopted socket and the client are closed, then it pauses
                    // LockUtils.WaitK(1).
                    CloseSocket();
                    client.Close();
                    LockUtils.WaitK(1);
                }
            } catch (ThreadAbortException e) {
                throw e;
            } catch (System.Exception e) {
                logger.E(e);
            } finally {
                handle.Close();
            }
        }

        private void LogOrEvent(string format, params object[] args) {
            // A message goes to the event or to the log, never to both.
            var msg = LinqEx.format(format, args);
            if (OnTcpStateChanged == null)
                logger.I(msg);
            else
                DelegateUtils.Invoke(OnTcpStateChanged, msg);
        }

        // SetTimeout https://msdn.microsoft.com/ko-kr/library/system.net.sockets.tcpclient.sendtimeout(v=vs.110).aspx 
        public void ChangeRecvTimeout(int ms) {
            // With a null socket the Assert fails and the error is logged, not thrown.
            QuietChgRecvTimeout(Socket, ms);
        }

        public void ChangeTimeout(int ms) {
            QuietChgRecvTimeout(Socket, ms);
            QuietChgSendTimeout(Socket, ms);
        }

        public virtual void CloseSocket() {
            if (Socket == null) return;
            // Connected is captured before shutdown, so CLOSED is logged only for a socket that
            // was connected. All errors are ignored.
            var wasConnected = Connected;
            try {
                Socket.Shutdown(SocketShutdown.Both);
            } catch (System.Exception) { };
            try {
                Socket.Close();
            } catch (System.Exception) { };
            if (wasConnected)
                logger.I("TCP {0} CLOSED", IPClient);
        }

        /// <summary>
        /// A disposed socket is logged as a failed connect. Any other error, such as the Assert
        /// failing on a null socket, is logged as an error.
        /// </summary>
        private void QuietChgRecvTimeout(Socket socket, int ms) {
            try {
                Assert.NotNull(socket, "Socket is null, timeout valid after conntected");
                socket.ReceiveTimeout = ms;
            } catch (ObjectDisposedException e) {
                logger.W("{0}/{1} connect fail, {2}", IpAddress, Port, e.Message);
            } catch (System.Exception e) {
                logger.E(e);
            }
        }
        private void QuietChgSendTimeout(Socket socket, int ms) {
            try {
                Assert.NotNull(socket, "Socket is null, timeout valid after conntected");
                // Any failure is swallowed without logging.
                socket.SendTimeout = ms;
            } catch (System.Exception) { };
        }
    }
}
