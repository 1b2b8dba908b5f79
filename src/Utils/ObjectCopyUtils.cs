using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace TORDAFEN.NET.Utils {
    /// <summary>
    /// 再帰的にコピーした新しいオブジェクトを返す
    /// </summary>
    /// <remarks>
    /// http://stackoverflow.com/questions/78536/cloning-objects-in-c-sharp
    ///
    /// public class C
    /// {
    /// public int value;
    /// 
    /// public C(int value)
    /// {
    /// this.value = value;
    /// }
    /// }
    /// public class A
    /// {
    /// public readonly C c;
    /// 
    ///    public A(C c)
    ///    {
    ///        this.c = c;
    ///    }
    ///}
    /// 
    /// public static class ObjExtension 
    /// {
    /// public static object Copy(this object o)
    /// {
    /// return  ObjectCopyUtils.SerializableDeepClone(o);
    /// }
    /// }
    ///
    /// C c = new C( 100 );
    /// A a = new A( c );
    /// A aCopy = (A) a.Copy();
    /// Assert.AreEqual( a.c.value , aCopy.c.value );
    /// </remarks>
    public static class ObjectCopyUtils {
        /// <summary>
        /// オブジェクトを再帰的にコピーし、Genericsの型にキャストして返す
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T DeepClone<T>(T obj) {
            if (null == obj)
                throw new ArgumentNullException("Object cannot be null.");

            //DeepCloneはobjectで返すので、明示的にキャストして返す
            return (T)Process(obj, new Dictionary<Object, Object>());
        }

        /// <summary>
        /// 循環参照を考慮しながら再帰的にクローン処理を行う
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="circular"></param>
        /// <returns></returns>
        private static Object Process(Object obj, Dictionary<Object, Object> circular) {
            if (null == obj)
                return null;

            Type type = obj.GetType();

            if (type.IsValueType || type == typeof(string)) {
                // Value types come back as boxed copies, so reference fields inside a struct still
                // point at the original objects. Strings are shared.
                return obj;
            } else if (type.IsArray) {
                // Lookups use the objects' own Equals and GetHashCode, so distinct objects that
                // compare equal share one clone.
                if (circular.ContainsKey(obj))
                    return circular[obj];

                Type elementType = type.GetElementType();
                Array array = obj as Array;
                Array copied = Array.CreateInstance(elementType, array.Length);
                // Registered before the elements are copied, so an array that reaches itself maps
                // back to this copy.
                circular[obj] = copied;

                for (int i = 0; i < array.Length; i++) {
                    object element = array.GetValue(i);
                    object copy = null;

                    if (null != element && circular.ContainsKey(element))
                        copy = circular[element];
                    else
                        copy = Process(element, circular);

                    copied.SetValue(copy, i);
                }

                return Convert.ChangeType(copied, obj.GetType());
            } else if (type.IsClass) {
                if (circular.ContainsKey(obj))
                    return circular[obj];

                // Needs a parameterless constructor, which runs before the fields are overwritten.
                // Fields that are null in the source are skipped, so values the constructor set
                // for them survive.
                Object result = Activator.CreateInstance(obj.GetType());
                circular[obj] = result;


                // Base classes' private fields are only listed on the class that declares them.
                List<FieldInfo> fields = new List<FieldInfo>();
                // DeclaredOnly at each level lists every field once while still reaching private
                // fields of base classes.
                for (Type t = type; t != null; t = t.BaseType)
                    fields.AddRange(t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));

                foreach (FieldInfo field in fields) {
                    
                    Object fieldValue = field.GetValue(obj);
                    if (null == fieldValue) {
                        continue;
                    }

                    Object clonedField = circular.ContainsKey(fieldValue) ?
                    circular[fieldValue] : Process(fieldValue, circular);
                    field.SetValue(result, clonedField);
                }
                return result;
            } else
                throw new ArgumentException("Unknown type");
        }


        /// <summary>
        /// シリアライズを用いてオブジェクトをクローンする
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T SerializableDeepClone<T>(T obj) {
            using (MemoryStream stream = new MemoryStream()) {

                //バイナリフォーマッタで引数をserialize
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, obj);
                // Serialize leaves the stream at its end, so it must be rewound for Deserialize.
                // Every object in the graph needs [Serializable].
                stream.Position = 0;

                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
