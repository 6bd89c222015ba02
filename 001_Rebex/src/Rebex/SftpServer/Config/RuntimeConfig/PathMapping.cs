/*
 * Maps one virtual server path to a physical path and the file access rights granted there, and
 * serializes the mapping to LiteDB and JSON. Both path setters reject null or blank values and
 * trim whitespace, so constructors and deserializers share one validation step. A table built by
 * reflection pairs each aliased rights flag with one character and is used to parse and write the
 * compact text form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using LiteDB;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class PathMapping
    {
        public const string RootVirtualPath = "/";
        public const string EmptyPhysicalPath = "empty://";

        public PathMapping()
        {
        }

        public PathMapping(string virtualPath, string physicalPath, FileAccessRights far = FileAccessRights.All)
        {
            VirtualPath = virtualPath;
            PhysicalPath = physicalPath;
            FileAccess = far;
        }

        private string _virtualPath;
        private string _physicalPath;
        private FileAccessRights _far = FileAccessRights.All;

        /// <summary>
        /// Compared ordinally against the already trimmed value, so " / " counts as root, but
        /// PathComparer is not applied here.
        /// </summary>
        [BsonIgnore]
        public bool IsRootPath => _virtualPath == RootVirtualPath;

        [BsonField("virt")]
        public string VirtualPath { get => _virtualPath; set => _virtualPath = CheckSanitizeVirtualPath(value); }

        [BsonField("phys")]
        public string PhysicalPath { get => _physicalPath; set => _physicalPath = CheckSanitizePhysicalPath(value); }

        [BsonField("fac")]
        [JsonIgnore]
        public FileAccessRights FileAccess { get => _far; set => _far = value; }

        /// <summary>
        /// JSON carries the rights as their integer value through this property, while LiteDB
        /// stores the enum itself under "fac"; any integer is cast without a range check.
        /// </summary>
        [BsonIgnore]
        [JsonPropertyName("fileAccess")]
        public int FileAccessNum
        {
            get => (int) FileAccess;
            set => FileAccess = (FileAccessRights) value;
        }

        /// <summary>
        /// Null throws ArgumentNullException, and empty or whitespace-only input throws
        /// ArgumentException; otherwise only the outer whitespace is removed.
        /// </summary>
        public static string CheckSanitizePhysicalPath(string physicalPath)
        {
            if (physicalPath == null) throw new ArgumentNullException("physicalPath");
            if (string.IsNullOrWhiteSpace(physicalPath)) throw new ArgumentException("Physical path cannot be empty", "physicalPath");
            return physicalPath.Trim();
        }

        public static string CheckSanitizeVirtualPath(string virtualPath)
        {
            if (virtualPath == null) throw new ArgumentNullException("virtualPath");
            if (string.IsNullOrWhiteSpace(virtualPath)) throw new ArgumentException("Virtual path cannot be empty", "virtualPath");
            return virtualPath.Trim();
        }

        /// <summary>
        /// Paths compare case-sensitively when the runtime reports a Unix or MacOSX platform and
        /// ignore case elsewhere; the choice is made once, at type initialization.
        /// </summary>
        public static StringComparer PathComparer { get; } = IsPathCaseSensitive
            ? StringComparer.InvariantCulture
            : StringComparer.InvariantCultureIgnoreCase;

        public static StringComparison PathComparison { get; } = IsPathCaseSensitive ?
              StringComparison.InvariantCulture
            : StringComparison.InvariantCultureIgnoreCase;

        private static bool IsPathCaseSensitive => Environment.OSVersion.Platform.Equals(PlatformID.MacOSX)
                                                       || Environment.OSVersion.Platform.Equals(PlatformID.Unix);

        /// <summary>
        /// The public static fields of an enum are its members; only those carrying an
        /// AliasAttribute are kept, each mapped to its alias character.
        /// </summary>
        private static Dictionary<TEnum, char> ToDict<TEnum>()
        {
            return typeof(TEnum).GetTypeInfo().GetFields(BindingFlags.Static | BindingFlags.Public)
                .Select(f => new
                {
                    enumValue = (TEnum)Enum.Parse(typeof(TEnum), f.Name),
                    alias = f.GetCustomAttribute<AliasAttribute>()
                })
                .Where(x => x.alias != null)
                .ToDictionary(x => x.enumValue, x => x.alias.Alias);
        }

        /// <summary>
        /// Starts from Inherited and ORs in the flag whose alias matches each character; a
        /// character with no alias makes FirstOrDefault yield the enum's zero value, which leaves
        /// the result unchanged. Repeated characters add nothing, and an empty string returns
        /// Inherited.
        /// </summary>
        public static FileAccessRights? ToFileAccessRights(string s)
        {
            if (s == null) return null;
            var chars = s.ToCharArray();

            return chars.Aggregate(FileAccessRights.Inherited, 
                (ag, cv) => ag | FileAccessDict.FirstOrDefault(kvp => kvp.Value == cv).Key);
        }

        /// <summary>
        /// All is written as its single alias; otherwise each aliased non-zero flag contained in
        /// the value adds its character, in the dictionary's enumeration order.
        /// </summary>
        public static string SerializeFileAccessRights(FileAccessRights far)
        {
            if (far == FileAccessRights.All)
                return FileAccessDict[FileAccessRights.All].ToString();

            var nums = FileAccessDict.Where(kvp => far.HasFlag(kvp.Key) && (int)kvp.Key != 0);
            return nums.Aggregate("", (ag, cv) => ag + FileAccessDict[cv.Key]);
        }

        private static readonly Dictionary<FileAccessRights, char> FileAccessDict =
            ToDict<FileAccessRights>();

        public override string ToString()
        {
            return VirtualPath + " => " + PhysicalPath;
        }
    }
}
