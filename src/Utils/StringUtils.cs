/*
 * String helpers that cut out text between, after or before marker substrings. The plain versions
 * assert that the markers exist, and the Quiet variants turn any failure into an empty string.
 * Also included are a dictionary dump and binary formatting of numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TORDAFEN.NET.Utils {
    /// <summary>
    /// ユーザー定義の文字列ユーティリティ群
    /// 自前ExtensionMethodとStringの文字列用Extensionを使用する
    /// </summary>
    public static class StringUtils {

        /// <summary>
        /// Dictionaryの内容を表示
        /// </summary>
        public static String ToString(Dictionary<String,String> dd) {
            StringBuilder sb = new StringBuilder(256);
            foreach (var pair in dd) {
                // Each pair uses the pattern {0}={1} plus a space, so {a:1, b:2} gives "a=1 b=2 "
                // with a trailing space.
                sb.format("{0}={1} ",pair.Key,pair.Value);
            }
            return sb.ToString();
        }

        public static string Int2Bit(int v) {
            // No leading zeros, and negatives show their 32-bit two's complement: 5 gives "101",
            // -1 gives thirty-two 1s.
            return Convert.ToString(v, 2);
        }

        public static string Byte2Bit(byte v) {
            return Convert.ToString(v, 2);
        }


        /// <summary>
        /// 文字列から Start / end で囲まれた文字列を抜き出して返す
        /// </summary>
        public static string Substring(string original, string start, string end) {
            int st = original.IndexOf(start);
            Assert.IsTrue(st > -1, "Can't Find Substring Start '{0}'", start);
            // The end marker is searched only after the start marker, so identical markers work:
            // ("x|y|z", "|", "|") yields "y". For ("a[bc]d", "[", "]"), st is 1 and en is 4, so
            // the length is 4 - 1 - 1 = 2, giving "bc".
            int en = original.IndexOf(end, st + start.Length);
            Assert.IsTrue(en > -1, "Can't Find Substring End '{0}'", end);
            return original.Substring(st + start.Length, en - st - start.Length);
        }


        public static Boolean HasTwoParams(string org, string start, string end) {
            int st = org.IndexOf(start);
            // Same searches as Substring, but a miss returns false instead of asserting.
            int en = st > -1 ? org.IndexOf(end, st + start.Length) : -1;
            return st > -1 && en > -1;
        }

        /// <summary>
        /// 例外が発生した場合は空文字を返す
        /// </summary>
        public static string QuietSubstring(string original, string start, string end) {
            try {
                return StringUtils.Substring(original, start, end);
            } catch (Exception ) {
                return string.Empty;
            }
        }


        /// <summary>
        /// 文字列から start以降を切り出す
        /// </summary>
        public static string SubstringAfter(string original, string start) {
            int st = original.IndexOf(start);
            Assert.IsTrue(st > -1, "Can't Find SubstringAfter Start '{0}'", start);
            // Uses the first occurrence: SubstringAfter("a=b=c", "=") is "b=c".
            return original.Substring(st + start.Length);
        }


        /// <summary>
        /// 例外が発生した場合は空文字を返す
        /// </summary>
        public static string QuietSubstringAfter(string original, string start) {
            try {
                return StringUtils.SubstringAfter(original, start);
            } catch (Exception) {
                return string.Empty;
            }
        }


        /// <summary>
        /// 文字列から start以前を切り出す
        /// </summary>
        public static string SubstringBefore(string original, string start) {
            int st = original.IndexOf(start);
            Assert.IsTrue(st > -1, "Can't Find SubstringBefore Start '{0}'", start);
            // Also uses the first occurrence: SubstringBefore("a=b=c", "=") is "a".
            return original.Substring(0, st);
        }

        /// <summary>
        /// 例外が発生した場合は空文字を返す
        /// </summary>
        public static string QuietSubstringBefore(string original, string start) {
            try {
                return StringUtils.SubstringBefore(original, start);
            } catch (Exception) {
                return string.Empty;
            }
        }
    }
}
