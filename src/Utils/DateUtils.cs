using System;

namespace TORDAFEN.NET.Utils
{
    public static class DateUtils
    {
        /// <summary>
        /// The current time in milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long CurrentTimeMillis { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
    }
}
