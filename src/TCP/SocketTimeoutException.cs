/*
 * An IOException subtype that Tcp4 throws instead of the raw exception when a socket receive times
 * out. It carries only the message.
 */
using System.IO;

namespace TORDAFEN.NET.TCP {
    public class SocketTimeoutException : IOException {
        public SocketTimeoutException(string message) : base(message) {
        }
    }
}
