using System;
using System.IO;
using Newtonsoft.Json;

namespace Common.DbPropertyLayer
{
    /// <summary>Writes a stream as the base64 of its bytes and reads it back, so that an e-mail's attachments go
    /// through a background job's serialized arguments.</summary>
    public class StreamJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Stream).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var stream = (Stream)value;
            var copy = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(copy);
            stream.Position = 0;
            writer.WriteValue(Convert.ToBase64String(copy.ToArray()));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.Value == null ? null : new MemoryStream(Convert.FromBase64String((string)reader.Value));
        }
    }
}
