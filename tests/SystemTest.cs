/*
 * Tests the file-system, event-log, process, registry, timer and licensing helpers against the
 * real operating system. They use temporary directories, started processes, Application event log
 * entries and the LocalMachine Run key. The constructor configures log4net capture so that
 * TestLog.Has can find messages the helpers log instead of throwing. Asynchronous effects are
 * awaited with TestLog.Until or BlockingCollection timeouts, so slow machines only lengthen a
 * test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using TORDAFEN.NET.FileSystem;
using TORDAFEN.NET.OSView;
using TORDAFEN.NET.Security;
using TORDAFEN.NET.Utils;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    public class SystemTest
    {
        public SystemTest() { TestLog.Configure(); }

        /// <summary>
        /// Creates a fresh, uniquely named directory under the temp path; the tests that call it
        /// delete it at the end.
        /// </summary>
        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sys-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FileWatcherReportsAFileOnceItsWriterLetsGo()
        {
            string dir = TempDir();
            // Watching without an OnFileChanged handler, or watching a path that does not exist,
            // is expected to throw.
            Assert.Throws<AssertException>(() => new FileWatcher { Path = dir }.Watch());
            var missing = new FileWatcher { Path = Path.Combine(dir, "none") };
            missing.OnFileChanged += e => { };
            Assert.Throws<AssertException>(() => missing.Watch());

            var seen = new BlockingCollection<string>();
            var fw = new FileWatcher { Path = dir };
            bool open = true;
            // The handler throws for bad.txt to check that a failing handler does not stop later
            // events. The suffix records whether the writer still held a.txt when the event fired.
            fw.OnFileChanged += e => { if (e.Name == "bad.txt") throw new IOException("bad"); seen.Add(e.Name + (open ? " while open" : "")); };
            string file = Path.Combine(dir, "a.txt");
            fw.Watch();
            File.WriteAllText(Path.Combine(dir, "bad.txt"), "x");
            // FileShare.None keeps a.txt locked while the stream is open, so IsFileLocked must
            // report true. The 700 ms pause keeps the lock in place long enough that an event
            // fired during writing would carry the " while open" suffix.
            using (var w = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                Assert.True(FileUtils.IsFileLocked(new FileInfo(file)), "not locked");
                w.WriteByte(1);
                Thread.Sleep(700);
                open = false;
            }
            string name;
            Assert.True(seen.TryTake(out name, 10000), "no event");
            // The name has no " while open" suffix, so the event came only after the stream
            // closed.
            Assert.Equal("a.txt", name);
            File.Delete(Path.Combine(dir, "bad.txt"));
            // Once bad.txt is deleted, only a.txt is expected to match *.txt.
            Assert.Equal(new[] { file }, FileUtils.GetFiles(dir, "*.txt", true));
            // Given a directory path, DeleteFileIfExist is expected to remove the whole directory.
            Assert.True(FileUtils.DeleteFileIfExist(dir));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void EventLogSpySeesAnEntry()
        {
            // Watching without an OnEntryWritten handler is expected to throw.
            Assert.Throws<AssertException>(() => new EventLogSpy().Watch(EventLogSpy.LogType.Application));
            const string source = "TordafenTest";
            // Registering an event source needs administrative rights, so it is done only when the
            // source is missing.
            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, "Application");
            var spy = new EventLogSpy();
            var seen = new BlockingCollection<EventLogEntry>();
            // The filter keeps only this test's source, because other programs can write to the
            // Application log at the same time.
            spy.OnEntryWritten += (log, entry) => { if (entry.Source == source) seen.Add(entry); };
            spy.Watch(EventLogSpy.LogType.Application);
            EventLog.WriteEntry(source, "disk low", EventLogEntryType.Warning);
            EventLog.WriteEntry(source, "all fine", EventLogEntryType.Information);
            EventLogEntry first, second;
            Assert.True(seen.TryTake(out first, 5000));
            Assert.True(seen.TryTake(out second, 5000));
            Assert.Equal("disk low", first.Message);
            // WarnOrError is true for the Warning entry and false for the Information one.
            Assert.True(spy.WarnOrError(first));
            Assert.False(spy.WarnOrError(second));
            spy.Close();
        }

        [Fact]
        public void ProcessesStartRedirectAndKill()
        {
            string dir = TempDir();
            // A random process name means the counts below include only processes this test
            // started.
            string name = "ts" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string sleeper = Path.Combine(dir, name);
            // Running a copy of sleep under that name lets the processes be found by name.
            File.Copy("/bin/sleep", sleeper);
            Assert.True(ProcessUtils.Start(sleeper, "10"));
            Assert.True(ProcessUtils.Start(sleeper, dir, "10"));
            Assert.True(TestLog.Until(() => ProcessUtils.GetProcessCount(name) == 2));
            // Killing one sleeper by Id leaves one; killing by name removes the rest, after which
            // GetProcess is expected to throw.
            Assert.True(ProcessUtils.Kill(ProcessUtils.GetProcess(name).Id));
            Assert.True(TestLog.Until(() => ProcessUtils.GetProcessCount(name) == 1));
            ProcessUtils.Kill(name);
            Assert.True(TestLog.Until(() => ProcessUtils.GetProcessCount(name) == 0));
            Assert.Throws<AssertException>(() => ProcessUtils.GetProcess(name));

            // The relative out.txt lands in dir, which is passed as the working directory, and the
            // call waits for the shell to exit before the file is read.
            ProcessUtils.StartWaitForExit("/bin/sh", dir, "-c \"echo done > out.txt\"");
            Assert.Equal("done", File.ReadAllText(Path.Combine(dir, "out.txt")).Trim());
            Assert.Equal("hello", ProcessUtils.StartConsoleRedirect("/bin/echo", "", "hello").Trim());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AutoStartThroughTheRegistry()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // Removing the Run key makes AddStartUpProcess fail, which is expected only to log
            // "Not Found Registry" and not throw.
            Registry.LocalMachine.DeleteSubKeyTree(run, false);
            ProcessUtils.AddStartUpProcess("tordtool", "/opt/tool/run", "-x");
            Assert.True(TestLog.Has("Not Found Registry"));
            Assert.False(ProcessUtils.IsAutoStartMe);

            // With the key recreated, adding and then removing this program's entry toggles
            // IsAutoStartMe; the finally block removes the key again.
            Registry.LocalMachine.CreateSubKey(run).Close();
            try
            {
                ProcessUtils.AddMeStartUpProcess("-quiet");
                Assert.True(ProcessUtils.IsAutoStartMe);
                ProcessUtils.RemoveMeStartUpProcess();
                Assert.False(ProcessUtils.IsAutoStartMe);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(run, false); }
        }

        /// <summary>
        /// Reads each notifier's private static "timer" field by reflection and returns its
        /// interval in milliseconds.
        /// </summary>
        static double Interval(Type notifier)
        {
            var timer = (System.Timers.Timer)notifier.GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return timer.Interval;
        }

        [Fact]
        public void NotifiersAreSetForMidnightAndOneAm()
        {
            MidnightNotifier.DayChanged += (s, e) => { };
            FixTimeNotifier.HourChanged += (s, e) => { };
            DateTime now = DateTime.Now;
            DateTime oneAm = DateTime.Today.AddHours(1);
            // If 1 AM today has already passed, the next 1 AM is tomorrow; at 14:00, for example,
            // the expected wait is 11 hours.
            if (oneAm <= now) oneAm = oneAm.AddDays(1);
            // The interval may be up to one minute shorter or one second longer than the time left
            // until the next midnight.
            Assert.InRange(Interval(typeof(MidnightNotifier)), (DateTime.Today.AddDays(1) - now).TotalMilliseconds - 60000, (DateTime.Today.AddDays(1) - now).TotalMilliseconds + 1000);
            Assert.InRange(Interval(typeof(FixTimeNotifier)), (oneAm - now).TotalMilliseconds - 60000, (oneAm - now).TotalMilliseconds + 1000);
        }

        [Fact]
        public void DefenderRefusesEveryKey()
        {
            bool ran = false;
            // The key is expected to be refused, the callback must not run, and a 60-minute lock
            // message is expected in the log.
            Assert.False(Defender.IsLicensed(() => ran = true, "ANY-KEY-1234"));
            Assert.True(TestLog.Has("CONNECT LOCK: 60 Minute"));
            Assert.False(ran);
        }
    }
}
