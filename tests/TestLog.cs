using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net.Appender;
using log4net.Config;

namespace TORDAFEN.NET.Tests
{
    /// <summary>
    /// Keeps what the library logs through log4net, finds free ports on 127.0.0.1 and waits for a condition.
    /// </summary>
    static class TestLog
    {
        static readonly MemoryAppender mem = new MemoryAppender();

        /// <summary>
        /// Call before the library logs what a test looks for.
        /// </summary>
        public static void Configure()
        {
            lock (mem) if (!log4net.LogManager.GetRepository().Configured) BasicConfigurator.Configure(mem);
        }

        public static bool Has(string text)
        {
            return mem.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }

        /// <summary>
        /// Polls done for up to 5 seconds; its last answer.
        /// </summary>
        public static bool Until(System.Func<bool> done)
        {
            for (int i = 0; i < 50 && !done(); i++) System.Threading.Thread.Sleep(100);
            return done();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
