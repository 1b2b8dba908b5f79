/*
 * Millisecond timing helpers: keep T as a start stamp, then Elapsed, Gt or F measure the time
 * since it.
 */
namespace TORDAFEN.NET.Utils {
    public static class SwUtils {
        //現在時刻(ms)を取得
        public static long T { get { return DateUtils.CurrentTimeMillis; } }
        public static long CurrentTimeMillis { get { return T; } }


        [System.Obsolete("Use SwUtils.F")]
        public static string ElapsedTime(long pre) { return F(pre); }

        public static string F(long pre) {
            // Pads to three digits: 7 ms elapsed gives "[007 ms]".
            return LinqEx.format("[{0:d3} ms]", Elapsed(pre));
        }

        public static long Elapsed(long pre) { return T - pre; }
        public static bool Gt(long pre, int ms) { return Elapsed(pre) > ms; }
    }
}
