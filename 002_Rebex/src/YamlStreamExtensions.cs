using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Serilog;

using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization.NodeDeserializers;
using YamlDotNet.Serialization.Utilities;

/// <summary>
/// Wraps an <see cref="ObjectNodeDeserializer"/> and provides support for specialized deserialization.
/// </summary>
/// <typeparam name="T">The type of the deserialized settings.</typeparam>
internal class OverridableObjectDeserializer<T> : INodeDeserializer
{
    /// <summary>
    /// The object factory encapsulated in the wrapped deserializer.
    /// </summary>
    private readonly IObjectFactory _objectFactory;

    /// <summary>
    /// The type inspector encapsulated in the wrapped deserializer.
    /// </summary>
    private readonly ITypeInspector _typeInspector;

    /// <summary>
    /// The ignore unmatched flag encapsulated in the wrapped deserializer.
    /// </summary>
    private readonly bool _ignoreUnmatched;

    /// <summary>
    /// Overrides for non-default deserialization.
    /// </summary>
    private readonly OverrideHandler<T> _override;

    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="deserializer">The object deserializer to take the default deserialization.</param>
    /// <param name="override">An associated handler for non-default deserialization.</param>
    public OverridableObjectDeserializer(ObjectNodeDeserializer deserializer, OverrideHandler<T> @override = null)
    {
        // get value that is likely to have a default value
        _objectFactory = ValueOf<IObjectFactory>("objectFactory", deserializer);

        // get value that is likely to have a default value
        _typeInspector = ValueOf<ITypeInspector>("typeDescriptor", deserializer);

        // get value that is likely to have a default value
        _ignoreUnmatched = ValueOf<bool>("ignoreUnmatched", deserializer);

        // override
        _override = @override;
    }

    /// <summary>
    /// Deserializes an object using default deserialization and / or <see cref="_override"/> on every property.
    /// </summary>
    public bool Deserialize(IParser parser, Type expectedType, Func<IParser, Type, object> nestedObjectDeserializer, out object value)
    {
        // if there is no mapping start -> defer to default deserializer
        if (!parser.TryConsume<MappingStart>(out _))
        {
            // null
            value = null;

            // nothing was deserialized
            return false;
        }

        // create an object
        value = _objectFactory.Create(expectedType);

        // while there is no mapping end event
        while (!parser.Accept<MappingEnd>(out _))
        {
            // the associated property descriptor
            IPropertyDescriptor descriptor;

            // take the key from the parser
            var propertyName = parser.Consume<Scalar>();

            // if there is no override, or the override is not taking responsibility for this property
            if (_override == null || !_override.Override(value, propertyName.Value, parser, nestedObjectDeserializer))
                // find the associated property descriptor
                descriptor = _typeInspector.GetProperty(expectedType, null, propertyName.Value, _ignoreUnmatched);
            else
                // overridden -> skip processing for this property
                continue;

            // if descriptor is null, ignore the node
            if (descriptor == null)
            {
                // skip the node
                parser.SkipThisAndNestedEvents();
            }
            else
            {
                // When the override returns true, it must itself consume the value events of that
                // key. Otherwise the parser reads the value as the next key and falls out of step.
                object propertyValue;
                IValuePromise valuePromise;
                bool delayedProperty;

                // take property value from the parser
                propertyValue = nestedObjectDeserializer(parser, descriptor.Type);

                // if the value is already available
                if (!((valuePromise = propertyValue as IValuePromise) != null && (delayedProperty = true)))
                    // take the default conversion
                    descriptor.Write(value, TypeConverter.ChangeType(propertyValue, descriptor.Type));
                else
                {
                    // keep the instance, so it gets the value after all
                    var instance = value;

                    // A value promise is resolved later, e.g. for a YAML alias whose anchor has
                    // not been read yet. The closure captures this object and descriptor, so the
                    // value is written into the right instance when it arrives.
                    valuePromise.ValueAvailable +=
                        v => descriptor.Write(instance, TypeConverter.ChangeType(v, descriptor.Type));
                }
            }
        }

        // consume the mapping end event now that the object was created
        parser.Consume<MappingEnd>();

        // an object has been created and returned
        return true;
    }

    /// <summary>
    /// This reads private fields of ObjectNodeDeserializer by name. If a YamlDotNet version renames
    /// one of them, GetField returns null and construction throws NullReferenceException. A bool
    /// field is unboxed by the cast.
    /// </summary>
    private static V ValueOf<V>(string name, ObjectNodeDeserializer deserializer)
        => (V)typeof(ObjectNodeDeserializer)
                         .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
                         .GetValue(deserializer);
}

/// <summary>
/// Base class for overriding the deserialization of specific properties.
/// </summary>
internal abstract class OverrideHandler<T>
{
    /// <summary>
    /// Attempts to deserialize the given property or indicates that this instance does not refer
    /// to the given property.
    /// </summary>
    /// <param name="obj">The object instance on which to apply the property.</param>
    /// <param name="name">The name of the property to set.</param>
    /// <param name="parser">Contains the raw data of the property.</param>
    /// <param name="nestedObjectDeserializer">The deserializer to obtain a property-associated by its type.</param>
    /// <returns>Whether this instance acts on the property.</returns>
    public abstract bool Override(object obj, string name, IParser parser, Func<IParser, Type, object> nestedObjectDeserializer);

    /// <summary>
    /// Is called at the end of the overall deserialization. Can be used to apply global adjustments to the deserialized value.
    /// </summary>
    /// <param name="settings">The setting which were deserialized.</param>
    public void Broadcast(T settings)
    {
        // Adjustments run in the order they were subscribed, once per Broadcast call.
        foreach (var member in _members)
            member(settings);
    }

    /// <summary>
    /// Adds additional adjustments to be made.
    /// </summary>
    /// <param name="member">An additional global property adjustment.</param>
    protected void Subscribe(Action<T> member)
    {
        // Subscriptions are never removed, so every adjustment added here runs on each later
        // Broadcast.
        _members.Add(member);
    }

    /// <summary>
    /// Prints a deprecation warning.
    /// </summary>
    /// <param name="key">The deprecated key.</param>
    /// <param name="successorKey">The successor that should be used.</param>
    /// <param name="version">The version since when the <paramref name="key"/> is deprecated.</param>
    protected void WarnDeprecatedKey(string key, string successorKey, string version)
    {
        // The ":L" format writes the version as a literal string, without quotes.
        Log.Warning("Configuration key {Key} is deprecated since version {Version:L} and will be removed in future versions. Please use {NewKey} instead.", key, version, successorKey);
    }

    /// <summary>
    /// Helper method to deserialize a nested value of the given type.
    /// </summary>
    /// <typeparam name="V">The type to deserialize into.</typeparam>
    /// <param name="parser">Contains the raw data.</param>
    /// <param name="nestedObjectDeserializer">The deserializer to obtain a property-associated by its type.</param>
    /// <returns>The value deserialized from the raw data.</returns>
    protected V ReadNested<V> (IParser parser, Func<IParser, Type, object> nestedObjectDeserializer)
    {
        // The cast throws InvalidCastException if the nested deserializer returns a different
        // type. A null result is allowed only for reference or nullable types V.
        return (V)nestedObjectDeserializer(parser, typeof(V));
    }

    /// <summary>
    /// Storage of all adjustments.
    /// </summary>
    private readonly IList<Action<T>> _members = new List<Action<T>>();
}
