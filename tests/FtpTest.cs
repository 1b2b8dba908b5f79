/*
 * Runs FTPClient against a real pyftpdlib server, started as a python3 child process on a free
 * port. The server's root is a fresh temp folder, and a second folder holds local files. Each test
 * gets its own server and folders, and Dispose kills the server and deletes both folders. One test
 * goes through a full session and checks every step against the disk. The other checks that a
 * wrong password and a missing file give false instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using TORDAFEN.NET.FTP;
using TORDAFEN.NET.Utils;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    /// <summary>
    /// A real FTP server (Debian's python3-pyftpdlib) on 127.0.0.1, with a temp folder as its root.
    /// </summary>
    public class FtpTest : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
        readonly string local = Path.Combine(Path.GetTempPath(), "ftp-local-" + Guid.NewGuid().ToString("N"));
        readonly int port = TestLog.FreePort();
        readonly Process server;

        public FtpTest()
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(local);
            // -u and -P define the only user, -w grants write access, and -d sets the served root.
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p {port} -u tester -P secret -w -d {root}")
            { UseShellExecute = false, RedirectStandardError = true });
            // stderr is redirected and read with an empty handler, which drains the server's log
            // output so the pipe cannot fill and stall it.
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            // Tries to connect up to 100 times, 100 ms apart, for about 10 s in all, so tests
            // start only once the server is listening. If it never listens, the loop just ends.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(root, true);
            Directory.Delete(local, true);
        }

        FTPClient Client(string password)
        {
            return new FTPClient { IpAddress = "127.0.0.1", Port = port, User = "tester", Password = password };
        }

        [Fact]
        public void FtpClientAgainstAServer()
        {
            FTPClient ftp = Client("secret");
            // Before Connect, a call is expected to throw AssertException.
            Assert.Throws<AssertException>(() => ftp.ListDirectory("/"));
            ftp.Connect();
            Assert.Equal("/", ftp.GetInitDirectory());
            ftp.MakeDirectory("sub");
            Assert.True(Directory.Exists(Path.Combine(root, "sub")));

            string a = Path.Combine(local, "a.txt");
            File.WriteAllText(a, "alpha");
            Assert.True(ftp.UploadFile("sub/a.txt", a));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "sub", "a.txt")));
            // Only the end of each name is checked, so an entry that carries a leading path still
            // matches.
            Assert.Contains(ftp.ListDirectory("sub"), n => n.EndsWith("a.txt"));
            string back = Path.Combine(local, "back.txt");
            ftp.DownloadFile("sub/a.txt", back);
            Assert.Equal("alpha", File.ReadAllText(back));

            string b = Path.Combine(root, "b.txt");
            ftp.UploadFileAsync("b.txt", a);
            // Waits until b.txt holds all 5 bytes of "alpha", and the extra pause gives the async
            // upload time to end before the rename.
            TestLog.Until(() => File.Exists(b) && new FileInfo(b).Length == 5);
            Thread.Sleep(300);
            Assert.True(ftp.ChangeFileName("b.txt", "c.txt"));
            Assert.True(File.Exists(Path.Combine(root, "c.txt")));
            Assert.False(File.Exists(b));
            ftp.DeleteFile("c.txt");
            Assert.False(File.Exists(Path.Combine(root, "c.txt")));
        }

        [Fact]
        public void FtpFailures()
        {
            string a = Path.Combine(local, "a.txt");
            File.WriteAllText(a, "alpha");
            FTPClient wrong = Client("wrong");
            wrong.Connect();
            // Connect with a wrong password does not throw, but the upload returns false and
            // writes nothing.
            Assert.False(wrong.UploadFile("a.txt", a));
            Assert.False(File.Exists(Path.Combine(root, "a.txt")));
            FTPClient ftp = Client("secret");
            ftp.Connect();
            // Renaming a file that does not exist returns false.
            Assert.False(ftp.ChangeFileName("missing.txt", "x.txt"));
        }
    }
}
