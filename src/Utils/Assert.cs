/*
 * Runtime checks that throw AssertException, an ArgumentException, when a condition fails; every
 * public method funnels into ReadableError. Unlike Debug.Assert, these checks also run in release
 * builds.
 */
using TORDAFEN.NET.LINQ;
using System;

namespace TORDAFEN.NET.Utils
{
    /// <summary>
    /// 디버그 정보를 표현한다.
    /// <para/>SYNTAX
    /// Assert.Fail("Expected:<{0}> but was:<{1}>", expected, actual);
    /// <para/>CONDITION
    /// -1. expected.Equals(actual)
    /// Assert.IsTrue(expected.Equals(actual), "Expected:<{0}> but was:<{1}>", expected, actual);
    /// -2. file.Length > 0
    /// Assert.IsTrue(file.Length > 0, "File {0} Length > 0", fileName);
    /// </summary>
    [Serializable]
    public static class Assert
    {
        private static void ReadableError(string format, params object[] args)
        {
            // Without args the message is used as given, so text containing braces, such as
            // "{0}'s", stays literal instead of being formatted.
            if (args.empty()) throw new AssertException(format);
            else throw new AssertException(format.format(args));
        }

        public static void AreEqual(object objA, object objB, string format, params object[] args)
        {
            // objA is dereferenced, so a null objA throws NullReferenceException rather than
            // AssertException.
            IsTrue(objA.Equals(objB), format, args);
        }

        public static void AreNotEqual(object objA, object objB, string format, params object[] args)
        {
            IsFalse(objA.Equals(objB), format, args);
        }

        public static void NotNull(object obj, string format, params object[] args)
        {
            if (obj == null) ReadableError(format, args);
        }

        public static void IsNull(object obj, string format, params object[] args)
        {
            if (obj != null) ReadableError(format, args);
        }

        public static void IsFalse(bool expression, string format, params object[] args)
        {
            if (expression) ReadableError(format, args);
        }

        public static void IsTrue(bool expression, string format, params object[] args)
        {
            if (!expression) ReadableError(format, args);
        }

        public static void Fail(string format, params object[] args)
        {
            ReadableError(format, args);
        }
    }

    /// <summary>
    /// Deriving from ArgumentException lets handlers that catch ArgumentException also catch failed
    /// assertions.
    /// </summary>
    public class AssertException : ArgumentException
    {
        public AssertException()
            : base()
        {
        }

        public AssertException(string message)
            : base(message)
        {
        }
    }
}
