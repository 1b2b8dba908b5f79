/*
 * Runs one Modbus RTU read request and its answer through TcpV2 inside a single process. A second
 * thread plays the device: it listens, reads the 8-byte request, checks its CRC and answers with
 * one register. The main thread connects as the client, sends a read of register 0 and prints the
 * request, the answer and the register value. Both ends share a port that the OS picked and freed
 * just before. The two threads start independently, so nothing makes the server's Init run before
 * the client's.
 */
using System;
using System.Threading;
using log4net.Config;
using TORDAFEN.NET.IO;
using TORDAFEN.NET.TCP;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.V2;

namespace TORDAFEN.NET.Example
{
    /// <summary>
    /// A Modbus RTU read request and its answer over TcpV2, both ends on 127.0.0.1.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            BasicConfigurator.Configure();
            // Binding to port 0 makes the OS choose a free port, and stopping the listener at once
            // leaves that number for TcpV2 to bind.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // Active = false makes this end the one that waits for a connection, as the tests'
            // server ends also do.
            TcpV2 server = new TcpV2 { Comm = new TcpComm { Active = false, PortNo = port } };
            Thread device = new Thread(() =>
            {
                server.Init();
                // The 8 bytes are address, function, a 2-byte start, a 2-byte count and a 2-byte
                // CRC, e.g. "01 03 00 00 00 01 84 0A".
                MemoryBuffer req = server.Read(8);
                MbCommUtils.CrcCheck(req);
                // The answer repeats the request's address and function, then gives byte count 2
                // and the register value 0x002A, which the main thread prints as 42.
                byte[] data = { req.ToBytes[0], req.ToBytes[1], 2, 0x00, 0x2A };
                MemoryBuffer rsp = new MemoryBuffer(data);
                // Moving to the end puts the CRC after the five data bytes instead of over them.
                rsp.PosEnd();
                // The CRC over the five data bytes starts from 0xFFFF and goes in low byte first,
                // which is the Modbus RTU order that CrcCheck tests.
                rsp.AppendLeUshort(ChksumUtils.Crc16IBM(ChksumUtils.Crc16GenTable(ChksumUtils.POLY_16_IBM), 0xFFFF, data));
                server.Send(rsp);
            });
            device.Start();

            TcpV2 client = new TcpV2 { Comm = new TcpComm { PortNo = port, T5 = 1, RetryCnt = 5 } };
            client.Init();
            MemoryBuffer request = MbCommUtils.ReadReqCrcRTU(1, 3, 0, 1);
            Console.WriteLine("request {0}", request.ToHex);
            client.Send(request);
            // 7 bytes are the five data bytes plus the 2-byte CRC.
            MemoryBuffer answer = client.Read(7);
            MbCommUtils.CrcCheck(answer);
            Console.WriteLine("answer  {0}", answer.ToHex);
            // Skipping address, function and byte count leaves the position on the register's high
            // byte.
            answer.PosChange(3);
            Console.WriteLine("register 0 = {0}", answer.ReadBeUshort());

            // Joining first lets the device finish sending before either socket is closed.
            device.Join();
            client.Close();
            server.Close();
            return 0;
        }
    }
}
