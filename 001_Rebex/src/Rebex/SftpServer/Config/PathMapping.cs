/*
 * Holds one mapping from a virtual path to a physical path plus its file access rights, and
 * defines how that mapping is stored. Both path setters trim the value and reject null or
 * whitespace, so every write goes through the same checks. LiteDB stores the fields under short
 * names, and JSON exposes the rights as a plain integer. The rights flags map to single characters
 * through AliasAttribute on the enum fields. The YAML converter uses these characters to pack a
 * mapping into one "virtual|physical|rights" scalar and to unpack it again.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
    public class PathMapping
    {
        public const string RootVirtualPath = "/";
        public const string EmptyPhysicalPath = "empty://";

        private string _virtualPath;
        private string _physicalPath;

        /// <summary>
        /// Unix and MacOSX platforms compare paths case-sensitively and all others ignore case, and
        /// both comparers below are fixed once from this.
        /// </summary>
        private static bool IsPathCaseSensitive
            => Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix;

        public static StringComparer PathComparer { get; } =
            IsPathCaseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase;

        public static StringComparison PathComparison { get; } =
            IsPathCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;

        public PathMapping(string virtualPath, string physicalPath, FileAccessRights far = FileAccessRights.All)
        {
            VirtualPath = virtualPath;
            PhysicalPath = physicalPath;
            FileAccess = far;
        }

        public PathMapping()
        {
        }

        [BsonIgnore]
        public bool IsRootPath => _virtualPath == RootVirtualPath;

        [BsonField("virt")]
        public string VirtualPath
        {
            get => _virtualPath;
            set => _virtualPath = CheckSanitizeVirtualPath(value);
        }

        [BsonField("phys")]
        public string PhysicalPath
        {
            get => _physicalPath;
            set => _physicalPath = CheckSanitizePhysicalPath(value);
        }

        [JsonIgnore]
        [BsonField("fac")]
        public FileAccessRights FileAccess { get; set; } = FileAccessRights.All;

        /// <summary>
        /// JSON carries only this integer form, because FileAccess itself has JsonIgnore.
        /// </summary>
        [JsonPropertyName("fileAccess")]
        [BsonIgnore]
        public int FileAccessNum
        {
            get => (int)FileAccess;
            set => FileAccess = (FileAccessRights)value;
        }

        public static string CheckSanitizePhysicalPath(string physicalPath)
        {
            if (physicalPath == null) throw new ArgumentNullException(nameof(physicalPath));
            if (string.IsNullOrWhiteSpace(physicalPath)) throw new ArgumentException("Physical path cannot be empty", nameof(physicalPath));
            return physicalPath.Trim();
        }

        public static string CheckSanitizeVirtualPath(string virtualPath)
        {
            if (virtualPath == null) throw new ArgumentNullException(nameof(virtualPath));
            if (string.IsNullOrWhiteSpace(virtualPath)) throw new ArgumentException("Virtual path cannot be empty", nameof(virtualPath));
            return virtualPath.Trim();
        }

        /// <summary>
        /// Reflects over the public static fields of the enum (its members) and keeps only those
        /// that have an AliasAttribute, mapping each member to its alias character.
        /// </summary>
        private static Dictionary<TEnum, char> ToDict<TEnum>()
            => typeof(TEnum).GetTypeInfo().GetFields(BindingFlags.Static | BindingFlags.Public)
                .Select(f => new { EnumInstance = (TEnum)Enum.Parse(typeof(TEnum), f.Name), Attribute = f.GetCustomAttribute<AliasAttribute>(), })
                .Where(x => x.Attribute != null)
                .ToDictionary(x => x.EnumInstance, x => x.Attribute.Alias);

        private static readonly Dictionary<FileAccessRights, char> FileAccessDict = ToDict<FileAccessRights>();

        /// <summary>
        /// ORs together the flag whose alias matches each character. A character with no alias adds
        /// the default key 0 and so changes nothing, and an empty string yields 0 rather than null.
        /// </summary>
        public static FileAccessRights? ToFileAccessRights(string? s)
            => s == null ? (FileAccessRights?)null
                : (FileAccessRights?)s.ToCharArray()
                    .Aggregate((FileAccessRights)0, (ag, cv) => ag | FileAccessDict.FirstOrDefault(kvp => kvp.Value == cv).Key);

        /// <summary>
        /// All is written as its own single alias. Any other value becomes the aliases of its set
        /// flags concatenated in dictionary order, with None left out.
        /// </summary>
        public static string SerializeFileAccessRights(FileAccessRights far)
        {
            bool IsAll() => far == FileAccessRights.All;
            if (IsAll()) return FileAccessDict[FileAccessRights.All].ToString();
            return FileAccessDict
                .Where(kvp => far.HasFlag(kvp.Key) && kvp.Key != FileAccessRights.None)
                .Aggregate("", (ag, cv) => ag + FileAccessDict[cv.Key].ToString());
        }

        public override string ToString() => VirtualPath + " => " + PhysicalPath;
    }

    internal class PathMappingYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type) => type == typeof(PathMapping);

        /// <summary>
        /// Expects a scalar of at least three '|'-separated parts: virtual path, physical path and
        /// rights characters. The constructor trims both paths and rejects empty ones.
        /// </summary>
        public object? ReadYaml(IParser parser, Type type)
        {
            PathMapping? map = null;
            {
                var scalar = parser.Consume<Scalar>();
                var packed = scalar.Value.Split('|');
                map = new PathMapping(packed[0], packed[1])
                {
                    FileAccess = PathMapping.ToFileAccessRights(packed[2]) ?? FileAccessRights.All,
                };
            }

            return map;
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            // A cast of null to a class type gives null without throwing, so the check below still
            // runs.
            var p = (PathMapping)value;
            if (value == null)
            {
                emitter.Emit(new Scalar(null));
                return;
            }

            // Produces the same three-part layout that ReadYaml splits.
            var packed = p.VirtualPath + '|' + p.PhysicalPath + '|' + PathMapping.SerializeFileAccessRights(p.FileAccess);
            emitter.Emit(new Scalar(packed));
        }
    }
}
