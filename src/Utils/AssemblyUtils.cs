/*
 * Reflection and embedded-resource helpers. They read or copy manifest resources, read an
 * assembly's version, description and file time, check whether a member is public, dump an
 * object's public properties as text, and diff two objects of one type. ToString and
 * ToNewLineString both go through MakeToString, which filters names with SkipProperty; GetChgdProp
 * reads every instance property through GetProps. Lookups guarded by Assert throw AssertException
 * when a member is missing instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;

namespace TORDAFEN.NET.Utils
{
    public class AssemblyUtils
    {
        /// <summary>
        /// Blocks outside construction; FlowareVersion still creates an instance so that
        /// GetDescription can reach this library's own assembly.
        /// </summary>
        private AssemblyUtils() { }
        const string NULL = "null";
        /// <summary>
        /// Lets the visibility checks find a member whatever its access level and whether or not it
        /// is static.
        /// </summary>
        const BindingFlags ALL_MEMBERS = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        [Obsolete("Use EmbedResRead")]
        public static string ReadEmbedded(Assembly assm, string resName, Encoding e)
        {
            return EmbedResRead(assm, resName, e);
        }

        public static string EmbedResRead(Assembly assm, string resName, Encoding e)
        {
            // resName must be the full manifest name; an unknown name yields a null stream, and
            // stream.Length then throws.
            using (Stream stream = assm.GetManifestResourceStream(resName))
            {
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, buf.Length);
                return buf.stringOf(e);
            }
        }

        public static void EmbedResCopy(Assembly assm, string resName, string topath)
        {
            using (Stream sm = assm.GetManifestResourceStream(resName))
            using (Stream fs = new FileStream(topath, FileMode.Create, FileAccess.Write))
                sm.CopyTo(fs);
        }

        public static DateTime BuildDate(Assembly assm)
        {
            // This is the file's last write time on disk, so copying or touching the file changes
            // the result.
            return new FileInfo(assm.Location).LastWriteTime;
        }

        public static DateTime BuildDate(Type T)
        {
            return BuildDate(Assembly.GetAssembly(T));
        }

        public static bool IsNullableType(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
        }

        public static bool IsPublicProperty(Type type, string propName)
        {
            var propInfo = type.GetProperty(propName, ALL_MEMBERS);
            Assert.NotNull(propInfo, "{0}'s {1} not exist property", type, propName);
            // GetAccessors(false) returns only public accessors, so a property with a public
            // getter and a private setter counts as public.
            return propInfo.GetAccessors(false).Length > 0;
        }

        public static bool IsPublicMethod(Type type, string methodName)
        {
            // GetMethod throws AmbiguousMatchException when methodName has overloads.
            var methodInfo = type.GetMethod(methodName, ALL_MEMBERS);
            Assert.NotNull(methodInfo, "{0}'s {1} not exist method", type, methodName);
            return methodInfo.IsPublic;
        }

        /// <summary>
        /// Returns the AssemblyDescription text of this library, not a version number.
        /// </summary>
        public static string FlowareVersion { get { return GetDescription(new AssemblyUtils()); } }
        /// <summary>
        /// Gets calling-assembly version
        /// </summary>
        public static string GetVersion()
        {
            // GetCallingAssembly names the assembly whose code called GetVersion, not this
            // library.
            return Assembly.GetCallingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Gets the given object-assembly version
        /// </summary>
        public static string GetVersion(object o)
        {
            return Assembly.GetAssembly(o.GetType()).GetName().Version.ToString();
        }

        /// <summary>
        /// Gets the given object's assembly description from AssemblyInfo.cs [AssemblyDescription()]
        /// </summary>
        public static string GetDescription(object o)
        {
            Assembly assm = Assembly.GetAssembly(o.GetType());
            // Requires the assembly to carry an AssemblyDescription attribute; without one the
            // cast yields null and reading Description throws.
            return ((AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(assm, typeof(AssemblyDescriptionAttribute))).Description;
        }

        /// <summary>
        /// Sr. Reflector
        /// List up all public properties in the given object
        /// </summary>
        /// <param name="me"></param>
        /// <param name="ignores">Ignore property name like ToString()</param>
        public static string ToString(object me, params string[] ignores)
        {
            return MakeToString(" ", me, ignores);
        }

        /// <summary>
        /// Sr. Reflector
        /// List up all public properties in the given object, NewLine for each property
        /// </summary>
        /// <param name="me"></param>
        /// <param name="ignores">Ignore property name like ToString()</param>
        public static string ToNewLineString(object me, params string[] ignores)
        {
            return MakeToString(Environment.NewLine, me, ignores);
        }

        /// <summary>
        /// Gets the property value of target object,  The property's type should be primitive.
        /// </summary>
        public static object PropValue(object obj, string propName)
        {
            Type type = obj.GetType();
            // Only public properties are found; an unknown name leaves propInfo null and the next
            // line throws.
            var propInfo = type.GetProperty(propName);
            return propInfo.GetValue(obj, null);
        }

        /// <summary>
        /// Gets all public properties information from the given type(ignore static property)
        /// </summary>
        public static PropertyInfo[] GetPropsPublic(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// Gets all(include private property) properties information from the given type(ignore static property)
        /// </summary>
        public static PropertyInfo[] GetProps(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Find properties the changed after clone
        /// </summary>
        public static Dictionary<string, object> GetChgdProp(object src, object dest)
        {
            Type type1 = src.GetType();
            Type type2 = dest.GetType();
            // Types must match exactly, so comparing a derived instance with a base instance fails
            // the assertion.
            Assert.AreEqual(type1, type2, "Source and dest type is diff");

            Dictionary<string, object> dict = new Dictionary<string, object>();
            var props = GetProps(type1);
            foreach (PropertyInfo prop in props)
            {
                object v1 = prop.GetValue(src, null);
                // The source value's runtime type decides whether the property is compared,
                // falling back to the declared type when the value is null. An int? holding 5 is
                // compared as int, while a null int? is skipped because Nullable<int> is not
                // primitive; decimal, enum and object properties are skipped too.
                Type vType = v1 == null ? prop.PropertyType : v1.GetType();
                bool applied = vType.IsPrimitive || vType == typeof(string) || vType == typeof(DateTime);
                if (!applied)
                    continue;
                
                object v2 = prop.GetValue(dest, null);
                // Each differing property is recorded with the dest value. Src null with dest "x"
                // records "x"; src 3 with dest 4 records 4; src "a" with dest null records null.
                if (v1 == null)
                {
                    if (v2 == null)
                        continue;
                    dict.Add(prop.Name, v2);
                }
                else
                {
                    if (v1.Equals(v2))
                        continue;
                    dict.Add(prop.Name, v2);
                }
            }
            return dict;
        }

        /// <summary>
        /// Gets the constructor's type name of object
        /// </summary>
        public static string GetClsName(object obj)
        {
            return obj.GetType().Name;
        }

        public static string GetClsFullName(object obj)
        {
            // TypeDescriptor gives the namespace-qualified class name, where GetClsName gives the
            // short name.
            return TypeDescriptor.GetClassName(obj);
        }

        /// <summary>
        /// Makes the object it's public values to string
        /// </summary>
        /// <param name="separation">Separator written after each property</param>
        /// <param name="me">Target Object</param>
        /// <param name="ignores">Ignore Property names. A leading or trailing * matches the end or the start of a name</param>
        private static string MakeToString(string separation, object me, params string[] ignores)
        {
            // Output is the class name, then one Name=value entry per readable public instance
            // property, each followed by separation, so it ends with a separator. For example,
            // class P with Name "a" and a three-item list Tags gives "P Name=a Tags=3 ".
            Type type = me.GetType();
            StringBuilder sb = new StringBuilder(256);
            sb.format("{0}{1}",
                AssemblyUtils.GetClsName(me),
                separation
                );
            var propInfos = GetPropsPublic(type);
            foreach (PropertyInfo propInfo in propInfos)
            {
                if (!propInfo.CanRead)
                    continue;

                // Indexers show up as a property named Item that needs index arguments, so they
                // are skipped; a plain property named Item is still printed.
                if (propInfo.Name.Equals("Item"))
                {
                    if (propInfo.GetIndexParameters().Length != 0)
                        continue;
                }

                bool skip = SkipProperty(propInfo.Name, ignores);
                if (skip)
                    continue;

                object obj = propInfo.GetValue(me, null);
                if (obj == null) obj = NULL;
                else
                {
                    // Dates print as yyMMdd HHmmss.fff, collections as their Count, and strings
                    // over 1024 characters as their length.
                    if (obj is DateTime) { obj = ((DateTime)obj).ToString("yyMMdd HHmmss.fff"); }
                    else if (obj is System.Collections.ICollection) { obj = (obj as System.Collections.ICollection).Count; }
                    else if (obj is string) { string str = obj as string; int len = str.Length; if (len > 1024) obj = len; }
                }
                sb.format("{0}={1}{2}", propInfo.Name, obj, separation);
            }
            return sb.ToString();
        }

        internal static bool SkipProperty(string propName, string[] ignores)
        {
            // "*Id" skips names ending in Id and "Tmp*" skips names starting with Tmp; anything
            // else must match exactly, case included. A bare "*" skips every property, since every
            // name ends with the empty string.
            foreach (string ignore in ignores)
            {
                if (ignore.StartsWith("*")
                    && propName.EndsWith(ignore.Substring(1)))
                    return true;

                if (ignore.EndsWith("*")
                    && propName.StartsWith(ignore.Substring(0, ignore.Length - 1)))
                    return true;

                if (propName.Equals(ignore))
                    return true;
            }
            return false;
        }

        public static string GetConstName(Type type, object v)
        {
            foreach (var field in type.GetFields())
            {
                // IsLiteral without IsInitOnly selects const fields, and GetFields() sees only
                // public ones.
                if (field.IsLiteral && !field.IsInitOnly)
                    if (field.GetRawConstantValue().Equals(v))
                        return field.Name;
            }
            return string.Empty;
        }

        public static object Invoke(object target, string methodName, params object[] args)
        {
            Type classType = target.GetType();
            // Only public methods are found, and overloads cause AmbiguousMatchException.
            // Exceptions thrown by the invoked method arrive wrapped in TargetInvocationException.
            MethodInfo method = classType.GetMethod(methodName);
            Assert.NotNull(method, "Not exist method:{0}", methodName);
            return method.Invoke(target, args);
        }
    }
}
