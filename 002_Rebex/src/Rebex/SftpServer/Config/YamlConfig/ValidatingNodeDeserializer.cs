using System;
using System.ComponentModel.DataAnnotations;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
    /// <summary>
    /// Wraps a YAML node deserializer and after node is
    /// deserialized, validates the results and throws an exception
    /// if validation is not successful
    /// </summary>
    internal class ValidatingNodeDeserializer : INodeDeserializer
    {
        private readonly INodeDeserializer _nodeDeserializer;

        public ValidatingNodeDeserializer(INodeDeserializer nodeDeserializer)
        {
            _nodeDeserializer = nodeDeserializer;
        }

        public bool Deserialize(IParser reader, Type expectedType, Func<IParser, Type, object> nestedObjectDeserializer,
            out object value)
        {
            // Only a node the inner deserializer actually produced is validated; when it returns
            // false, value is not checked and the next deserializer in the chain gets the node.
            var deserialized = _nodeDeserializer.Deserialize(reader, expectedType, nestedObjectDeserializer, out value);

            if (deserialized)
            {
                var validationContext = new ValidationContext(value, null, null);
                // The true argument validates all properties, not just Required ones; a failure
                // throws ValidationException and aborts the whole load.
                Validator.ValidateObject(value, validationContext, true);
            }

            return deserialized;
        }
    }
}
