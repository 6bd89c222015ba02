/*
 * Wraps another YAML node deserializer and checks each object it produces against that object's
 * data-annotation attributes. A node that deserializes but breaks those rules therefore stops
 * deserialization with an exception.
 */
using System;
using System.ComponentModel.DataAnnotations;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig
{
   internal class ValidatingNodeDeserializer : INodeDeserializer
   {
      private readonly INodeDeserializer _nodeDeserializer;

      public ValidatingNodeDeserializer(INodeDeserializer nodeDeserializer)
      {
         _nodeDeserializer = nodeDeserializer;
      }

      public bool Deserialize(YamlDotNet.Core.IParser reader, Type expectedType, Func<YamlDotNet.Core.IParser, Type, object?> nestedObjectDeserializer, out object? value)
      {
         var success = _nodeDeserializer.Deserialize(reader, expectedType, nestedObjectDeserializer, out value);

         // False tells YamlDotNet to try the next deserializer in its chain, and nothing is
         // validated.
         if (!success)
         {
            return false;
         }

         var context = new ValidationContext(value!, serviceProvider: null, items: null);
         var valid = true;

         // ValidateObject throws ValidationException on the first failing rule instead of
         // returning a result; validateAllProperties extends the check beyond Required attributes.
         Validator.ValidateObject(value!, context, validateAllProperties: true);

         return valid;
      }
   }
}
