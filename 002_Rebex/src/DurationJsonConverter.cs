/*
 * Serializes IPAddressRange values as JSON strings, parsing with TryParse on read and writing
 * ToString output, so round-tripping relies on TryParse accepting what ToString produces; JSON
 * null maps to null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using NetTools;

public class DurationJsonConverter : JsonConverter<IPAddressRange>
{
	public override IPAddressRange Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		string str = reader.GetString();
		if (str == null)
			return null;
		// Unparseable text ends deserialization with a JsonException naming the text.
		if (!IPAddressRange.TryParse(str, out var ip))
			throw new JsonException($"Unable to parse IP address range '{str}'.");
		return ip;
	}

	public override void Write(
		Utf8JsonWriter writer,
		IPAddressRange value,
		JsonSerializerOptions options)
	{
		if (value == null)
			writer.WriteNullValue();
		else
			writer.WriteStringValue(value.ToString());
	}
}
