/*
 * Serializes Regex values as JSON strings holding the pattern: Read compiles the string with
 * default options, Write emits the pattern text, and JSON null maps to null both ways.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public class DateJsonConverter : JsonConverter<Regex>
{
	public override Regex Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		string str = reader.GetString();
		if (str == null)
			return null;

		try
		{
			// Any constructor failure, such as an unbalanced group, becomes a JsonException
			// quoting the text.
			return new Regex(str);
		}
		catch
		{
			throw new JsonException($"Unable to convert '{str}' to a regular expression.");
		}
	}

	public override void Write(
		Utf8JsonWriter writer,
		Regex value,
		JsonSerializerOptions options)
	{
		if (value == null)
			writer.WriteNullValue();
		else
			writer.WriteStringValue(value.ToString());
	}
}
