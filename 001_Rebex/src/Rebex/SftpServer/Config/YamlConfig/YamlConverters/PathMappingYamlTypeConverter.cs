/*
 * Converts a PathMapping to and from one YAML scalar of the form virtual|physical|rights, so
 * reading and writing share the same pipe-separated layout.
 */
using System;
using Rebex.IO;
using Rebex.SftpServer.Config.RuntimeConfig;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig.YamlConverters
{
	/// <summary>
	/// Serializes/deserializes <see cref="PathMapping"/> to/from string.
	/// It uses YamlDotNet library. Is used to read paths/mappings section of yaml configuration file.
	/// </summary>
	internal class PathMappingYamlTypeConverter : IYamlTypeConverter
	{
		/// <inheritdoc />
		public bool Accepts(Type type)
		{
			return type == typeof(PathMapping);
		}

		public object ReadYaml(IParser parser, Type type)
		{
			var scalar = parser.Consume<Scalar>();
			var tokens = scalar.Value.Split('|');
			// The tokens are the virtual path, the physical path and then the access rights. The
			// All passed here is replaced by the parsed rights, or by the enum's default when
			// parsing yields null.
			var pathMapping = new PathMapping(tokens[0], tokens[1], FileAccessRights.All)
			{
				FileAccess = PathMapping.ToFileAccessRights(tokens[2]).GetValueOrDefault()
			};
			return pathMapping;
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			var pathMapping = (PathMapping)value;
			if (value == null)
			{
				// A null mapping is written as a null scalar rather than a pipe string.
				emitter.Emit(new Scalar(null));
				return;
			}

			var writtenValue = $"{pathMapping.VirtualPath}|{pathMapping.PhysicalPath}|{PathMapping.SerializeFileAccessRights(pathMapping.FileAccess)}";
			emitter.Emit(new Scalar(writtenValue));
		}
	}
}
