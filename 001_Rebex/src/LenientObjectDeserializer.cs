using System;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.Utilities;

// ReSharper disable PossibleMultipleEnumeration

class LenientObjectDeserializer<T> : INodeDeserializer
{
	readonly IObjectFactory objectFactory;
	readonly ITypeInspector typeInspector;
	readonly bool ignoreUnmatched;
	readonly NodeOverrideBase<T> nodeOverride;

	/// <summary>
	///   Creates a new, customized <see cref="INodeDeserializer" />.
	///   Use this deserializer with a YamlDotNet DeserializerBuilder's WithNodeDeserializer method!
	/// </summary>
	/// <param name="deserializer">
	///   The <see cref="ObjectNodeDeserializer" />
	///   from YamlDotNet.
	/// </param>
	/// <param name="nodeOverride">
	///   An object derived from <see cref="NodeOverrideBase{T}" />
	///   to handle specific properties.
	/// </param>
	public LenientObjectDeserializer(ObjectNodeDeserializer deserializer, NodeOverrideBase<T> nodeOverride = null)
	{
		// The settings are copied by reflection from YamlDotNet's own deserializer, so they match
		// how the builder configured it. This depends on those private field names.
		objectFactory = GetPrivateField<IObjectFactory>("objectFactory", ref deserializer);
		typeInspector = GetPrivateField<ITypeInspector>("typeDescriptor", ref deserializer);
		ignoreUnmatched = GetPrivateField<bool>("ignoreUnmatched", ref deserializer);
		this.nodeOverride = nodeOverride;
	}

	/// <summary>
	///   This code is copied from <see cref="YamlDotNet.Serialization.NodeDeserializers.ObjectNodeDeserializer.Deserialize" />.
	///   Changes are marked with comments.
	/// </summary>
	public bool Deserialize(IParser parser, Type expectedType, Func<IParser, Type, object> nestedObjectDeserializer, out object value)
	{
		if (parser.TryConsume<MappingStart>(out _))
		{
			value = objectFactory.Create(expectedType);

			while (!parser.Accept<MappingEnd>(out _))
			{
				var propertyName = parser.Consume<Scalar>();

				// <custom code>
				if (nodeOverride != null && nodeOverride.Override(value, propertyName.Value, parser, nestedObjectDeserializer))
				{
					continue;
				}
				// </custom code>

				var property = typeInspector.GetProperty(expectedType, null, propertyName.Value, ignoreUnmatched);
				if (property == null)
				{
					// Unknown keys reach this point only when ignoreUnmatched is set; otherwise
					// GetProperty throws. The whole value subtree must be skipped to stay aligned
					// on the next key.
					parser.SkipThisAndNestedEvents();
					continue;
				}

				var propertyValue = nestedObjectDeserializer(parser, property.Type);
				if (propertyValue is not IValuePromise valuePromise)
				{
					var convertedValue = TypeConverter.ChangeType(propertyValue, property.Type);
					property.Write(value, convertedValue);
				}
				else
				{
					// The object is captured in a local because an out parameter cannot be used
					// inside a local function.
					var v = value;
					void OnPromiseValueAvailable(object promisedValue)
					{
						property.Write(v, TypeConverter.ChangeType(promisedValue, property.Type));
					}

					// Anchored values that are not yet resolved are written later, when the
					// promise delivers them.
					valuePromise.ValueAvailable += OnPromiseValueAvailable;
				}
			}

			parser.Consume<MappingEnd>();
			return true;
		}

		// Returning false lets the next node deserializer in the chain try non-mapping nodes.
		value = null;
		return false;
	}

	/// <summary>
	///   Helper method for fetching stuff from private fields, using reflection.
	/// </summary>
	static TValue GetPrivateField<TValue>(string fieldName, ref ObjectNodeDeserializer deserializer)
	{
		return (TValue)typeof(ObjectNodeDeserializer).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(deserializer);
	}
}
