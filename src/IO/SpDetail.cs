/*
 * Carries serial-port settings with defaults of 9600 baud, 8 data bits, no parity, one stop bit
 * and no handshake, under the same names SerialComm uses.
 */
using System.IO.Ports;

namespace TORDAFEN.NET.IO
{
    public class SpDetail : Poco
    {
        public SpDetail()
        {
            BaudRate = 9600;
            DataBits = 8;
            Parity = Parity.None;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
        }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
    }
}
