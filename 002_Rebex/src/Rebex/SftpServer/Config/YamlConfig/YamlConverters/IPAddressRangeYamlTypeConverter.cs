/*
 * Converts IPAddressRange values to and from a single YAML scalar string, so a range reads and
 * writes as one plain value; reading parses the scalar text, writing emits the range's ToString
 * form.
 */
using NetTools;
using System;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig.YamlConverters
{
    /// <summary>
    /// Serializer and deserializer for <see cref="IPAddressRange"/> class
    /// </summary>
    internal class IPAddressRangeYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            // IsAssignableFrom also accepts types derived from IPAddressRange, not only the exact
            // type.
            return typeof(IPAddressRange).GetTypeInfo().IsAssignableFrom(type);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            // Consume fails if the next event is not a scalar, so a range given as a list or
            // mapping is rejected.
            var scalar = parser.Consume<Scalar>();
            return IPAddressRange.Parse(scalar.Value);
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            var addr = ((IPAddressRange)value).ToString();
            emitter.Emit(new Scalar(addr));
        }
    }
}
