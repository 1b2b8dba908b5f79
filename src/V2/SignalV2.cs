/*
 * Exchanges command/value messages between processes on the same host over a loopback-only UDP
 * multicast group. Send validates and queues an InMsg, and the ThSend thread frames it and sends
 * it in 4096-byte datagrams under a named mutex. ThRead reassembles frames from the datagram
 * stream via Read and queues them. PumpQQ decodes each frame, drops this instance's own echoes and
 * raises OnMessage when the channels match. Init must run before any Send.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Utils;

namespace TORDAFEN.NET.V2
{
    [Obsolete("Use SignalV3")]
    public class SignalV2
    {
        private static string MULTICAST_IP = "224.75.4.2";
        private static int MULTICAST_PORT = 7545;
        private static Logger logger = Logger.GetLogger();
        private IPEndPoint ipsend;
        private IPEndPoint iptemp;
        private const int MAX_UDP_SIZE = 4096;
        private const int MAX_DATA_SIZE = 2097152; // 2Mb
        /// <summary>
        /// Identifies this instance in every frame it sends, so PumpQQ can discard its own
        /// multicast echoes.
        /// </summary>
        private string myGuid = Guid.NewGuid().ToString();
        /// <summary>
        /// qQ holds raw received frames between ThRead and PumpQQ; qW holds outgoing messages
        /// between Send and ThSend.
        /// </summary>
        private TsQueue<MemoryBuffer> qQ = new TsQueue<MemoryBuffer>(1024);
        private TsQueue<InMsg> qW = new TsQueue<InMsg>(512);
        private UdpClient U = new UdpClient(AddressFamily.InterNetwork);
        /// <summary>
        /// Static and named, so senders that open this name take turns, and the datagrams of two
        /// frames are not mixed on the group.
        /// </summary>
        private static Mutex mtx = new Mutex(false, "SignalV2");
        /// <summary>
        /// Reassembly buffer for Read: holds received bytes not yet consumed, with Pos marking how
        /// many are buffered.
        /// </summary>
        private MemoryBuffer all = new MemoryBuffer(4194304);

        public SignalV2()
        {
            Channel = string.Empty;
            Charset = Encoding.Default;
        }

        public Encoding Charset { get; set; }
        public string Channel { get; set; }

        public event Action<InMsg> OnMessage;

        public void Init()
        {
            // ipsend is set only by OpenMulticast, so a second Init fails here instead of
            // rebinding and starting duplicate threads.
            Assert.IsNull(ipsend, "Already inited");
            OpenMulticast();
            ThreadUtils.Invoke(PumpQQ);
            ThreadUtils.Invoke(ThRead);
            ThreadUtils.Invoke(ThSend);
        }

        private void OpenMulticast()
        {
            // ReuseAddress lets several processes bind the same port and all receive the group
            // traffic.
            U.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            U.Client.ReceiveBufferSize = 8388608; //8mb
            U.Client.SendBufferSize = MAX_UDP_SIZE;
            IPAddress myself = IPAddress.Parse("127.0.0.1"); //내꺼
            IPAddress multicast = IPAddress.Parse(MULTICAST_IP);
            U.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0); //나가지 마라. 라우터 하나 거칠때 마다 -1
            U.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, myself.GetAddressBytes()); //출력은 127.0.0.1 인터페이스

            U.JoinMulticastGroup(multicast, myself); //라우터에게 이 멀티캐스트 그룹에 참가 신청
            U.Client.Bind(new IPEndPoint(IPAddress.Any, MULTICAST_PORT)); //입력은 어떤 ip로도 가능, 바인드하여 받을 준비
            ipsend = new IPEndPoint(multicast, MULTICAST_PORT);
        }

        public void Send(object cmd, string formatOrV, params object[] args)
        {
            Send(cmd, formatOrV.format(args));
        }

        public void Send(object cmd, string value)
        {
            Type t1 = cmd.GetType(); 
            // cmd travels as its ToString() text, so only a command that passes stringT() or is a
            // value type is accepted.
            bool bvalid1 = t1.stringT() || t1.IsPrimitive || t1.IsValueType || t1.IsEnum;
            Assert.IsTrue(bvalid1, "CmdType string, int, enum only");
            InMsg msg = new InMsg { Cmd = cmd.ToString(), Value = value };
            Send(msg);
        }

        public void Send(object cmd, object obj)
        {
            Type t1 = cmd.GetType();
            bool bvalid1 = t1.stringT() || t1.IsPrimitive || t1.IsValueType || t1.IsEnum;
            Assert.IsTrue(bvalid1, "CmdType string, int, enum only");

            Type t2 = obj.GetType();
            // Simple values go as text; any other object goes in Serialize, and ThSend encodes it
            // with SznUtils.Serialize.
            if (t2.stringT() || t2.IsPrimitive || t2.IsValueType || t2.IsEnum)
            {
                Send(cmd, obj.ToString());
            }
            else
            {
                InMsg msg = new InMsg { Cmd = cmd.ToString(), Serialize = obj };
                Send(msg);
            }
        }

        private void Send(InMsg v)
        {
            Assert.NotNull(ipsend, "Init need");
            qW.Enqueue(v);
        }

        private void ThSend()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest; //낮은 우선순위
            while (true)
            {
                try
                {
                    InMsg msg = qW.Dequeue();
                    bool strM = msg.Serialize == null;
                    // Exact frame size: the 5 covers the 4 header bytes and the GUID-length byte,
                    // plus one length byte each before channel and command, one flag byte and the
                    // three strings; e.g. a 36-char GUID, empty channel and cmd "Go" give
                    // 5+36+1+0+1+2+1 = 46 before the payload.
                    int length = 5 + myGuid.Length + 1 + Channel.Length + 1 + msg.Cmd.Length + 1;
                    byte[] bcon = strM ? msg.Value.Change(Charset) : SznUtils.Serialize(msg.Serialize);
                    length += bcon.Length;
                    MemoryBuffer mb = new MemoryBuffer(length);
                    mb.Fill(4, 0); //header space
                    mb.Append(myGuid.Length);
                    mb.AppendAscii(myGuid);
                    mb.Append(Channel.Length);
                    mb.AppendAscii(Channel);
                    mb.Append(msg.Cmd.Length);
                    mb.AppendAscii(msg.Cmd);
                    if (strM) mb.Append(0); else mb.Append(1);
                    mb.Append(bcon);
                    mb.PosBegin();
                    // Overwrites the four placeholder bytes with the count of bytes after them,
                    // which ThRead reads first to know how much to collect.
                    mb.AppendLeInt(mb.Length - 4); //Margin
                    Assert.IsTrue(mb.Length < MAX_DATA_SIZE, "Max size 2mb, Input:{0}", mb.Length);
                    try
                    {
                        mtx.WaitOne();
                        // Splits the frame into full 4096-byte datagrams and a remainder; e.g. a
                        // 10000-byte frame goes out as two 4096-byte datagrams and one of 1808.
                        int iturn = mb.Length / MAX_UDP_SIZE;
                        mb.PosBegin();
                        for (int i = 0; i < iturn; i++)
                            U.Send(mb.ReadBytes(MAX_UDP_SIZE), MAX_UDP_SIZE, ipsend); //send max
                        byte[] rest = mb.ReadBytesRest(); //send rest
                        if (rest.Length != 0) U.Send(rest, rest.Length, ipsend);
                    }
                    finally { mtx.ReleaseMutex(); }
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        private void ThRead()
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            while (true)
            {
                try
                {
                    // Frames are read back to back from the byte stream: four length bytes, then
                    // exactly that many payload bytes.
                    int isize = Read(4).ReadLeInt(); //length를 먼저 읽고
                    if (isize > MAX_DATA_SIZE) //garbage 방지
                    {
                        logger.W("SignalV2 garbage catch, length:{0}", isize);
                        // An oversized length means the stream is out of step, so everything
                        // buffered is discarded and reading resumes with fresh datagrams.
                        Read(-1); //flush
                        continue;
                    }
                    MemoryBuffer recd = Read(isize); //나머지 읽기
                    // Frames received while OnMessage has no handler are dropped rather than
                    // queued.
                    if (OnMessage != null) qQ.Enqueue(recd);
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        private void PumpQQ()
        {
            while (true)
            {
                try
                {
                    MemoryBuffer mb = qQ.Dequeue(); //같은 프로그램의 데이터 폐기  
                    mb.PosBegin();
                    InMsg msg = new InMsg { Length = mb.Length };
                    int lguid = mb.Read1Byte();
                    msg.Guid = mb.ReadAscii(lguid);
                    if (msg.Guid.Equals(myGuid)) continue; //Echo cancel
                    int lchn = mb.Read1Byte();
                    string channel = mb.ReadAscii(lchn);
                    int lcmd = mb.Read1Byte();
                    msg.Cmd = mb.ReadAscii(lcmd);
                    bool bstr = mb.Read1Byte() == 0;
                    // The payload length is what remains after the three strings and four one-byte
                    // fields (three lengths and the flag); e.g. 100 bytes with a 36-char GUID, an
                    // empty channel and a 2-char cmd leave 100-36-0-2-4 = 58.
                    int lcon = mb.Length - lguid - lchn - lcmd - 4;
                    if (bstr) msg.Value = mb.ReadAscii(lcon, Charset); 
                    else msg.Serialize = SznUtils.Deserialize(mb.ReadBytes(lcon));
                    // Delivers when this instance's Channel or the sender's channel passes
                    // empty(false), or when the two match exactly.
                    if (Channel.empty(false) || channel.empty(false) || Channel.Equals(channel))
                        DelegateUtils.Invoke<InMsg>(OnMessage, msg);
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// Win: buff연결해서 패킷손실 방어
        /// </summary>
        /// <param name="size">[1..4mb]</param>
        private MemoryBuffer Read(int size)
        {
            try
            {
                while (all.Pos < size) 
                    all.Append(U.Receive(ref iptemp));
                int lall = all.Pos;
                all.PosBegin();
                if (size<0)
                {
                    // Pos was already reset, so the buffered bytes are abandoned and later
                    // datagrams overwrite them.
                    return new MemoryBuffer(0); //Garbage flush
                }
                MemoryBuffer res = new MemoryBuffer(all.ReadBytes(size)); //읽는 크기대로 할당
                // Bytes beyond the requested size belong to the next frame and are moved to the
                // front; e.g. size 4 against one 4096-byte datagram returns 4 bytes and keeps 4092
                // buffered.
                byte[] rest = all.ReadBytes(lall - size); //남은거는 복사
                all.PosBegin();
                all.Append(rest);
                return res; //반환
            }catch(Exception e)
            {
                logger.E(e);
            }
            return new MemoryBuffer(0);
        }

        /// <summary>
        /// Length is the received frame size without its 4-byte prefix; Value is set for text
        /// messages and Serialize for serialized ones.
        /// </summary>
        public class InMsg : Poco
        {
            internal string Guid { get; set; }
            public int Length { get; internal set; }
            public string Cmd { get; set; }
            public string Value { get; set; }
            public object Serialize { get; set; }
        }
    }
}
