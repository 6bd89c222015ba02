using Rebex.SftpServer.Config.RuntimeConfig;
using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.YamlConfig.YamlConverters
{
    /// <summary>
    /// Serializer and deserializer for <see cref="PathMapping"/> class
    /// </summary>
    internal class PathMappingYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return type == typeof(PathMapping);
        }

        /// <remarks>
        /// This function parses 'paths' collection from 'users' section in configuration yaml
        /// </remarks>
        /// <example>
        /// will iterate over paths from the yaml file, line by line,
        /// and parse the 'virtual-path|physical-path(|rw(-))' value into a PathMapping object.
        /// <code>
        ///    users:
        ///      - user:
        ///        username: 'user'
        ///        paths:
        ///        - '/|C:\sftp\'
        ///        - '/|D:\sftp\|rw'
        ///        - '/|D:\sftp\|rw-'
        ///
        /// </code>
        /// </example>
        public object ReadYaml(IParser parser, Type type)
        {
            var scalar = parser.Consume<Scalar>();

            // Expects 'virtual|physical|rights'; a value with no rights part has only two
            // elements and keeps full access. Extra '|' characters beyond the third are ignored.
            var paths = scalar.Value.Split('|');

            // Unrecognized rights make ToFileAccessRights return null, and GetValueOrDefault then
            // yields the enum's zero value rather than All.
            var pathMapping = new PathMapping(paths[0], paths[1], FileAccessRights.All)
            {
                FileAccess = paths.Length > 2 ? PathMapping.ToFileAccessRights(paths[2]).GetValueOrDefault() : FileAccessRights.All
            };

            return pathMapping;
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            var pathMapping = (PathMapping) value;

            // Null values are written as an empty scalar so the sequence entry remains present.
            if (value == null)
            {
                emitter.Emit(new Scalar(null));
                return;
            }

            // Produces the same three-part form ReadYaml splits, e.g. '/|D:\sftp\|rw'.
            var serializedPath = pathMapping.VirtualPath + "|" + pathMapping.PhysicalPath + "|" + PathMapping.SerializeFileAccessRights(pathMapping.FileAccess);

            emitter.Emit(new Scalar(serializedPath));
        }

    }
}
