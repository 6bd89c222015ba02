/*
 * Wraps another YamlDotNet node deserializer and runs DataAnnotations validation on each object it
 * produces successfully, so invalid configuration values fail during deserialization.
 */
using System;
using System.ComponentModel.DataAnnotations;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config;

class ValidatingNodeDeserializer : INodeDeserializer
{
    private readonly INodeDeserializer _nodeDeserializer;

    public ValidatingNodeDeserializer(INodeDeserializer nodeDeserializer)
    {
        _nodeDeserializer = nodeDeserializer;
    }

    public bool Deserialize(IParser reader, Type expectedType, Func<IParser, Type, object?> nestedObjectDeserializer, out object? value)
    {
        var success = _nodeDeserializer.Deserialize(reader, expectedType, nestedObjectDeserializer, out value);
        if (success)
        {
            var ctx = new ValidationContext(value, null, null);
            // Passing true checks every property's attributes, not only Required ones; a failure
            // throws ValidationException.
            Validator.ValidateObject(value, ctx, true);
        }

        return success;
    }
}
