/*
 * Wraps a single TCP socket that is opened from a TcpComm. Init either dials out with retries over
 * a rotating port range or listens until one client is accepted. Both paths end in DefSckOpt,
 * which sets Sck, RR and WW, so Init must succeed before any read or send. Reads block until the
 * receive timeout of Comm.T6 seconds, and timeouts surface as SocketTimeoutException. Multi-byte
 * integers follow LittleEndian. Sends are serialized on lock1, while reads take no lock.
 */
using TORDAFEN.NET;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.LINQ;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.Utils;

namespace TORDAFEN.NET.TCP {
    public class Tcp4 {
        private static Logger logger = Logger.GetLogger();
        public TcpComm Comm { get; set; }
        /// <summary>
        /// False until DefSckOpt has set Sck. Otherwise it reports Socket.Connected, which reflects
        /// the state as of the last socket operation.
        /// </summary>
        public bool Connected { get { return Sck == null ? false : Sck.Connected; } }
        public bool LittleEndian { get; set; }
        /// <summary>
        /// Caps one ReadBytes request (10 MiB by default). A garbled length field then fails with
        /// an IOException instead of allocating or waiting for a huge block.
        /// </summary>
        public int MaxBufSize { get; set; }
        private BinaryReader RR { get; set; }
        public Socket Sck { get; private set; }
        private BinaryWriter WW { get; set; }
        /// <summary>
        /// Held across each whole write and flush, so concurrent Send calls don't interleave their
        /// bytes on the wire.
        /// </summary>
        private Object lock1 = new Object();

        public Tcp4() {
            Comm = new TcpComm();
            MaxBufSize = 10 * 1024 * 1024;
        }

