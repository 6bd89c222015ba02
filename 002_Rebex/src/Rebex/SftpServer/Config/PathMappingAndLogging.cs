/*
 * Maps a virtual path to a physical path with file access rights, and holds logging settings and a
 * YAML converter for mappings. PathMapping trims paths and rejects blank ones on every set. It
 * picks a case-sensitive path comparison only on Unix and MacOSX platform IDs. At type
 * initialization it builds a rights-to-character table from AliasAttribute markers on
 * FileAccessRights. The converter uses that table to read and write a mapping as one
 * "virtual|physical|rights" scalar. LoggingSection keeps a location and a minimum level per log
 * and falls back to Information when the level is unset.
 */
using LiteDB;
using Serilog.Events;
using Serilog.Sinks.EventLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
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
        /// A mapping built with the parameterless constructor grants all rights until FileAccess is
        /// set.
        /// </summary>
        private FileAccessRights _far = FileAccessRights.All;

        public PathMapping() { }

        public PathMapping(string virtualPath, string physicalPath, FileAccessRights far = FileAccessRights.All)
        {
            VirtualPath = virtualPath;
            PhysicalPath = physicalPath;
            FileAccess = far;
        }

        /// <summary>
        /// This is a plain ordinal comparison against the trimmed value, so only exactly "/" counts
        /// as root.
        /// </summary>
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

        /// <summary>
        /// JSON carries the rights only through FileAccessNum, while LiteDB stores this enum
        /// property under "fac".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [BsonField("fac")]
        public FileAccessRights FileAccess
        {
            get => _far;
            set => _far = value;
        }

        [JsonPropertyName("fileAccess")]
        [BsonIgnore]
        public int FileAccessNum
        {
            get => (int)FileAccess;
            // Any integer is cast without checking that it matches defined flags.
            set => FileAccess = (FileAccessRights)value;
        }

        private static readonly StringComparer _pathComparer;
        public static StringComparer PathComparer => _pathComparer;

        private static readonly StringComparison _pathComparison;
        public static StringComparison PathComparison => _pathComparison;

        private static bool IsPathCaseSensitive
        {
            get
            {
                bool pcs;
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.MacOSX:
                    case PlatformID.Unix:
                        pcs = true;
                        break;
                    default:
                        pcs = false;
                        break;
                }

                return pcs;
            }
        }

        /// <summary>
        /// FileAccessDict is filled here, so the conversion methods below can rely on it.
        /// </summary>
        static PathMapping()
        {
            _pathComparer = IsPathCaseSensitive
                ? StringComparer.InvariantCulture
                : StringComparer.InvariantCultureIgnoreCase;
            _pathComparison = IsPathCaseSensitive
                ? StringComparison.InvariantCulture
                : StringComparison.InvariantCultureIgnoreCase;

            FileAccessDict = ToDict<FileAccessRights>();
        }

        /// <summary>
        /// A null value throws ArgumentNullException, and a blank or whitespace-only value throws
        /// ArgumentException; otherwise only surrounding whitespace is removed, e.g. "  /srv/data "
        /// becomes "/srv/data".
        /// </summary>
        public static string CheckSanitizePhysicalPath(string physicalPath)
        {
            if (physicalPath == null)
                throw new ArgumentNullException(nameof(physicalPath));

            if (string.IsNullOrWhiteSpace(physicalPath))
                throw new ArgumentException("Physical path cannot be empty", nameof(physicalPath));

            return physicalPath.Trim();
        }

        public static string CheckSanitizeVirtualPath(string virtualPath)
        {
            if (virtualPath == null)
                throw new ArgumentNullException(nameof(virtualPath));

            if (string.IsNullOrWhiteSpace(virtualPath))
                throw new ArgumentException("Virtual path cannot be empty", nameof(virtualPath));

            return virtualPath.Trim();
        }

        private static readonly System.Collections.Generic.Dictionary<FileAccessRights, char> FileAccessDict;

        /// <summary>
        /// Enum members are the public static fields of the enum type; those without AliasAttribute
        /// are skipped. Two aliased members with equal values would parse to the same key, and
        /// ToDictionary would then throw during type initialization.
        /// </summary>
        private static System.Collections.Generic.Dictionary<TEnum, char> ToDict<TEnum>()
        {
            var result = typeof(TEnum)
                .GetTypeInfo()
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Select(f => new
                {
                    EnumMember = (TEnum)Enum.Parse(typeof(TEnum), f.Name),
                    Alias = f.GetCustomAttribute<AliasAttribute>()
                })
                .Where(x => x.Alias != null)
                .ToDictionary(x => x.EnumMember, x => x.Alias.Alias);
            return result;
        }

        /// <summary>
        /// Null is treated as empty, which yields None. Each character is ORed in separately, so
        /// repeats change nothing. A character with no alias matches nothing, and FirstOrDefault
        /// then gives the enum's zero value, which adds no bits. The result is never null.
        /// </summary>
        public static FileAccessRights? ToFileAccessRights(string s)
        {
            s ??= "";
            var far =
                s.ToCharArray()
                    .Aggregate(
                        FileAccessRights.None,
                        (ag, cv) =>
                            ag | FileAccessDict.FirstOrDefault(kvp =>
                                    kvp.Value == cv)
                                .Key
                    );
            return far;
        }

        /// <summary>
        /// All is written as its own single alias, which must exist in the table or the lookup
        /// throws.
        /// </summary>
        public static string SerializeFileAccessRights(FileAccessRights far)
        {
            if (far == FileAccessRights.All)
                return FileAccessDict[FileAccessRights.All].ToString();

            // HasFlag(None) is always true, hence the explicit exclusion; an aliased multi-bit
            // member is also emitted when all of its bits are set, and characters follow the
            // dictionary's enumeration order.
            var s =
                FileAccessDict
                    .Where(kvp => far.HasFlag(kvp.Key) && kvp.Key != FileAccessRights.None)
                    .Aggregate(
                        "",
                        (ag, cv) => ag + FileAccessDict[cv.Key].ToString());
            return s;
        }

        public override string ToString()
        {
            return $"{VirtualPath} => {PhysicalPath}";
        }
    }

    public class LoggingSection
    {
        public class LogSection
        {
            public string Location { get; set; }

            [YamlIgnore]
            public string NormalizedLocation =>
                string.IsNullOrWhiteSpace(Location)
                    ? null
                    : Location.TokenExpand();

            public LogEventLevel? MinLevel { get; set; }
        }

        public LogSection Access { get; set; } = new LogSection();
        public LogSection Server { get; set; } = new LogSection();

        [System.Text.Json.Serialization.JsonIgnore]
        [YamlIgnore]

        // normalized Level
        public LogEventLevel AccessMinLogLevel => Access?.MinLevel ?? LogEventLevel.Information;

        [System.Text.Json.Serialization.JsonIgnore]
        [YamlIgnore]
        // normalized Level
        public LogEventLevel ServerMinLogLevel => Server?.MinLevel ?? LogEventLevel.Information;
    }

    class PathMappingYamlTypeConverter : IYamlTypeConverter
    {
        public bool Accepts(Type type)
        {
            return type == typeof(PathMapping);
        }

        public object ReadYaml(IParser parser, Type type)
        {
            // The scalar must have at least three '|'-separated parts, or indexing throws; extra
            // parts are ignored, and the constructor trims and validates both paths.
            var s = parser.Consume<Scalar>().Value.Split('|');
            var apm = new PathMapping(s[0], s[1]);
            // Unknown rights characters add nothing, so a string made only of them leaves the
            // mapping with the enum's zero value.
            apm.FileAccess = PathMapping.ToFileAccessRights(s[2]).GetValueOrDefault();
            return apm;
        }

        public void WriteYaml(IEmitter emitter, object value, Type type)
        {
            var apm = (PathMapping)value;
            // The cast above succeeds on null, so this check still handles a null value by
            // emitting a null scalar.
            if (value == null)
            {
                emitter.Emit(new Scalar(null));
                return;
            }

            // The field order and separator match what ReadYaml splits.
            var sa = apm.VirtualPath + "|" + apm.PhysicalPath + "|" + PathMapping.SerializeFileAccessRights(apm.FileAccess);

            emitter.Emit(new Scalar(sa));
        }
    }
}
