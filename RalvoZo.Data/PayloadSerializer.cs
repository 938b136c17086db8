/*
 * Turns any serializable object into a byte array with BinaryFormatter and back again. The type
 * parameter only fixes the cast on the way back, so Deserialize throws if the bytes hold an
 * incompatible type.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RalvoZo.Data {
    public class PayloadSerializer<T> {
        public static byte[] Serialize(T source){
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bin = new BinaryFormatter();
            bin.Serialize(ms, source);
            byte[] blob = ms.ToArray();
            ms.Close();
            return blob;
        }

        public static T Deserialize(byte[] source){
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bin = new BinaryFormatter();
            ms.Write(source, 0, source.Length);
            ms.Seek(0, SeekOrigin.Begin);
            T o = (T)bin.Deserialize(ms);
            ms.Close();
            return o;
        }
    }
}
