using System;
using System.Reflection;
using NetTools;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig.YamlConverters
{
	/// <summary>
	/// Serializes/deserializes <see cref="IPAddressRange"/> to/from string.
	/// It uses YamlDotNet library. Is used to read bindings section of yaml configuration file.
	/// </summary>
	internal class IPAddressRangeYamlTypeConverter : IYamlTypeConverter
	{
		/// <inheritdoc />
		public bool Accepts(Type type)
		{
			return typeof(IPAddressRange).GetTypeInfo().IsAssignableFrom(type);
		}

		/// <inheritdoc />
		public object ReadYaml(IParser parser, Type type)
		{
			var scalar = parser.Consume<Scalar>();
			return IPAddressRange.Parse(scalar.Value);
		}

		/// <inheritdoc />
		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			// ToString gives the textual range form that Parse on line 30 reads back.
			var stringValue = ((IPAddressRange)value).ToString();
			emitter.Emit(new Scalar(stringValue));
		}
	}
}
