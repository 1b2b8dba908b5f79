/*
 * Base class for serializable data objects: it holds the Type objects that the type checks in
 * LinqEx compare against, prints itself through AssemblyUtils, and offers lenient parsing helpers
 * plus a reflection pass that replaces null string properties with a chosen value.
 */
using System;
using System.Reflection;

using TORDAFEN.NET.Utils;

namespace TORDAFEN.NET
{
    [Serializable]
    public abstract class Poco
    {
        internal static readonly Type T_STRING = typeof(string);
        internal static readonly Type T_INT = typeof(int);
        internal static readonly Type T_LONG = typeof(long);
        internal static readonly Type T_BOOL = typeof(bool);
        internal static readonly Type T_FLOAT = typeof(float);
        internal static readonly Type T_DOUBLE = typeof(double);
        internal static readonly Type T_BYTEARR = typeof(byte[]);
        internal static readonly Type T_DATE = typeof(DateTime);

        public override string ToString()
        {
            return AssemblyUtils.ToString(this, new string[0]);
        }

        public static string NSS_NULL_STRING = string.Empty;

        /// <summary>
        /// Only properties that are both readable and writable and whose declared type is exactly
        /// string are set; non-null values are left as they are.
        /// </summary>
        protected void ChgNullValue(string v)
        {
            PropertyInfo[] a = AssemblyUtils.GetProps(GetType());

            foreach (var d in a)
            {
                if (!d.CanWrite) continue;
                if (!d.CanRead) continue;

                object val = d.GetValue(this, null);
                if (val != null) continue;

                if (d.PropertyType.stringT())
                    d.SetValue(this, v, null);
            }
        }

        protected void ChgNullValue()
        {
            ChgNullValue(NSS_NULL_STRING);
        }

        protected int IntV(string v)
        {
            return v.intOf(); 
        }

        /// <summary>
        /// double.TryParse without a format provider uses the current culture, so "1,5" and "1.5"
        /// can parse differently by locale; failures give 0.
        /// </summary>
        protected double DoubleV(string str)
        {
            if (str.empty()) return 0;

            double d;

            return double.TryParse(str.Trim(), out d) ? d : 0;
        }
    }
}
