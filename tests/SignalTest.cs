/*
 * Tests two messaging classes. Each receiver's OnMessage handler feeds a BlockingCollection, so
 * the test thread waits for deliveries through Next instead of fixed sleeps. SignalV3 instances
 * that share one free port exchange typed items, requests with replies, and delayed sends.
 * SignalV2 instances are routed by Channel. The queues are thread-safe collections so that
 * handlers may add to them from any thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.V2;
using TORDAFEN.NET.V3;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    public class SignalTest
    {
        public SignalTest() { TestLog.Configure(); }

        /// <summary>
        /// Waits up to 5 seconds for one item and fails the test with "nothing arrived" if none
        /// comes.
        /// </summary>
        static T Next<T>(BlockingCollection<T> q)
        {
            T v;
            Assert.True(q.TryTake(out v, 5000), "nothing arrived");
            return v;
        }

        [Fact]
        public void SignalV3SendRequestReplyAndSendAfter()
        {
            // All SignalV3 instances in this test share this port; FreePort only shows that the
            // port was free at the moment it checked.
            int port = TestLog.FreePort();
            var a = new SignalV3 { PortNo = port };
            var b = new SignalV3 { PortNo = port };
            var atB = new BlockingCollection<List<SignalV3.Item>>();
            var atA = new BlockingCollection<List<SignalV3.Item>>();
            // b answers "ping" with "pong" and the received number plus one, so 41 becomes 42. Any
            // other message goes to atB for the assertions.
            b.OnMessage += (len, items) =>
            {
                if (items[0].StrV == "ping") b.Reply(items, "pong", items[1].IntV + 1);
                else atB.Add(items);
            };
            a.OnMessage += (len, items) => atA.Add(items);
            a.Init();
            b.Init();

            // Nine items of different types are sent in one message. The assertions check that
            // each arrives typed: the enum as both its name "Blue" and its value 2, the byte array
            // as itself, and the Node as an object.
            a.Send("text", 7, 8L, true, 1.5f, 2.5, Color.Blue, new byte[] { 1, 2 }, new Node { Name = "n" });
            var got = Next(atB);
            Assert.Equal("text", got[0].StrV);
            Assert.Equal(7, got[1].IntV);
            Assert.Equal(8L, got[2].Origin);
            Assert.True(got[3].BoolV);
            Assert.Equal(1.5f, got[4].FloatV);
            Assert.Equal(2.5, got[5].Origin);
            Assert.True(got[6].IsEnum);
            Assert.Equal("Blue", got[6].StrV);
            Assert.Equal(2, got[6].IntV);
            Assert.Equal(new byte[] { 1, 2 }, got[7].Origin);
            Assert.Equal("n", ((Node)got[8].Origin).Name);

            var answer = a.Request(3f, "ping", 41);
            Assert.Equal("pong", answer[0].StrV);
            Assert.Equal(42, answer[1].IntV);
            // No handler replies to "nobody", so Request is expected to return an empty list after
            // its 0.5 wait, while b still receives the message.
            Assert.Empty(a.Request(0.5f, "nobody"));
            Assert.Equal("nobody", Next(atB)[0].StrV);

            var sw = Stopwatch.StartNew();
            a.SendAfter(0.5f, "later");
            Assert.Equal("later", Next(atB)[0].StrV);
            // Checking for 450 ms instead of 500 leaves slack for timer resolution.
            Assert.True(sw.ElapsedMilliseconds >= 450, "sent at " + sw.ElapsedMilliseconds);
            // Replies to a's requests are expected not to reach a's OnMessage handler.
            Assert.Empty(atA);
            // An instance with no handler still gets b's reply to its own request.
            var silent = new SignalV3 { PortNo = port };
            silent.Init();
            Assert.Equal("pong", silent.Request(3f, "ping", 1)[0].StrV);

            // A null item and a zero timeout are both expected to be rejected with
            // AssertException.
            Assert.Throws<AssertException>(() => a.Send("x", null));
            Assert.Throws<AssertException>(() => a.Request(0f, "x"));
            // Row is not a supported item type. The failure is expected in the log rather than
            // thrown, hence the wait and the TestLog check.
            a.Send(new Row());
            Thread.Sleep(300);
            Assert.True(TestLog.Has("Undefined type"), "not logged");
        }

        [Fact]
        public void SignalV2SendAndChannel()
        {
            var a = new SignalV2 { Channel = "A" };
            var sameChannel = new SignalV2 { Channel = "A" };
            var otherChannel = new SignalV2 { Channel = "B" };
            var heard = new BlockingCollection<SignalV2.InMsg>();
            var wrong = new BlockingCollection<SignalV2.InMsg>();
            sameChannel.OnMessage += m => heard.Add(m);
            otherChannel.OnMessage += m => wrong.Add(m);
            // Sending before Init is expected to throw.
            Assert.Throws<AssertException>(() => a.Send("cmd", "too early"));
            a.Init();
            sameChannel.Init();
            otherChannel.Init();

            a.Send("cmd", "text");
            // The number 5 becomes the command "5", and the format string with 1 and 2 becomes the
            // value "1-2".
            a.Send(5, "{0}-{1}", 1, 2);
            // An enum command arrives as its name, and an object value arrives in Serialize.
            a.Send(Color.Green, new Node { Name = "obj" });
            var m1 = Next(heard);
            Assert.Equal("cmd", m1.Cmd);
            Assert.Equal("text", m1.Value);
            var m2 = Next(heard);
            Assert.Equal("5", m2.Cmd);
            Assert.Equal("1-2", m2.Value);
            var m3 = Next(heard);
            Assert.Equal("Green", m3.Cmd);
            Assert.Equal("obj", ((Node)m3.Serialize).Name);
            // The wait gives a wrongly routed message time to reach channel B before the test
            // asserts that none did.
            Thread.Sleep(300);
            Assert.Empty(wrong);
            // A plain object is expected to be rejected as a command.
            Assert.Throws<AssertException>(() => a.Send(new object(), "x"));
        }
    }
}
