/*
 * Typed System.Text.Json serialization with the serializer's default options.
 */
using System.Text.Json;

namespace MileTia.Common.Utilities;

public static class JsonUtility<T>
{
    public static string Serialize(T value)
    {
        return JsonSerializer.Serialize(value);
    }

    public static T? Deserialize(string json)
    {
        return JsonSerializer.Deserialize<T>(json);
    }
}
