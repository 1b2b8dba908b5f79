/*
 * Converts enum values to int and parses text or ints back into an enum, with failed parses
 * falling back to the default value.
 */
using TORDAFEN.NET.Utils;
using System;

namespace TORDAFEN.NET.LINQ
{
    public static class FwEnum
    {
        public static int FwIntOf(this Enum source)
        {
            return Convert.ToInt32(source);
        }

        public static T FwEnumOf<T>(this T source, string v) where T : struct
        {
            Assert.IsTrue(source.GetType().IsEnum, "FwEnumOf Only support Enum");

            T ret = default(T);
            // Parsing ignores case; if it fails, ret stays default(T), the zero value, so an
            // unknown name gives no error.
            Enum.TryParse(v, true, out ret);
            return ret;
        }

        public static T FwEnumOf<T>(this T source, int v) where T : struct
        {
            // The int goes through its text form, and TryParse accepts numeric strings, so an int
            // with no named member still yields a value.
            return source.FwEnumOf(v.ToString());
        }
    }
}
