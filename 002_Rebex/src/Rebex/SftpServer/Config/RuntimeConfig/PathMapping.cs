/*
 * Holds one mapping from a virtual server path to a physical path, together with the file access
 * rights granted on it. Every path assignment goes through a sanitizer that rejects null or blank
 * input and trims the value. Access rights are stored in LiteDB as the enum and exposed to JSON as
 * an integer. They can also be turned into and parsed from strings of one-character aliases. A
 * static constructor picks the path comparison mode for the current platform and builds the alias
 * table before any of this is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using LiteDB;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class PathMapping
	{
		public const string RootVirtualPath = "/";
		public const string EmptyPhysicalPath = "empty://";

		private static readonly StringComparer _pathComparer;
		private static readonly StringComparison _pathComparison;
		private string _virtualPath;
		private string _physicalPath;

		private static readonly Dictionary<FileAccessRights, char> FileAccessDict;

		/// <summary>
		/// Only the Unix and MacOSX platform IDs count as case sensitive; every other platform
		/// falls through to false.
		/// </summary>
		private static bool IsPathCaseSensitive
		{
			get
			{
				switch (Environment.OSVersion.Platform)
				{
					case PlatformID.Unix:
					case PlatformID.MacOSX:
						return true;
				}

				return false;
			}
		}

		public static StringComparer PathComparer => _pathComparer;

		public static StringComparison PathComparison => _pathComparison;

		/// <summary>
		/// Defaults to All, so a mapping created by the parameterless constructor grants full
		/// access until FileAccess is assigned.
		/// </summary>
		private FileAccessRights _fileAccess = FileAccessRights.All;

		public PathMapping()
		{ }

		public PathMapping(string virtualPath, string physicalPath, FileAccessRights far = FileAccessRights.All)
		{
			VirtualPath = virtualPath;
			PhysicalPath = physicalPath;
			FileAccess = far;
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
		public FileAccessRights FileAccess
		{
			get => _fileAccess;
			set => _fileAccess = value;
		}

		[JsonPropertyName("fileAccess")]
		[BsonIgnore]
		public int FileAccessNum
		{
			get => (int) FileAccess;
			// Any integer is cast to the enum as is; there is no range check.
			set => FileAccess = (FileAccessRights) value;
		}

		public static string CheckSanitizePhysicalPath(string physicalPath)
		{
			if (physicalPath == null)
				throw new ArgumentNullException(nameof(physicalPath));

			// Null is checked first so that it gets ArgumentNullException; blank input such as "
			// " is rejected next; otherwise only the ends are trimmed, e.g. "  /data " becomes
			// "/data".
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

		/// <summary>
		/// Reflects over the enum's public static fields, parses each field name back to its value
		/// and keeps only fields marked with AliasAttribute, keyed by value.
		/// </summary>
		private static Dictionary<TEnum, char> ToDict<TEnum>()
		{
			return typeof(TEnum)
				.GetTypeInfo()
				.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
				.Select(f => new {EnumVal = (TEnum) Enum.Parse(typeof(TEnum), f.Name), Attribute = f.GetCustomAttribute<AliasAttribute>()})
				.Where(x => x.Attribute != null)
				.ToDictionary(x => x.EnumVal, x => x.Attribute.Alias);
		}

		public static FileAccessRights? ToFileAccessRights(string s)
		{
			if (s == null)
				return null;

			char[] s2 = s.ToCharArray();

			// A character with no alias makes FirstOrDefault return a default pair whose key is 0,
			// so it adds no bits; an empty string yields None.
			return s2.Aggregate(FileAccessRights.None, (ag, cv) => ag | FileAccessDict.FirstOrDefault(kvp => kvp.Value == cv).Key);
		}

		public static string SerializeFileAccessRights(FileAccessRights far)
		{
			// All returns only its own alias rather than the alias of every flag it contains.
			if (far == FileAccessRights.All)
				return FileAccessDict[FileAccessRights.All].ToString();

			// Appends the alias of each non-zero key whose bits are all set in far, in dictionary
			// enumeration order.
			return FileAccessDict.Where(kvp => far.HasFlag(kvp.Key) && kvp.Key != 0).Aggregate("", (ag, cv) => ag + FileAccessDict[cv.Key]);
		}

		public override string ToString()
		{
			return VirtualPath + " => " + PhysicalPath;
		}

		static PathMapping()
		{
			_pathComparer = IsPathCaseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase;
			_pathComparison = IsPathCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;

			FileAccessDict = ToDict<FileAccessRights>();
		}
	}
}
