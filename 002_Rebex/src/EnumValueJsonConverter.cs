/*
 * Serializes IPAddress values as JSON strings in their ToString form and parses them back with
 * IPAddress.TryParse; JSON null reads as null and a null value writes a JSON null.
 */
using System;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

public class EnumValueJsonConverter : JsonConverter<IPAddress>
{
	/// <summary>
	/// Matches only the exact IPAddress type, not derived types.
	/// </summary>
	public override bool CanConvert(Type objectType) => objectType == typeof(IPAddress);

	public override IPAddress Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		string str = reader.GetString();
		if (str == null)
			return null;
		// A string that TryParse rejects raises ArgumentException quoting the text.
		if (!IPAddress.TryParse(str, out var ip))
			throw new ArgumentException($"Unable to parse IP address '{str}'.");
		return ip;
	}

	public override void Write(
		Utf8JsonWriter writer,
		IPAddress value,
		JsonSerializerOptions options)
	{
		if (value == null)
			writer.WriteNullValue();
		else
			writer.WriteStringValue(value.ToString());
	}
}
