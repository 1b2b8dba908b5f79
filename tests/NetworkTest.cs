using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TORDAFEN.NET.TCP;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.V2;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    public class NetworkTest
    {
        public NetworkTest() { TestLog.Configure(); }

        static TcpComm Comm(bool active, int port)
        {
            // Active true makes the end that dials out, and false makes the end that listens.
            return new TcpComm { Active = active, PortNo = port, T5 = 1, T6 = 1, RetryCnt = 5 };
        }

        [Fact]
        public void Tcp4ServerAndClient()
        {
            int port = TestLog.FreePort();
            Tcp4 server = new Tcp4 { Comm = Comm(false, port) };
            // The server's Init waits for a client, so it runs on a task and completes once the
            // client's Init here connects.
            Task listen = Task.Run(() => server.Init());
            Tcp4 client = new Tcp4 { Comm = Comm(true, port) };
            client.Init();
            Assert.True(listen.Wait(5000));
            Assert.True(client.Connected && server.Connected);

            client.Send(0x01020304);
            Assert.Equal(0x01020304, server.ReadInt(4));
            // FF FE read unsigned gives 65534, and read signed gives -2. 80 read as a signed byte
            // gives -128. Once little-endian is set, 01 02 03 reads as 0x030201.
            client.Send(0xFF, 0xFE, 0xFF, 0xFE, 0x80, 0x01, 0x02, 0x03);
            Assert.Equal(65534, server.ReadInt(2));
            Assert.Equal(-2, server.ReadInt(2, true));
            Assert.Equal(-128, server.ReadInt(1, true));
            server.LittleEndian = true;
            Assert.Equal(0x030201, server.ReadInt(3));
            client.LittleEndian = true;
            client.Send(-5);
            Assert.Equal(-5, server.ReadInt(4));
            client.Send(new byte[] { 0x61, 0x62, 0x03, 0x12, 0x34 });
            // ReadTo(3) stops at the byte 3 and returns "ab" without it, which leaves 12 34 for
            // the next read.
            Assert.Equal("ab", server.ReadTo(3).ToAscii);
            Assert.Equal(0x1234, server.Read(2).ReadBeUshort());
            client.Send(new MemoryBuffer(new byte[] { 1, 2, 3 }));
            // The pause lets the 3 bytes arrive, and Clean is expected to discard them and return
            // how many there were. An empty buffer then makes Read time out.
            Thread.Sleep(200);
            Assert.Equal(3, server.Clean());
            Assert.Throws<SocketTimeoutException>(() => server.Read(1));
            // A 5-byte int is rejected.
            Assert.Throws<AssertException>(() => server.ReadInt(5));
            client.Close();
            server.Close();
        }

        [Fact]
        public void TcpV2ServerClientAndRollCnt()
        {
            int port = TestLog.FreePort();
            TcpV2 server = new TcpV2 { Comm = Comm(false, port) };
            Task listen = Task.Run(() => server.Init());
            // The client starts one below the server's port with RollCnt 2. The test expects it to
            // connect, and its Comm.PortNo to still read port - 1 afterwards.
            TcpComm roll = Comm(true, port - 1);
            roll.RollCnt = 2;
            TcpV2 client = new TcpV2 { Comm = roll };
            client.Init();
            Assert.True(listen.Wait(5000));
            Assert.True(client.Connected);
            Assert.Equal(port - 1, client.Comm.PortNo);

            client.Send(0x01020304);
            Assert.Equal(0x01020304, server.ReadInt(4));
            // Big-endian reads give FF FE as 65534, 01 02 03 as 0x010203 and 0A as 10.
            client.Send(0xFF, 0xFE, 0x01, 0x02, 0x03, 0x0A);
            Assert.Equal(65534, server.ReadInt(2));
            Assert.Equal(0x010203, server.ReadInt(3));
            Assert.Equal(10, server.ReadInt(1));
            server.LittleEndian = client.LittleEndian = true;
            client.Send(-7);
            // Both sends are queued before any read, and their bytes are read back in the order
            // they were sent.
            client.Send(0x34, 0x12, 0x01, 0x02, 0x03);
            Assert.Equal(-7, server.ReadInt(4));
            Assert.Equal(0x1234, server.ReadInt(2));
            Assert.Equal(0x030201, server.ReadInt(3));
            client.Send(new MemoryBuffer(new byte[] { 0x6F, 0x6B, 0x0D, 9 }));
            // ReadTo(0x0D) stops at the carriage return, which leaves the 9 for the following
            // read.
            Assert.Equal("ok", server.ReadTo(0x0D).ToAscii);
            Assert.Equal(9, server.Read(1).Read1Byte());
            client.Send(1, 2);
            Thread.Sleep(200);
            Assert.Equal(2, server.Clean());
            Assert.Throws<SocketTimeoutException>(() => server.Read(1));
            client.Close();
            server.Close();
        }

        [Fact]
        public void TcpConnectorBothWays()
        {
            int port = TestLog.FreePort();
            TcpConnector server = new TcpConnector();
            var states = new List<string>();
            // The state handler can run on another thread, so the list is locked when it is
            // written and when it is read.
            server.OnTcpStateChanged += s => { lock (states) states.Add(s); };
            Task listen = Task.Run(() => server.Connect(Comm(false, port)));
            TcpConnector client = new TcpConnector();
            // The pause gives the listening side time to start before the client dials.
            Thread.Sleep(300);
            client.Connect(Comm(true, port));
            Assert.True(listen.Wait(5000));
            Assert.True(client.Connected && server.Connected);
            lock (states) Assert.Contains(states, s => s.StartsWith("TCP CONNECTED " + port));
            Assert.True(TestLog.Has("CONNECTED"));

            client.WriteBeInt(0x01020304);
            client.WriteAscii("hello\n");
            client.WriteFlush(new byte[] { 0xFE, 0xFF, 0x12, 0x34, 7 });
            Assert.Equal(0x01020304, server.ReadBeInt());
            // Reading stops at the line feed (10) and returns the text without it.
            Assert.Equal("hello", server.ReadUntilAscii(10));
            // FE FF read little-endian is 0xFFFE, which is -2, and 12 34 read big-endian is
            // 0x1234.
            Assert.Equal(-2, server.ReadLeShort());
            Assert.Equal(0x1234, server.ReadBeUshort());
            Assert.Equal(7, server.Read1Byte());
            client.WriteFlush(new byte[] { 1, 2 });
            Thread.Sleep(200);
            Assert.Equal(2, server.CleanIn());
            client.CloseSocket();
            server.CloseSocket();
        }

        [Fact]
        public void ClosedPortGivesUpAndIsDescribed()
        {
            // Nothing listens on this fresh port, so every connect is refused.
            int port = TestLog.FreePort();
            TcpComm comm = Comm(true, port);
            comm.T5 = 0;
            comm.RetryCnt = 2;
            TcpConnector conn = new TcpConnector();
            conn.Connect(comm);
            // A failed Connect does not throw, and it only leaves Connected false.
            Assert.False(conn.Connected);
            TcpV2 v2 = new TcpV2 { Comm = comm };
            v2.Init();
            Assert.False(v2.Connected);
            // Reading from a TcpV2 that never connected throws AssertException, not a timeout.
            Assert.Throws<AssertException>(() => v2.Read(1));

            var e = Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", port));
            // The message built from the refusal is expected to contain "CONNECTIONREFUSED".
            Assert.Contains("CONNECTIONREFUSED", TcpUtils.GetTcpErrMsg(e));
        }

        [Fact]
        public void UdpServerAndClient()
        {
            int port = TestLog.FreePort();
            UdpV2 server = new UdpV2 { PortNo = port };
            // Init(true) sets up the receiving side and Init(false) the sending side, both on the
            // same port.
            server.Init(true);
            UdpV2 client = new UdpV2 { PortNo = port };
            client.Init(false);

            // All 5000 bytes go in one Send and come back whole from a single Read.
            byte[] big = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            client.Send(new MemoryBuffer(big));
            Assert.Equal(big, server.Read(5000).ToBytes);
            // Reply answers the client without being given its address.
            server.Reply(new MemoryBuffer(new byte[] { 0x6F, 0x6B }));
            Assert.Equal("ok", client.Read(2).ToAscii);
            // With a 300 ms timeout and nothing sent, Read throws SocketTimeoutException.
            client.Timeout = 300;
            Assert.Throws<SocketTimeoutException>(() => client.Read(1));
            client.Close();
            server.Close();
        }
    }
}
