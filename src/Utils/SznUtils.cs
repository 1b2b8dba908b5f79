/*
 * Binary serialization to and from byte arrays with BinaryFormatter. Serialize asserts that the
 * object's type is marked serializable. Deserialize binds every stored type to the assembly
 * running this code, so data written under another assembly name or version can still resolve.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TORDAFEN.NET.Utils {

    /// <summary>
    /// Serializerのutil
    /// https://social.msdn.microsoft.com/Forums/vstudio/en-US/74c47810-1293-4f9d-b369-302ab111fec5/deserialize-changed-object-structure-failed?forum=csharpgeneral
    /// </summary>
    public class SznUtils {
        public static bool CanSerialize(object obj) {
            // Type.IsSerializable is already true for types marked [Serializable]; obj must not be
            // null.
            return obj.GetType().IsSerializable || System.Attribute.IsDefined(obj.GetType(), typeof(System.SerializableAttribute));
        }

        public static byte[] Serialize(object obj) {
            bool b = SznUtils.CanSerialize(obj);
            Assert.IsTrue(b, "{0} need [Serializable] attribute", obj);

            using (MemoryStream _mem = new MemoryStream()) {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(_mem, obj);
                // ToArray copies the written bytes out before the using block disposes the stream.
                return _mem.ToArray();
            }
        }


        /// <summary>
        /// アセンブリのバージョン違いを無視してデシリアライズする
        /// </summary>
        /// <param name="bs"></param>
        /// <returns></returns>
        public static object Deserialize(byte[] bs) {
            using (MemoryStream ms = new MemoryStream(bs)) {
                BinaryFormatter formatter = new BinaryFormatter();
                //assembly の名称等が違う場合の対応
                formatter.Binder = new AllowAllAssemblyVersionsDeserializationBinder();
                return formatter.Deserialize(ms);
            }
        }
        private sealed class AllowAllAssemblyVersionsDeserializationBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                Type typeToDeserialize = null;

                // GetExecutingAssembly is the assembly containing SznUtils, so a stored type
                // resolves only if typeName is found there; Type.GetType returns null when nothing
                // matches.
                string currentAssembly = Assembly.GetExecutingAssembly().FullName;

                // In this case we are always using the current assembly
                assemblyName = currentAssembly;

                // Get the type using the typeName and assemblyName
                typeToDeserialize = Type.GetType(string.Format("{0}, {1}",
                    typeName, assemblyName));

                return typeToDeserialize;
            }
        }
    }
}
