/*
 * Builds one-line TCP error texts. A SocketException, either the exception itself or its direct
 * inner exception, gives "TCP ERROR (endpoint) (code) WSAE_NAME/message". Another IOException
 * gives the endpoint and message, and anything else just its message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TORDAFEN.NET.LINQ;

namespace TORDAFEN.NET.TCP {
    public class TcpUtils {
        public static string GetTcpErrMsg(Exception e) {
            return GetTcpErrMsg(null, e);
        }

        public static string GetTcpErrMsg(EndPoint ep, Exception e) {
            var epMsg = (ep == null ? "Unk EndPoint" : ep.ToString());
            if (e is SocketException) {
                return MakeWsaeMsg(epMsg, e as SocketException);
            } else if (e.InnerException != null && e.InnerException is SocketException) {
                return MakeWsaeMsg(epMsg, e.InnerException as SocketException);
            } else if (e is System.IO.IOException) {
                return LinqEx.format("TCP ERROR ({0}) IOException/{1}", epMsg, e.Message);
            } else {
                return e.Message;
            }
        }

        private static string MakeWsaeMsg(string ep, SocketException ex) {
            // For example, a refused connection yields WSAE_CONNECTIONREFUSED, with error code
            // 10061 on Windows.
            return LinqEx.format("TCP ERROR ({0}) ({1}) WSAE_{2}/{3}", ep, ex.ErrorCode,
                         ex.SocketErrorCode.ToString().ToUpper(), ex.Message);
        }
    }
}
