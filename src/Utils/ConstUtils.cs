/*
 * Shared constants for byte sizes, millisecond durations and commonly used characters and strings.
 */
using System.IO;

namespace TORDAFEN.NET.Utils
{
    public class ConstUtils
    {
        internal const byte BYTE_1 = 1;

        public const int ONE_KILO_BYTES = 1024; // 1KB
        public const int ONE_MEGA_BYTES = 1048576; // 1MB
        public const int ONE_GIGA_BYTES = 1073741824; // 1GB
        
        /// <summary>
        /// The durations below are milliseconds, the unit Thread.Sleep and socket timeouts take.
        /// </summary>
        public const int ONE_SECOND = 1000; // milli sec
        public const int ONE_MINUTE = ONE_SECOND * 60; // 1분
        public const int ONE_HOUR = ONE_MINUTE * 60; // 1시간
        public const int ONE_DAY = ONE_HOUR * 24; // 24시
        /// <summary>
        /// 604,800,000 ms still fits in an int; four weeks would exceed int.MaxValue and fail to
        /// compile as a constant.
        /// </summary>
        public const int ONE_WEEK = ONE_DAY * 7; // 7일

        /// <summary>
        /// Escape equals (char)27;
        /// </summary>
        public static readonly string ESC = CharsetUtils.Change(new byte[] { 0x1B });

        public const char SPACE_CHAR = ' ';
        /// <summary>
        /// '\' on Windows and '/' on Unix-like systems; it is read at run time, so it cannot be
        /// const.
        /// </summary>
        public static readonly char DIR_CHAR = Path.DirectorySeparatorChar;
        public static readonly string DIR = DIR_CHAR.ToString();
        public const string SPACE = " ";
        public const string QUOTATION = "\"";
        public const string QUOTATION_SINGLE = "\'";
        public const string SPACE20 = "                    ";
        public const string SPACE25 = "                         ";
        public const string IP_LOCAL_HOST = "127.0.0.1";
        public const string HTML_TAB = "&nbsp;&nbsp;&nbsp;&nbsp;";
        public const string HTML_SPACE = "&nbsp;";
    }
}