        /// <summary>
        /// true makes receives wait forever (-1). false restores Comm.T6 seconds, but only when T6
        /// &gt; 0, so with T6 &lt;= 0 the current timeout stays. Does nothing while disconnected.
        /// </summary>
        public virtual void ChgTimeout(bool infinite) {
            if (Connected) {
                if (infinite) {
                    if (Sck.ReceiveTimeout != -1) {
                        Sck.ReceiveTimeout = -1;
                    }
                } else {
                    if (Comm.T6 > 0) {
                        Sck.ReceiveTimeout = Comm.T6 * 1000;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a receive timeout (inner SocketError.TimedOut, or WouldBlock as Mono on Linux
        /// reports it) to SocketTimeoutException; every other IOException is returned unchanged.
        /// </summary>
        private IOException ChkException(IOException e) {
            if (e.InnerException is SocketException) {
                var i = e.InnerException as SocketException;
                if (i != null && (i.SocketErrorCode == SocketError.TimedOut || i.SocketErrorCode == SocketError.WouldBlock)) {
                    return new SocketTimeoutException(e.Message);
                }
            }
            return e;
        }

        /// <summary>
        /// Discards whatever is already buffered by reading exactly Sck.Available bytes, and
        /// returns that count. A disconnected socket or any exception, including a timeout during
        /// the read, yields 0.
        /// </summary>
        public int Clean() {
            try {
                if (Connected) {
                    var n = Sck.Available;
                    if (n > 0) {
                        Ignore(n);
                    }
                    return n;
                } else {
                    return 0;
                }
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>
        /// Makes up to Comm.RetryCnt attempts. Attempt i uses Comm.PortNo offset by
        /// LinqEx.remain(i, Comm.RollCnt). The finally block puts the base port back into Comm
        /// after every attempt, including the successful one.
        /// </summary>
        private void Client() {
            // TryTcpClient waits T2 * 1000 ms for the connect, so T2 is raised to at least 2
            // seconds. This writes the new value back into Comm.
            if (Comm.T2 < 2) {
                Comm.T2 = 2;
            }
            for (int i = 0; i < Comm.RetryCnt; i++) {
                int chan = Comm.PortNo;
                try {
                    Comm.PortNo = chan + LinqEx.remain(i, Comm.RollCnt);
                    var msT = SwUtils.T;
                    lock (this) {
                        TryTcpClient();
                    }
                    if (!Connected) {
                        // Pads each failed attempt to T5 seconds in total. For example, with T5 =
                        // 5 and a refusal after 300 ms, msRest = 4700. An attempt that took longer
                        // than T5 gets no wait.
                        int msRest = (Comm.T5 * 1000) - (int)SwUtils.Elapsed(msT); // connect + wait
                        if (msRest > 0) {
                            LockUtils.Wait(msRest);
                        }
                    } else {
                        break;
                    }
                } finally {
                    Comm.PortNo = chan;
                }
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure in one does not skip the rest; RemoteEndPoint,
        /// for instance, can throw on an unconnected socket. Sck is kept after closing.
        /// </summary>
        public void Close() {
            if (Sck == null) {
                return;
            }
            try {
                logger.I("TCP {0},{1} CLOSED", Sck.RemoteEndPoint, Sck.LocalEndPoint);
            } catch (Exception e) {
                logger.E(e);
            }
            try {
                Sck.Shutdown(SocketShutdown.Both);
            } catch (Exception e) {
                logger.E(e);
            }
            try {
                Sck.Close();
            } catch (Exception e) {
                logger.E(e);
            }
        }

        /// <summary>
        /// Always adopts the client's socket as Sck, connected or not. Only a connected socket gets
        /// no-delay, a 1 s linger, a receive timeout of T6 seconds (infinite when T6 &lt;= 0) and a
        /// fresh reader and writer over the client's stream.
        /// </summary>
        public void DefSckOpt(TcpClient clt) {
            this.Sck = clt.Client;
            if (Connected) {
                clt.NoDelay = true;
                clt.LingerState = new LingerOption(true, 1);
                Sck.ReceiveTimeout = (Comm.T6 > 0) ? Comm.T6 * 1000 : -1;
                WW = new BinaryWriter(clt.GetStream());
                RR = new BinaryReader(clt.GetStream());
            }
        }

        /// <summary>
        /// Discards by reading, so it blocks, and it can time out or hit end of stream like any
        /// read.
        /// </summary>
        public void Ignore(int size) {
            this.ReadBytes(size);
        }

        /// <summary>
        /// PortNo must be positive. Server blocks until a client arrives. Client can return still
        /// unconnected after RetryCnt failures, so callers must check Connected.
        /// </summary>
        public void Init() {
            Assert.IsTrue(Comm.PortNo > 0, "Comm.PortNo not set");
            if (Comm.Active) {
                Client();
            } else {
                Server();
            }
        }

        // https://docs.microsoft.com/ko-kr/windows/win32/winsock/sio-keepalive-vals?redirectedfrom=MSDN
        public void KeepAlive(float idleTimeSecond, float interval = 2f) {
            // Only logs a warning when T6 > 0; the keepalive is still applied.
            if (Comm.T6 > 0) {
                logger.W("KeepAlive T6(0 or -1) recommend");
            }
            if (Connected) {
                // Builds the 12-byte keepalive structure as three little-endian ints: an on-flag
                // of 1, the idle time, and the interval, each scaled by 1000 to milliseconds.
                var mb = new MemoryBuffer(12);
                mb.AppendLeInt(1);
                mb.AppendLeInt(LinqEx.intOf(LinqEx.multi(idleTimeSecond, 1000), ""));
                mb.AppendLeInt(LinqEx.intOf(LinqEx.multi(interval, 1000), ""));
                Sck.IOControl(IOControlCode.KeepAliveValues, mb.ToBytes, null);
            }
        }

        /// <summary>
        /// ReadBytes returns byte[], so the result is turned into a MemoryBuffer by an implicit
        /// conversion.
        /// </summary>
        public virtual MemoryBuffer Read(int size) {
            return ReadBytes(size);
        }

        /// <summary>
        /// Size 0 returns an empty array without touching the socket, and a negative size fails the
        /// Assert. A size above MaxBufSize throws before anything is read. Otherwise the call
        /// blocks until size bytes arrive.
        /// </summary>
        internal virtual byte[] ReadBytes(int size) {
            Assert.IsTrue(size >= 0, "Invalid read size, {0}", size);
            if (size == 0) {
                return new byte[0];
            } else if (size > MaxBufSize) {
                // can happen when not big/little
                throw new IOException(LinqEx.format("Read size({0}) > MaxBufSize({1})", size, MaxBufSize));
            }
            Assert.IsTrue(Connected, "Not connected");
            try {
                // SocketTimeout
                byte[] bs = RR.ReadBytes(size);
                // BinaryReader.ReadBytes returns fewer bytes only when the stream ends, so a short
                // array means the peer closed mid-message.
                if (size != bs.Length) {
                    throw new EndOfStreamException(LinqEx.format("EndOfStreamException exp[{0}] read[{1}]", size, bs.Length));
                } else {
                    return bs;
                }
            } catch (IOException e) {
                throw ChkException(e);
            }
        }

        /// <summary>
        /// Reads a 1 to 4 byte integer. signed affects only the 1- and 2-byte cases; 3- and 4-byte
        /// reads ignore it. In big-endian mode the bytes are swapped before decoding, so 0x01 0x02
        /// read as an unsigned 2-byte value gives 258.
        /// </summary>
        public virtual int ReadInt(int size, bool signed = false) {
            Assert.IsTrue(size.FwBtw(1, 4), "ReadInt size not 1~4");
            switch (size) {
                case 1:
                    if (signed) {
                        return (sbyte)ReadBytes(1)[0];
                    } else {
                        return ReadBytes(1)[0] & 0xFF;
                    }
                case 2:
                    if (LittleEndian) {
                        return signed ? ReadBytes(2).shortOf() : ReadBytes(2).ushortOf();
                    } else {
                        return signed
                            ? ReadBytes(2).swap().shortOf()
                            : ReadBytes(2).swap().ushortOf();
                    }
                case 3:
                    // The 3-byte case goes through Read to use MemoryBuffer's 3-byte decoders.
                    return LittleEndian ? Read(3).ReadLeInt3() : Read(3).ReadBeInt3();
                default:
                    return LittleEndian ? ReadBytes(4).intOf() : ReadBytes(4).swap().intOf();
            }
        }

        /// <summary>
        /// Reads byte by byte until etx. The terminator is consumed but not returned. If the stream
        /// ends first, ReadByte throws EndOfStreamException, an IOException that ChkException
        /// passes through unchanged.
        /// </summary>
        public MemoryBuffer ReadTo(byte etx) {
            Assert.IsTrue(Connected, "Not connected");
            try {
                // SocketTimeout
                var mb = new MemoryBuffer(256);
                while (true) {
                    byte b = this.RR.ReadByte();
                    if (b == etx) {
                        break;
                    }
                    mb.Append(b);
                }
                return mb >> 0;
            } catch (IOException e) {
                throw ChkException(e);
            }
        }
        /// <summary>
        /// Writes and flushes under lock1, then warns when the write took over a second.
        /// IOExceptions from this overload reach the caller without going through ChkException.
        /// </summary>
        internal void Send(byte[] bs, int offset, int size) {
            Assert.IsTrue(Connected, "Not connected");
            var t = SwUtils.T;
            lock (lock1) {
                WW.Write(bs, offset, size);
                WW.Flush();
            }
            if (SwUtils.Gt(t, 1000)) {
                // SocketTimeout
                logger.W("Tcp4 send delay {0} {1}byte", SwUtils.F(t), bs.Length);
            }
        }

        /// <summary>
        /// Copies the stream straight to the socket's base stream. It takes neither lock1 nor a
        /// flush, and timeouts are mapped through ChkException.
        /// </summary>
        private void Send(Stream source) {
            try {
                // SocketTimeout
                source.CopyTo(WW.BaseStream);
            } catch (IOException e) {
                throw ChkException(e);
            }
        }

        /// <summary>
        /// MemoryStream.WriteTo writes the buffer's entire contents whatever its current Position.
        /// </summary>
        public virtual void Send(MemoryBuffer mb) {
            Assert.IsTrue(Connected, "Not connected");
            var t = SwUtils.T;
            lock (lock1) {
                mb.MemStream.WriteTo(WW.BaseStream);
                WW.Flush();
            }
            if (SwUtils.Gt(t, 1000)) {
                // SocketTimeout
                logger.W("Tcp4 send delay {0} {1}byte", SwUtils.F(t), mb.Length);
            }
        }

        public virtual void Send(params byte[] bs) {
            Send(bs, 0, bs.Length);
        }

        /// <summary>
        /// Sends the four bytes of i, swapped when LittleEndian is false.
        /// </summary>
        public void Send(int i) {
            Send(LittleEndian ? i.bsOf() : i.bsOf().swap());
        }

        /// <summary>
        /// Listens on all interfaces and accepts exactly one client, then stops the listener, so no
        /// further connections are queued. A SocketException, such as a bind failure, waits
        /// LockUtils.WaitK(Comm.T5) before retrying. Other errors retry at once. Thread
        /// interruption is rethrown so the loop can be stopped.
        /// </summary>
        private void Server() {
            while (true) {
                try {
                    logger.I("TCP {0} LISTENING", Comm.PortNo);
                    var listener = new TcpListener(IPAddress.Any, Comm.PortNo);
                    try {
                        listener.Start();
                        DefSckOpt(listener.AcceptTcpClient());
                    } finally {
                        listener.Stop();
                    }
                    break;
                } catch (SocketException e) {
                    logger.W("TCP {0} LISTEN ERROR {1}", Comm.PortNo, TcpUtils.GetTcpErrMsg(e));
                    LockUtils.WaitK(Comm.T5);
                } catch (ThreadInterruptedException e) {
                    throw e;
                } catch (Exception e) {
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// Starts an async connect with TTL 32 and waits up to T2 seconds. DefSckOpt adopts the
        /// socket whatever the outcome. An unconnected client is closed. A connected one completes
        /// the call with EndConnect. The wait handle is closed in finally.
        /// </summary>
        private void TryTcpClient() {
            TcpClient clt = new TcpClient();
            clt.Client.Ttl = 32;
            var t = SwUtils.T;
            logger.I("TCP {0} CONNECTING", Comm.Ipe);
            // https://msdn.microsoft.com/en-us/library/system.net.sockets.tcpclient.beginconnect.aspx
            var res = clt.BeginConnect(Comm.Ip, Comm.PortNo, null, null);
            var handle = res.AsyncWaitHandle;
            // The WaitOne result is ignored; Connected afterwards decides success.
            res.AsyncWaitHandle.WaitOne(Comm.T2 * 1000, false);
            try {
                DefSckOpt(clt);
                if (!Connected) {
                    logger.I("TCP {0} CONNECT ERROR {1}", Comm.Ipe, SwUtils.F(t));
                    clt.Close();
                } else {
                    logger.I("TCP {0},{1} CONNECTED {2}", Sck.RemoteEndPoint, Sck.LocalEndPoint, SwUtils.F(t));
                    clt.EndConnect(res);
                }
            } catch (ThreadInterruptedException e) {
                throw e;
            } catch (Exception e) {
                logger.E(e);
            } finally {
                handle.Close();
            }
        }
    }
}
