/*
 * Maps enum values to their Display descriptions, parses strings into enums, and converts values
 * through compiled conversion delegates cached per source type, which EnumArray uses to turn an
 * enum key into an array index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace TORDAFEN.NET.Extensions
{
	public static class EnumExtensions
	{
		public static string GetDescriptionFromEnumValue(this Enum value)
		{
			// The value's name locates its field, so the Display attribute on that member is read;
			// an attribute without a Description gives null, not the name.
			DisplayAttribute attribute = value.GetType().GetField(value.ToString())
				.GetCustomAttributes(typeof(DisplayAttribute), false).SingleOrDefault() as DisplayAttribute;
			return attribute == null ? value.ToString() : attribute.Description;
		}
		public static IEnumerable<T> GetValues<T>()
		{
			return Enum.GetValues(typeof(T)).Cast<T>();
		}
		public static T ToEnum<T>(this string value)
		{
			// IsDefined matches member names exactly, so a differently cased name or a numeric
			// string returns default(T).
			if (!Enum.IsDefined(typeof(T), value))
				return default(T);
			return (T)Enum.Parse(typeof(T), value, true);
		}
		public static T ToEnum<T>(this string value, T defaultValue)
		{
			if (!Enum.IsDefined(typeof(T), value))
				return defaultValue;
			return (T)Enum.Parse(typeof(T), value, true);
		}
	}
	internal class EnumArray<TEnum, TValue>
	{
		TValue[] data;

		public EnumArray(int count)
		{
			this.data = new TValue[count];
		}

		public TValue this[TEnum key] {
			get { return data[ConvertToIndex(key)]; }
			set { data[ConvertToIndex(key)] = value; }
		}

		int ConvertToIndex(TEnum key)
		{
			return CastTo<int>.From(key);
		}
	}
	public static class CastTo<T>
	{
	    static class Cache<S>
	    {
	        /// <summary>
	        /// Built once per source type S as a checked conversion, so an out-of-range value
	        /// throws OverflowException rather than wrapping.
	        /// </summary>
	        public static readonly Func<S, T> caster = Get();
	
	        static Func<S, T> Get()
	        {
	            var p = System.Linq.Expressions.Expression.Parameter(typeof(S), "s");
	            var c = System.Linq.Expressions.Expression.ConvertChecked(p, typeof(T));
	            return System.Linq.Expressions.Expression.Lambda<Func<S, T>>(c, p).Compile();
	        }
	    }
	
	    public static T From<S>(S s)
	    {
	        return Cache<S>.caster(s);
	    }
	}
}
