/*
 * Lets YamlDotNet read and write IPAddressRange values as single scalars, using Parse when reading
 * and ToString when writing, so a range keeps its string form in the file.
 */
using System;
using System.Reflection;
using NetTools;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
	internal class IPAddressRangeYamlTypeConverter : IYamlTypeConverter
	{
		public bool Accepts(Type type)
		{
			return typeof(IPAddressRange).GetTypeInfo().IsAssignableFrom(type);
		}

		public object ReadYaml(IParser parser, Type type)
		{
			var scalar = parser.Consume<Scalar>();
			return IPAddressRange.Parse(scalar.Value);
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			var addressRange = (IPAddressRange)value;
			var stringValue = addressRange.ToString();
			emitter.Emit(new Scalar(stringValue));
		}
	}
}
