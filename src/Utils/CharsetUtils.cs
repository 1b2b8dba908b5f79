/*
 * Extension methods that convert between strings and bytes, using ASCII by default, or a charset
 * chosen by Encoding or by code page number.
 */
using System.Text;

namespace TORDAFEN.NET.Utils
{
    public static class CharsetUtils
    {
        public const int CODE_PAGE_KOREAN = 949; // UHCKR
        public const int CODE_PAGE_EUC_KR = 51949;
        public const int CODE_PAGE_ISO_8859_1 = 28591;
        public const int CODE_PAGE_UTF8 = 65001;
        public const int CODE_PAGE_UTF16 = 1200;
        public const int CODE_PAGE_SHIFT_JIS = 932;
        public const int CODE_PAGE_CHINESE_1 = 936;

        /// <summary>
        /// Ascii
        /// </summary>
        public static byte[] Change(this string s)
        {
            // Encoding.ASCII turns each non-ASCII character into '?'.
            return Change(s, Encoding.ASCII);
        }

        public static byte[] Change(this string s, Encoding e)
        {
            return e.GetBytes(s);
        }
        public static byte[] Change(this string s, int codepage)
        {
            Encoding e = Encoding.GetEncoding(codepage);
            return Change(s, e);
        }

        /// <summary>
        /// Ascii
        /// </summary>
        public static string Change(this byte[] bs)
        {
            return Change(bs, Encoding.ASCII);
        }

        public static string Change(this byte[] bs, Encoding e)
        {
            // Zero bytes in the caller's own array are turned into spaces before decoding.
            // Zero-padded fields therefore decode with trailing spaces, and the input array stays
            // modified.
            BitUtils.ReplaceNullToSpace(bs);
            return e.GetString(bs);
        }
        public static string Change(this byte[] bs, int codepage)
        {
            Encoding e = Encoding.GetEncoding(codepage);
            return Change(bs, e);
        }
    }
}
