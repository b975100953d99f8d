/*
 * Converts enum members to and from JSON strings using each member's JsonPropertyNameAttribute,
 * found by reflecting over T's public static fields.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

public class JsonPropertyNameEnumConverter<T> : JsonConverter<T> where T : Enum
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.GetString();
        foreach (var field in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            if (field.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name == value)
            {
                return (T?)field.GetValue(null);
            }
        }
        // Reached when no attribute name equals the string, so an unknown value fails
        // deserialization instead of falling back to a default member.
        throw new JsonException($"Unknown value '{value}' for enum '{typeof(T).Name}'");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        var jsonPropertyName = typeof(T).GetField(value.ToString())?.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (jsonPropertyName != null)
        {
            writer.WriteStringValue(jsonPropertyName.Name);
        }
        else
        {
            // Members without the attribute are written by name, and an undefined value such as
            // (T)5 finds no field and is written as "5".
            writer.WriteStringValue(value.ToString());
        }
    }
}
