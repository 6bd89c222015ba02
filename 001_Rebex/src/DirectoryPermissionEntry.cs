using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Rebex.SftpServer;
using Rebex.SftpServer.ConsoleApp.Filezilla;
using Rebex.SftpServer.Config;
using RuntimeConfig = Rebex.SftpServer.Config.RuntimeConfig;

/// <summary>
/// FileZilla XML permission
/// </summary>
public class DirectoryPermissionEntry
{
	/// <summary>
	/// Gets or sets the virtual paths to which the permission applies.
	/// </summary>
	public string[] Aliases { get; set; }
	/// <summary>
	/// Gets or sets the access rights translated from the FileZilla-style permission.
	/// </summary>
	public FileAccessRights FileAccess { get; set; }
	/// <summary>
	/// Gets or sets the physical directory.
	/// </summary>
	public string Directory { get; set; }

	/// <summary>
	/// Translates the permissions to pritemex path mappings.
	/// </summary>
	/// <param name="userVirtualPath">The value with which :u is replaced.</param>
	/// <param name="permitUserDir">True to translate :u to the supplied value, else false.</param>
	/// <returns>Path mapping</returns>
	public RuntimeConfig.PathMapping[] GetPathMappings(string userVirtualPath, bool permitUserDir)
	{
		// Each alias becomes its own mapping, and every mapping shares this entry's Directory and
		// FileAccess.
		return this.Aliases
			.Select(rawPath => new RuntimeConfig.PathMapping
				{
					FileAccess = this.FileAccess,
					PhysicalPath = Unescape(this.Directory),
					VirtualPath = Unescape(rawPath)
				}
			)
			.ToArray();

		// With permitUserDir set, every ":u" in both paths becomes userVirtualPath, so "/home/:u"
		// for user "bob" gives "/home/bob". Otherwise ":u" stays as literal text.
		string Unescape(string path) => permitUserDir
			? path.Replace(":u", userVirtualPath)
			: path;
	}

	/// <summary>
	/// Imports a FileZilla permission from the supplied XML element.
	/// </summary>
	/// <param name="permissionElement">The &lt;Permission/&gt; element from filezilla.xml</param>
	/// <returns>Imported permission</returns>
	public static DirectoryPermissionEntry ParseEntry(XElement permissionElement)
	{
		// With no Alias elements the entry maps to "/", the root. A missing Dir attribute throws
		// at once.
		return new DirectoryPermissionEntry
		{
			Aliases = permissionElement
				.XPathSelectElements("./Aliases/Alias")
				.Select(el => el.Value)
				.ToArray() switch { { Length: > 0 } aliases => aliases, _ => new[] { "/" } },
			Directory = permissionElement.Attribute("Dir") switch { var v and { } => v.Value, _ => throw new InvalidOperationException("Missing attribute 'Dir") },
			FileAccess = AddParsedFZPermissions(permissionElement)
		};

		static FileAccessRights AddParsedFZPermissions(XElement permissionElement)
		{
			// Each enum name is read as an Option whose missing value counts as false. A disabled
			// flag becomes value 0, which falls through to the default case and adds nothing.
			return Enum.GetValues(typeof(FilezillaDirectoryPermission))
				.Cast<FilezillaDirectoryPermission>()
				.Select(item => (FilezillaDirectoryPermission)(XmlOptionReader.GetBoolOption(permissionElement, item.ToString(), false) ? (int)item : 0)) /* find the 'enabled' permissions */
				.Aggregate(default(FileAccessRights), (prevPerms, item) =>
					{
						var fzPerm = item;
						switch (fzPerm)
						{
							// file
							case FilezillaDirectoryPermission.FileRead:
								return prevPerms | FileAccessRights.Read;
							case FilezillaDirectoryPermission.FileWrite:
							// Creating a directory counts as write access, so DirCreate and
							// FileWrite can't be told apart after import.
							case FilezillaDirectoryPermission.DirCreate:
								return prevPerms | FileAccessRights.Write;
							case FilezillaDirectoryPermission.FileDelete:
							// Deleting a directory counts as delete access, the same as
							// FileDelete.
							case FilezillaDirectoryPermission.DirDelete:
								return prevPerms | FileAccessRights.Delete;
							// Listing needs Read, so DirList alone already grants file reads as
							// well.
							case FilezillaDirectoryPermission.DirList:
								return prevPerms | FileAccessRights.Read;
							default:
								return prevPerms;
						}
					});
		}
	}
}
