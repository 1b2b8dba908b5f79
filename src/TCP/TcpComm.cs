/*
 * Connection settings shared by Tcp4 and TcpConnector. Active chooses dialing out over listening.
 * Ip and PortNo give the target and base port, RollCnt the number of ports rotated through,
 * RetryCnt the number of attempts, and T2, T5 and T6 the timeouts in seconds used by those
 * classes.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using TORDAFEN.NET.Utils;
using TORDAFEN.NET.Logging;

namespace TORDAFEN.NET.TCP {
    public class TcpComm : Poco {
        private static Logger logger = Logger.GetLogger();
        public bool Active { get; set; }
        public string Ip { get; set; }
        public int PortNo { get; set; }
        public int RollCnt { get; set; }
        [Range(0, int.MaxValue)]
        public int RetryCnt { get; set; }
        public int T2 { get; set; }
        public int T5 { get; set; }
        public int T6 { get; set; }

        public TcpComm() {
            T2 = 30;
            T5 = 5;
            T6 = 10;
            PortNo = 0;
            RollCnt = 1;
            Ip = "127.0.0.1";
            // int.MaxValue makes the connect loops retry practically without end. The Range
            // attribute restricts values only when the object is validated.
            RetryCnt = int.MaxValue;
            Active = true;
        }

        public IPEndPoint Ipe {
            get {
                try {
                    return new IPEndPoint(IPAddress.Parse(Ip), PortNo);
                } catch (System.Exception e) {
                    logger.E("TcpComm has error, {0}", e.Message);
                    return new IPEndPoint(IPAddress.Any, 0);
                }
            }
        }
    }
}
