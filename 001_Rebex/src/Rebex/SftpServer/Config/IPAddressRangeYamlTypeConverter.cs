/*
 * Lets YamlDotNet read and write NetTools.IPAddressRange values as single scalar strings. Reading
 * consumes one scalar and parses it, and writing emits the range's ToString text.
 */
using System;
using System.Reflection;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
	internal class IPAddressRangeYamlTypeConverter : IYamlTypeConverter
	{
		public bool Accepts(Type type)
		{
			return typeof(NetTools.IPAddressRange).GetTypeInfo().IsAssignableFrom(type);
		}

		public object ReadYaml(IParser parser, Type type)
		{
			var scalar = parser.Consume<Scalar>();
			var value = NetTools.IPAddressRange.Parse(scalar.Value);
			return value;
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			var ipAddressRange = (NetTools.IPAddressRange)value;
			var s = ipAddressRange.ToString();
			emitter.Emit(new Scalar(s));
			return;
		}

	}
}
