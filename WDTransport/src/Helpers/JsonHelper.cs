/*
 * Deserialises JSON text into an object of a given type using DataContractJsonSerializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WDTransport.Helpers
{
    public static class JsonHelper
    {
        public static T Deserialize<T>(string json)
        {
            return (T)Deserialize(json, typeof(T));
        }

        public static object Deserialize(string json, Type type)
        {
            // The serializer reads from a stream, so the text is first encoded as UTF-8 bytes.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new DataContractJsonSerializer(type).ReadObject(stream);
            }
        }
    }
}
