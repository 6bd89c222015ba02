/*
 * System.Text.Json converter that writes System.Version values as JSON strings using
 * Version.ToString and reads them back with Version.TryParse, so a value such as 1.2.3
 * round-trips.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public class VersionJsonConverter : JsonConverter<Version>
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(Version);
    }

    public override Version Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives a null Version. Text that TryParse rejects, such as "1.x", throws an
        // ArgumentException that quotes the text.
        var text = reader.GetString();
        if (text == null)
            return null;

        if (!Version.TryParse(text, out var version))
            throw new ArgumentException($"Unable to parse version '{text}'.");

        return version;
    }

    public override void Write(Utf8JsonWriter writer, Version value, JsonSerializerOptions options)
    {
        // A null Version is written as JSON null, which matches how Read handles null.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value.ToString());
    }
}
