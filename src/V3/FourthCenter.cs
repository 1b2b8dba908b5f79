/*
 * Sends and receives typed messages over UDP, reassembling them per sender. A message is a 4-byte
 * little-endian length of everything after it, a one-byte item count, then items each tagged with
 * a code byte. Reply builds one and cuts it into datagrams of at most 2048 bytes, while Poll,
 * started by Init, keeps one OneIcp buffer per sender endpoint and raises OnMessage for each
 * complete message. Init must run before Reply, since it creates the UdpClient both use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.LINQ;



namespace TORDAFEN.NET.V3
{
    class FourthCenter
    {
        UdpClient U;
        const int MAX_UDP_SIZE = 2048;
        const int MAX_DATA_SIZE = 2048 * 1024;

        /// <summary>
        /// Filled by Receive with the sender of each datagram; only Poll uses it.
        /// </summary>
        IPEndPoint ipep;

        public event Action<IPEndPoint, List<Item>> OnMessage;

        public Encoding Charset { get; set; }

        /// <summary>
        /// Per-sender reassembly state: bytes accumulate in one buffer until the length prefix says
        /// a whole message has arrived.
        /// </summary>
        class OneIcp
        {
            FourthCenter center;
            IPEndPoint ipep;
            public DateTime LastRecd { get; set; }
            MemoryBuffer all = new MemoryBuffer(1024 * 64);

            public OneIcp(FourthCenter center, IPEndPoint ipep)
            {
                LastRecd = DateTime.Now;
                this.center = center;
                this.ipep = ipep;
            }

            public void Append(Byte[] bs)
            {
                LastRecd = DateTime.Now;

                all.Append(bs);

                // Pos after the append is taken as the count of buffered bytes.
                int recvSize = all.Pos;

                // 헤더도 없음!
                if (recvSize < 4) return;
                
                // Rewinding lets the length prefix be read from the first byte of the buffer.
                all.PosBegin();

                int msgLength = all.ReadLeInt();

                if (recvSize >= msgLength + 4)
                {
                    List<Item> items = new List<Item>(8);

                    int count = all.Read1Byte();

                    for (int n = 0; n < count; n++) Decode(all, items);

                    DelegateUtils.Invoke(center.OnMessage, ipep, items);

                    // Bytes past this message begin the next one, e.g. 10 buffered bytes with a
                    // length of 4 leave 2; they are read from where decoding stopped and
                    // re-appended to an emptied buffer, which relies on the items having used
                    // exactly msgLength bytes.
                    int rest = (recvSize - msgLength - 4);
                    if (rest > 0)
                    {
                        byte[] restbs = all.ReadBytes(rest);

                        all.PosBegin();
                        Append(restbs);
                    }
                    else
                    {
                        all.PosBegin();
                    }
                }
                else
                {
                    // Still incomplete: the position goes back to the end so the next Append adds
                    // after the bytes already held.
                    all.PosChange(recvSize);
                }
            }

            /// <summary>
            /// Reads one code byte and its payload into one Item; strings, byte arrays and
            /// serialized objects carry a 4-byte little-endian length, enum names a 1-byte length,
            /// and int, float and bool have fixed sizes.
            /// </summary>
            void Decode(MemoryBuffer mb, List<Item> ll)
            {
                int code = mb.Read1Byte();
                Item item = new Item() { Code = code };

                switch (code)
                {
                    case CODE_STRING:
                        item.Origin = mb.ReadAscii(mb.ReadLeInt(), center.Charset);
                        break;
                    case CODE_ENUM:
                        // Enum names are read without Charset, matching Encode, which converts
                        // them with the default CharsetUtils.Change.
                        item.Origin = mb.ReadAscii(mb.Read1Byte());
                        break;
                    case CODE_INT:
                        item.Origin = mb.ReadLeInt();
                        break;
                    case CODE_FLOAT:
                        item.Origin = mb.ReadLeFloat();
                        break;
                    case CODE_BOOL:
                        item.Origin = mb.Read1Byte() != 0;
                        break;
                    case CODE_BYTE_ARR:
                        item.Origin = mb.ReadBytes(mb.ReadLeInt());
                        break;
                    case CODE_SZOBJ:
                        item.Origin = SznUtils.Deserialize(mb.ReadBytes(mb.ReadLeInt()));
                        break;
                    default:
                        Assert.Fail("Unk code:{0}", code);
                        break;
                }
                ll.Add(item);
            }
        }

        /// <summary>
        /// Typed accessors return a default (empty string, 0 or false) when Code does not match,
        /// e.g. IntV on a string item gives 0; floats and other values are read through Origin.
        /// </summary>
        public class Item
        {
            public object Origin { get; internal set; }

            public string StrV
            {
                get
                {
                    return (Code == CODE_STRING || Code == CODE_ENUM) ? (string)Origin : string.Empty;
                }
            }

            public int IntV
            {
                get
                {
                    return (Code == CODE_INT) ? (int)Origin : 0;
                }
            }

            public bool BoolV
            {
                get
                {
                    return (Code == CODE_BOOL) ? (bool)Origin : false;
                }
            }

            internal int Code { private get; set; }

            public override string ToString()
            {
                return Origin == null ? string.Empty : Origin.ToString();
            }
        }

        const int CODE_STRING = 16;
        const int CODE_INT = 17;
        const int CODE_BOOL = 18;
        const int CODE_FLOAT = 19;
        const int CODE_BYTE_ARR = 20;
        const int CODE_ENUM = 32;
        const int CODE_SZOBJ = 128;

        /// <summary>
        /// Reassembly state keyed by sender endpoint, read and changed only from Poll.
        /// </summary>
        Dictionary<IPEndPoint, OneIcp> dd = new Dictionary<IPEndPoint, OneIcp>();

        static Logger logger = Logger.GetLogger();

        public FourthCenter()
        {
            Charset = Encoding.Default;
        }

        public void Init(int portNo)
        {
            U = new UdpClient();

            U.Client.ReceiveBufferSize = 1024 * 4096; // 4 mb 

            IPEndPoint localEp = new IPEndPoint(IPAddress.Any, portNo);
            U.Client.Bind(localEp);

            // Poll loops until the socket fails or is disposed, so it is handed to
            // ThreadUtils.Invoke rather than called directly.
            ThreadUtils.Invoke(Poll);
        }

        public void Reply(IPEndPoint ipaddr, params object[] args)
        {
            List<MemoryBuffer> ll = new List<MemoryBuffer>(16);
            args.FwEach(x => Encode(ll, x));

            MemoryBuffer mb = new MemoryBuffer(ll.Sum(x => x.Length) + 32);
            
            // size of message
            mb.Fill(4, 0); // fill 4 zero

            // The receiver reads this count back with Read1Byte.
            mb.Append(args.Length); // array count

            ll.FwEach(x => mb.Append(x));

            // Rewinding makes AppendLeInt overwrite the four placeholder bytes with the length of
            // everything after them.
            mb.PosBegin();

            mb.AppendLeInt(mb.Length - 4);

            Assert.IsTrue(mb.Length < MAX_DATA_SIZE, "Max size 2mb, Input:{0}", mb.Length);

            // Full 2048-byte datagrams go first and the remainder last, e.g. 5000 bytes are sent
            // as 2048, 2048 and 904; when the length is an exact multiple of 2048 the final send
            // carries zero bytes.
            int unitCount = mb.Length / MAX_UDP_SIZE;

            mb.PosChange(0);
            for (int n = 0; n < unitCount; n++)
                U.Send(mb.ReadBytes(MAX_UDP_SIZE), MAX_UDP_SIZE, ipaddr);

            byte[] rbs = mb.ReadBytesRest();

            U.Send(rbs, rbs.Length, ipaddr);
        }

        /// <summary>
        /// Branch order matters: enum types also report IsSerializable, so the enum check must come
        /// first, and types not matched earlier, such as long or double, fall through to the
        /// serialized CODE_SZOBJ form.
        /// </summary>
        void Encode(List<MemoryBuffer> ll, object x)
        {
            MemoryBuffer mb = null;

            if (x is string)
            {
                // Strings use the Charset property, so both ends need the same encoding for text
                // to round-trip.
                byte[] bs = CharsetUtils.Change((string)x, Charset);

                mb = new MemoryBuffer(1 + 4 + bs.Length);
                mb.Append(CODE_STRING);
                mb.AppendLeInt(bs.Length);
                mb.Append(bs);
            }
            else if (x is int)
            {
                mb = new MemoryBuffer(1 + 4);
                mb.Append(CODE_INT);
                mb.AppendLeInt((int)x);
            }
            else if (x is float)
            {
                mb = new MemoryBuffer(1 + 4);
                mb.Append(CODE_FLOAT);
                mb.AppendLeFloat((float)x);
            }
            else if (x is bool)
            {
                bool b = (bool)x;
                mb = new MemoryBuffer(1 + 4);

                mb.Append(CODE_BOOL);
                mb.Append(b ? 1 : 0);
            }
            else if (x is byte[])
            {
                byte[] bs = (byte[])x;

                mb = new MemoryBuffer(1 + 4 + bs.Length);
                mb.Append(CODE_BYTE_ARR);
                mb.AppendLeInt(bs.Length);
                mb.Append(bs);
            }
            else if (x.GetType().IsEnum)
            {
                byte[] bs = CharsetUtils.Change(x.ToString());

                mb = new MemoryBuffer(1 + 1 + bs.Length);
                mb.Append(CODE_ENUM);
                mb.Append(bs.Length);
                mb.Append(bs);
            }
            else if (x.GetType().IsSerializable)
            {
                byte[] bs = SznUtils.Serialize(x);

                mb = new MemoryBuffer(1 + 4 + bs.Length);
                mb.Append(CODE_SZOBJ);
                mb.AppendLeInt(bs.Length);
                mb.Append(bs);
            }
            else
                Assert.Fail("Undefined type {0}", x);

            ll.Add(mb);
        }

        void Poll()
        {
            try
            {
                for (;;)
                {
                    // Receive blocks until a datagram arrives and stores its sender in ipep.
                    byte[] recd = U.Receive(ref ipep);

                    if (!dd.ContainsKey(ipep)) dd.Add(ipep, new OneIcp(this, ipep));

                    try
                    {
                        dd[ipep].Append(recd);
                    }
                    catch (Exception bad)
                    {
                        // A malformed message drops that sender's partial data; polling goes on.
                        logger.E(bad);
                        dd.Remove(ipep);
                    }
                }
            }
            catch (ObjectDisposedException idle)
            {
                // Disposing the UdpClient ends the loop through this catch; socket and other
                // errors raised outside Append also stop polling for good.
                logger.E(idle);
            }
            catch (SocketException exp)
            {
                logger.E(exp);
            }
            catch (Exception exp2)
            {
                logger.E(exp2);
            }
        }
    }
}
