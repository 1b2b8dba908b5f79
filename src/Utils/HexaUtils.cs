using System.Text;

namespace TORDAFEN.NET.Utils
{
    public static class HexaUtils
    {
        /// <summary>
        /// The bytes as hex digits with nothing between them, e.g. "01030A".
        /// </summary>
        public static string ToFF(byte[] bs)
        {
            StringBuilder sb = new StringBuilder(bs.Length * 2);
            foreach (byte b in bs) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// The bytes as hex separated by spaces, e.g. "01 03 0A".
        /// </summary>
        public static string ToString(byte[] bs)
        {
            return ToString(bs, 0);
        }

        /// <summary>
        /// As ToString(bs), with a line break after every lineDigit bytes (none when 0).
        /// </summary>
        public static string ToString(byte[] bs, int lineDigit)
        {
            StringBuilder sb = new StringBuilder(bs.Length * 3);
            for (int i = 0; i < bs.Length; i++)
            {
                if (i > 0) sb.Append(lineDigit > 0 && i % lineDigit == 0 ? System.Environment.NewLine : " ");
                sb.Append(bs[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
