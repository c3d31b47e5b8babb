/*
 * System.Text.Json converter for a list that reads either a single object or an array, and
 * writes the list as an array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTia.Common.Utilities;

public class SingleOrArrayConverter<T> : JsonConverter<List<T>>
{
    public override List<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType == JsonTokenType.StartArray
            ? JsonSerializer.Deserialize<List<T>>(ref reader, options)
            : new List<T> { JsonSerializer.Deserialize<T>(ref reader, options)! };
    }

    public override void Write(Utf8JsonWriter writer, List<T> value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}
