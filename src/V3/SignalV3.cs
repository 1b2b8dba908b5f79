/*
 * Exchanges typed argument lists between processes on the same host over a loopback-only UDP
 * multicast group, with a request/reply layer on top. Send queues the arguments, and the _send
 * thread encodes each one with a type code via Encode. It frames them with a 4-byte little-endian
 * length, this instance's GUID and an argument count, then sends them in 4096-byte datagrams under
 * a named mutex. _read reassembles frames through Read, and _pump decodes them into Item lists and
 * skips its own echoes. _pump then either completes a pending Request whose key matches the last
 * item or raises OnMessage; the first Send initializes everything if Init was not called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.LINQ;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Quartz;
using TORDAFEN.NET.Utils;
using static TORDAFEN.NET.Utils.CharsetUtils;

namespace TORDAFEN.NET.V3
{
    //Win 출력으로 127.0.0.1인 인터페이스 지정필요, Win 입력은 어떤 ip로도 가능
    public class SignalV3
    {
        private static Logger logger = Logger.GetLogger();
        /// <summary>
        /// Named, so senders in different processes that open it take turns, and the datagrams of
        /// different frames are not mixed.
        /// </summary>
        private static Mutex mtx = new Mutex(false, "SignalV3");

        private static string MULTICAST_IP = "224.75.4.3";
        private static int MULTICAST_PORT = 27545; 
        
        private IPEndPoint ipsend;
        private IPEndPoint iptemp;
        private string myGuid = Guid.NewGuid().ToString();
        private TsQueue<MemoryBuffer> qQ = new TsQueue<MemoryBuffer>(1024);
        private TsQueue<object[]> qW = new TsQueue<object[]>(512);
        private UdpClient U = new UdpClient(AddressFamily.InterNetwork);
        /// <summary>
        /// Reassembly buffer used only by Read on the _read thread; Pos counts buffered, unconsumed
        /// bytes.
        /// </summary>
        private MemoryBuffer all = new MemoryBuffer(4194304);

        //@params codes
        private const int CODE_STRING = 16;
        private const int CODE_INT = 17;
        private const int CODE_BOOL = 18;
        private const int CODE_FLOAT = 19;
        private const int CODE_BYTE_ARR = 20;
        private const int CODE_LONG = 21;
        private const int CODE_DOUBLE = 22;
        private const int CODE_ENUM = 32;
        private const int CODE_SZ = 128;
        private const int MAX_UDP_SIZE = 4096;
        private const int MAX_DATA_SIZE = 2097152;// 2Mb
        /// <summary>
        /// Pending Request calls keyed by their generated GUID; _pump looks up the last item of
        /// each incoming message here to route replies.
        /// </summary>
        private TsMap<string, SyncObject> ddReq = new TsMap<string, SyncObject>();

        public SignalV3()
        {
            Charset = Encoding.Default; 
            // PortNo must be changed before initialization, since OpenMulticast binds to it and
            // sets the send target from it once.
            PortNo = MULTICAST_PORT;
        }

        public Encoding Charset {  get; set; }
        public int PortNo { get; set; }

        public event DlgMsg OnMessage;

        public void Init()
        {
            Assert.IsNull(ipsend, "Already inited");
            OpenMulticast();
            
            ThreadUtils.Invoke(_pump);
            ThreadUtils.Invoke(_read);
            ThreadUtils.Invoke(_send);
        }

        private void OpenMulticast()
        {
            U.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            U.Client.ReceiveBufferSize = 8388608; //8mb
            U.Client.SendBufferSize = MAX_UDP_SIZE;

            IPAddress myself = IPAddress.Parse("127.0.0.1");
            IPAddress multicast = IPAddress.Parse(MULTICAST_IP);
            U.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 0); //나가지 마라. 라우터 하나 거칠때 마다 -1
            U.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, myself.GetAddressBytes()); //출력은 127.0.0.1 인터페이스
            U.JoinMulticastGroup(multicast, myself); //라우터에게 이 멀티캐스트 그룹에 참가 신청
            U.Client.Bind(new IPEndPoint(IPAddress.Any, PortNo)); //입력은 어떤 ip로도 가능, 바인드하여 받을 준비
            ipsend = new IPEndPoint(multicast, PortNo); //Send시 사용할 대상
        }

        /// <param name="args">Allow string,int,float,enum,byte[],bool </param>
        public void Send(params object[] args)
        {
            // Locks on U so concurrent first calls initialize only once.
            lock (U) { if (ipsend == null) Init(); }
            if (args.Length == 0) return;
            // Nulls are rejected here because Encode dispatches on the runtime type; an empty call
            // sends nothing.
            Assert.IsFalse(args.Any(x => x == null), "Args contain null");
            qW.Enqueue(args);
        }

        public void SendAfter(float second, params object[] args)
        {
            // The delay is converted to milliseconds, e.g. 1.5 s becomes 1500 ms; zero or a
            // negative delay sends immediately.
            if (second > 0) TimerUtils.Once(second.multi(1000).intOf(), Send, args);
            else Send(args);
        }

        public List<Item> Request(float second, params object[] args)
        {
            int itimeout = second.multi(1000).intOf();
            // A value that converts to 0 ms or less, such as 0.0004 s, is refused.
            Assert.IsTrue(itimeout > 0, "Illegal timeout:{0}", second);

            // A fresh key per call, removed in the finally block on every exit, so a late reply
            // finds no entry and is raised through OnMessage instead.
            string key = Guid.NewGuid().ToString();
            try
            {
                SyncObject syn = new SyncObject();
                ddReq.Add(key, syn);
                // The waiter is added to ddReq before sending, so it is present before any reply
                // can reach _pump.
                syn.Lock();
                Send(CpKey(args, key));
                // On timeout an empty list is returned; otherwise the reply's items come back, and
                // their last item is the key itself.
                if (!syn.Await(itimeout))
                    return new List<Item>();
                return ddReq[key].Expect as List<Item>;
            }
            finally { ddReq.Remove(key); }
        }

        private object[] CpKey(object[] orgs, string key)
        {
            // Returns a copy with the key appended as the last argument, leaving the caller's
            // array untouched; e.g. ["ping", 5] becomes ["ping", 5, key].
            int ltmp = orgs.Length;
            object[] dest = new object[ltmp + 1];
            Array.Copy(orgs, dest, ltmp);
            dest[ltmp] = key;
            return dest;
        }

        public void Reply(List<Item> recd, params object[] args)
        {
            // recd must be the list received for a request: its last item holds the requester's
            // key, and appending that key makes the requester's _pump route this message to its
            // waiting Request.
            Send(CpKey(args, recd.Last().StrV));
        }

        private void _send() //Daemon
        {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest; //낮은 우선순위
            while (true)
            {
                try
                {
                    object[] args = qW.Dequeue(); //인수로 들어온 데이터들
                    //들어온 타입대로 이진화
                    List<MemoryBuffer> ll = new List<MemoryBuffer>(16);
                    args.FwEach(x => Encode(ll, x));
                    // The 64 extra bytes cover the header: 4 length bytes, one GUID-length byte,
                    // the 36-character GUID and one count byte make 42.
                    MemoryBuffer mb = new MemoryBuffer(ll.Sum(x => x.Length) + 64);
                    mb.Fill(4, 0); //header space
                    mb.Append(myGuid.Length);
                    mb.AppendAscii(myGuid);
                    // The argument count goes in a single byte, which _pump reads back with
                    // Read1Byte.
                    mb.Append(args.Length);
                    ll.ForEach(x => mb.Append(x));
                    mb.PosBegin();
                    // Replaces the placeholder with the count of bytes after the prefix, which
                    // _read reads first.
                    mb.AppendLeInt(mb.Length - 4); //Margin
                    Assert.IsTrue(mb.Length < MAX_DATA_SIZE, "Max size 2mb, Input:{0}", mb.Length);
                    try
                    {
                        mtx.WaitOne();
                        // e.g. a 9000-byte frame goes out as two 4096-byte datagrams followed by
                        // one of 808.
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
                    // An exception while encoding or sending is logged and that message is not
                    // retried; the loop moves on to the next.
                    logger.E(e);
                }
            }
        }

        private void Decode(MemoryBuffer mb, List<Item> ll)
        {
            // Each item starts with one type-code byte, and the bytes after it must be read
            // exactly as Encode wrote them; fixed-size values carry no length, so a misread shifts
            // every later item.
            int code = mb.Read1Byte();
            Item res = new Item { Code = code };
            switch (code)
            {
                case CODE_STRING:
                    byte[] buffStr = mb.ReadBytes(mb.ReadLeInt());
                    // Text is decoded with this instance's Charset, so both ends need the same
                    // encoding.
                    res.Origin = buffStr.FwUnzip().Change(Charset);
                    break;
                case CODE_ENUM:
                    // The header byte counts the 4 value bytes plus the name bytes, so the name
                    // length is headEnum - 4.
                    int headEnum = mb.Read1Byte();
                    res.EnumV = mb.ReadLeInt();
                    res.Origin = mb.ReadAscii(headEnum - 4);
                    break;
                case CODE_INT:
                    res.Origin = mb.ReadLeInt();
                    break;
                case CODE_FLOAT:
                    res.Origin = mb.ReadLeFloat();
                    break;
                case CODE_BOOL:
                    res.Origin = mb.Read1Byte() != 0;
                    break;
                case CODE_BYTE_ARR:
                    byte[] buffArr = mb.ReadBytes(mb.ReadLeInt());
                    res.Origin = buffArr.FwUnzip();
                    break;
                case CODE_SZ:
                    byte[] buffSz = mb.ReadBytes(mb.ReadLeInt());
                    // Unzipped and then deserialized with FwDsz, giving back a typed object.
                    res.Origin = buffSz.FwUnzip().FwDsz(); //Typed
                    break;
                case CODE_DOUBLE:
                    res.Origin = mb.ReadLeDouble();
                    break;
                case CODE_LONG:
                    res.Origin = mb.ReadLeLong();
                    break;
                default:
                    Assert.Fail("Unk code:{0}", code);
                    break;
            }
            ll.Add(res);
        }

        private void Encode(List<MemoryBuffer> ll, object x)
        {
            MemoryBuffer mid = null;
            // The checks run in order, so the enum branch comes before the general serializable
            // one, and each value takes the first form that matches.
            if (x is string)
            {
                byte[] bb = ((string)x).bytesOf(Charset);
                byte[] zip = bb.FwZip();
                // The 5 bytes cover the code byte and the 4-byte compressed length.
                mid = new MemoryBuffer(5 + zip.Length);
                mid.Append(CODE_STRING); //1
                mid.AppendLeInt(zip.Length); //4
                mid.Append(zip);
            }
            else if (x is bool)
            {
                bool bv = (bool)x;
                mid = new MemoryBuffer(2);
                mid.Append(CODE_BOOL); //1
                mid.Append(bv ? 1 : 0); //1
            }
            else if (x is int)
            {
                mid = new MemoryBuffer(5);
                mid.Append(CODE_INT); //1
                mid.AppendLeInt((int)x); //4
            }
            else if (x is long)
            {
                mid = new MemoryBuffer(9);
                mid.Append(CODE_LONG); //1
                mid.AppendLeLong((long)x); //8
            }
            else if (x is float)
            {
                mid = new MemoryBuffer(5);
                mid.Append(CODE_FLOAT); //1
                mid.AppendLeFloat((float)x); //4
            }
            else if (x is double)
            {
                mid = new MemoryBuffer(9);
                mid.Append(CODE_DOUBLE); //1
                mid.AppendLeDouble((double)x); //8
            }
            else if (x is byte[])
            {
                byte[] bb = (byte[])x;
                byte[] zip = bb.FwZip();
                mid = new MemoryBuffer(5 + zip.Length);
                mid.Append(CODE_BYTE_ARR); //1
                mid.AppendLeInt(zip.Length); //4
                mid.Append(zip);
            }
            else if (x.GetType().IsEnum)
            {
                byte[] sbuff = (x.ToString()).Change();
                mid = new MemoryBuffer(6 + sbuff.Length);
                mid.Append(CODE_ENUM);  //1
                // e.g. an enum named "Start" gives 5 name bytes, header 9 and an 11-byte item:
                // code, header, 4-byte value, name.
                mid.Append(sbuff.Length + 4);  //1
                mid.AppendLeInt(Convert.ToInt32(x));  //4
                mid.Append(sbuff);
            }
            else if (x.GetType().IsSerializable)
            {
                // Any other serializable object is serialized with FwSz, compressed, and
                // length-prefixed like a string.
                byte[] sz2 = x.FwSz().FwZip();
                mid = new MemoryBuffer(5 + sz2.Length);
                mid.Append(CODE_SZ); //1
                mid.AppendLeInt(sz2.Length); //4
                mid.Append(sz2);
            }
            else Assert.Fail("Undefined type {0}", x);
            ll.Add(mid);
        }

        private void _read() //Daemon
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            while (true)
            {
                try
                {
                    int isize = Read(4).ReadLeInt(); //length를 먼저 읽고
                    if (isize > MAX_DATA_SIZE) //garbage 방지
                    {
                        logger.W("SignalV3 garbage catch, length:{0}", isize);
                        // A length over 2 MB means the stream is out of step; Read(-1) drops
                        // everything buffered, so reading resumes with fresh datagrams.
                        Read(-1); //flush
                        continue;
                    }
                    MemoryBuffer recd = Read(isize); //나머지 읽기
                    // Every frame is queued, with or without an OnMessage handler, because _pump
                    // also completes pending Request calls from them.
                    qQ.Enqueue(recd);
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        private void _pump()
        {
            while (true)
            {
                try
                {
                    MemoryBuffer mb = qQ.Dequeue(); //같은 프로그램의 데이터 폐기  
                    mb.PosBegin();
                    int lguid = mb.Read1Byte();
                    string guid = mb.ReadAscii(lguid);
                    if (guid.Equals(myGuid)) continue; //Echo cancel
                    List<Item> ll = new List<Item>(8);
                    // One byte gives the number of items that follow, decoded in order.
                    int cnt = mb.Read1Byte();
                    for (int i = 0; i < cnt; i++) Decode(mb, ll);
                    //OnMessage이후 Req의 Reply 진행
                    string key = ll.Last().StrV;
                    // The last item is taken as a Request key: a message whose last StrV matches a
                    // pending key completes that call instead of reaching OnMessage. A last item
                    // that is neither a string nor an enum gives an empty StrV, so that message
                    // goes to OnMessage.
                    if (!ddReq.ContainsKey(key) || key.empty(false)) DelegateUtils.Invoke(OnMessage, new object[] { mb.Length, ll });
                    else
                    {
                        SyncObject syn = ddReq[key];
                        // Hands the whole item list to the waiting Request, which returns it after
                        // Await wakes.
                        syn.Expect = ll;
                        syn.Notify();
                    }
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
                while (all.Pos < size) all.Append(U.Receive(ref iptemp));
                int lall = all.Pos;
                all.PosBegin();
                if (size < 0)
                {
                    // Pos was already rewound, so the abandoned bytes are overwritten by later
                    // datagrams.
                    return new MemoryBuffer(0); //Garbage flush
                }
                MemoryBuffer res = new MemoryBuffer(all.ReadBytes(size)); //읽는 크기대로 할당
                byte[] rest = all.ReadBytes(lall - size); //남은거는 복사
                all.PosBegin();
                all.Append(rest);
                return res; //반환
            }
            catch (Exception e)
            {
                logger.E(e);
            }
            return new MemoryBuffer(0);
        }

        #region Inner
        public class Item
        {
            public object Origin { get; internal set; }

            /// <summary>
            /// Enum items hold their name as Origin, so StrV gives the name for enums, the text for
            /// strings, and empty for every other code.
            /// </summary>
            public string StrV
            {
                get { return IsStr ? (string)Origin : IsEnum ? (string)Origin : string.Empty; }
            }

            public int IntV
            {
                get
                {
                    // Enums return their numeric value; every code except int and enum gives 0.
                    switch (Code)
                    {
                        case CODE_INT: return (int)Origin;
                        case CODE_ENUM: return EnumV;
                    }
                    return 0;
                }
            }

            public float FloatV
            {
                get { return IsFloat ? (float)Origin : 0; }
            }

            public bool BoolV
            {
                get { return IsBool ? (bool)Origin : false; }
            }

            /// <summary>
            /// Code is the wire type code set by Decode; long, double, byte array and serialized
            /// values are reachable only through Origin.
            /// </summary>
            internal int Code { private get; set; }
            internal int EnumV { get; set; } //only enum

            public bool IsEnum
            {
                get { return Code == CODE_ENUM; }
            }

            private bool IsFloat
            {
                get { return Code == CODE_FLOAT; }
            }

            private bool IsBool
            {
                get { return Code == CODE_BOOL; }
            }

            private bool IsStr
            {
                get { return Code == CODE_STRING; }
            }

            public override string ToString()
            {
                return Origin == null ? string.Empty : Origin.ToString();
            }
        }

        /// <summary>
        /// length is the received frame size without its 4-byte prefix; items are in the sender's
        /// argument order.
        /// </summary>
        public delegate void DlgMsg(int length, List<Item> items);
        #endregion
    }
}
