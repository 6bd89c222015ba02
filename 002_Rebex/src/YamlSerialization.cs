/*
 * Reads YAML into configuration objects, optionally validates them, and writes objects back to
 * YAML. LoadConfig builds a deserializer whose object-node handling is wrapped by an override
 * handler, then deserializes, falling back to a new T for an empty document. It lets the handler
 * Broadcast its deferred changes and then validates, logging the issues before an invalid result
 * throws. The serializer and deserializer share the same type converters and camelCase naming, so
 * their output can be read back.
 */
using System;
using FluentValidation;
using FluentValidation.Results;
using Rebex.SftpServer.Config.YamlConfig.YamlConverters;
using Serilog;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.NodeDeserializers;

/// <summary>
/// Serializes and deserializes YAML documents
/// </summary>
internal static class YamlSerialization
{
	/// <summary>
	/// Deserializes the given serialized YAML data into an instance of <typeparamref name="T"/>.
	/// </summary>
	public static T LoadConfig<T>(string input, Func<OverrideHandler<T>> nodeOverrideFactory, AbstractValidator<T> validator = null, string source = null)
		where T : new()
	{
		var nodeOverride = nodeOverrideFactory?.Invoke();
		var deserializer = CreateDeserializer(nodeOverride);
		var result = deserializer.Deserialize<T>(input) ?? new T();

		nodeOverride?.Broadcast(result);

		if (validator == null)
			return result;

		var validationResult = validator.Validate(result);
		LogValidationErrors(validationResult, source);

		if (validationResult.IsValid == false)
			throw ExceptionTracker.Register(new ValidationException(validationResult.Errors));

		return result;
	}

	public static void LogValidationErrors(ValidationResult validationResult, string source)
	{
		// Every issue is logged, warnings and info included, even when the result is valid. The :l
		// specifier renders the strings without quotes.
		foreach (var validationError in validationResult.Errors)
		{
			switch (validationError.Severity)
			{
				case Severity.Error:
					Log.Error("Error in {Source:l} for {PropertyName:l}: {Error:l}", source, validationError.PropertyName, validationError.ErrorMessage);
					break;

				case Severity.Warning:
					Log.Warning("Warning in {Source:l} for {PropertyName:l}: {Warning:l}", source, validationError.PropertyName, validationError.ErrorMessage);
					break;

				case Severity.Info:
					Log.Warning("Info for {PropertyName:l} in {Source:l}: {Info:l}", validationError.PropertyName, source, validationError.ErrorMessage);
					break;
			}
		}
	}

	/// <summary>
	/// Serializes the given object into YAML string.
	/// </summary>
	public static string SerializeYaml<T>(T obj)
	{
		var serializer = CreateSerializer();
		var result = serializer.Serialize(obj);

		return result;
	}

	private static IDeserializer CreateDeserializer<T>(OverrideHandler<T> nodeOverride = null)
	{
		// The stock ObjectNodeDeserializer is replaced by a wrapper that holds the original and
		// the override handler. Recognized keys can then be intercepted while the rest are handled
		// normally.
		return new DeserializerBuilder()
			.WithNodeDeserializer(inner => new OverridableObjectDeserializer<T>((ObjectNodeDeserializer) inner, nodeOverride), s => s.InsteadOf<ObjectNodeDeserializer>())
			.WithTypeConverter(new IPAddressRangeYamlTypeConverter())
			.WithTypeConverter(new PathMappingYamlTypeConverter())
			.WithNamingConvention(CamelCaseNamingConvention.Instance)
			.Build();
	}

	private static ISerializer CreateSerializer()
	{
		// OmitNull leaves null properties out of the serialized output.
		return new SerializerBuilder()
			.WithTypeConverter(new IPAddressRangeYamlTypeConverter())
			.WithTypeConverter(new PathMappingYamlTypeConverter())
			.WithNamingConvention(CamelCaseNamingConvention.Instance)
			.ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
			.Build();
	}
}
