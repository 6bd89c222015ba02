using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Rebex.SftpServer.Config;
using RuntimeConfig = Rebex.SftpServer.Config.RuntimeConfig;
using System.Xml.XPath;

/// <summary>
/// Represents a FileZilla user.
/// </summary>
public class ConfiguredUser
{
	/// <summary>
	/// Gets or sets a value indicating whether the user is enabled.
	/// </summary>
	/// <value>
	///   <c>true</c> if enabled; otherwise, <c>false</c>.
	/// </value>
	public bool Enabled { get; set; }
	/// <summary>
	/// Gets or sets the filezilla group.
	/// </summary>
	public FileZillaGroup Group { get; set; }
	/// <summary>
	/// Gets or sets the user's name.
	/// </summary>
	public string Name { get; set; }
	/// <summary>
	/// Gets or sets the password hash.
	/// </summary>
	/// <value>
	/// The password hash.
	/// </value>
	public string Password { get; set; }
	/// <summary>
	/// Gets or sets the permissions.
	/// </summary>
	public IList<DirectoryPermissionEntry> Permissions { get; set; }
	/// <summary>
	/// Gets or sets the salt.
	/// </summary>
	/// <value>
	/// The salt.
	/// </value>
	public string Salt { get; set; }

	/// <summary>
	/// A user whose group name matches no group keeps a null Group. Two groups with the same name
	/// make SingleOrDefault throw.
	/// </summary>
	private static ConfiguredUser ParseUser(XElement userElement, FileZillaGroup[] groups)
	{
		var groupName = XmlOptionReader.GetOptionValue(userElement, "Group");
		var user = new ConfiguredUser
		{
			Name = userElement.Attribute("Name") switch { var v and { } => v.Value, _ => throw new ArgumentException("Missing attribute 'Name'") },
			Enabled = XmlOptionReader.GetBoolOption(userElement, "Enabled"),
			Password = XmlOptionReader.GetOptionValue(userElement, "Pass"),
			Salt = XmlOptionReader.GetOptionValue(userElement, "Salt"),
			Group = groups.SingleOrDefault(group => group.Name == groupName),
			Permissions = userElement
				.XPathSelectElements("./Permissions/Permission")
				.Select(DirectoryPermissionEntry.ParseEntry)
				.ToList(),
		};
		return user;
	}

	/// <summary>
	/// Imports FileZilla users from an XML document.
	/// </summary>
	/// <param name="usersXml">User configuration</param>
	/// <returns>Imported users.</returns>
	public static ConfiguredUser[] ParseUsers(XDocument usersXml)
	{
		// Groups are parsed before users so that each user can be linked to its group object.
		var groups = FileZillaGroup.ParseGroups(usersXml);
		return usersXml
			.XPathSelectElements("//Users/User")
			.Select(userElement => ParseUser(userElement, groups))
			.ToArray();
	}

	/// <summary>
	/// Converts the FileZilla user to a pritemex user. Validates some constraints.
	/// </summary>
	/// <returns>Converted user.</returns>
	/// <exception cref="NotSupportedException">Throws if the password is not a SHA-512 hash.</exception>
	public Rebex.SftpServer.Users.User ToUser()
	{
		// Only group permissions expand ":u" to the user's name, because the same group entries
		// are shared by many users.
		var user = Group is null ? Enumerable.Empty<RuntimeConfig.PathMapping>() : Group.Permissions.SelectMany(permission => permission.GetPathMappings(this.Name, true));
		// The user's own permissions keep ":u" as literal text.
		var mappings = this.Permissions.SelectMany(permission => permission.GetPathMappings(this.Name, false));

		// A SHA-512 hash written as hex is 64 bytes, so 128 characters. Any other length, such as
		// an empty password, is rejected.
		if (this.Password.Length != 128)
			throw new NotSupportedException("Password is not SHA-512");
		// Each pair of hex digits becomes one byte, so "0aff…" gives { 0x0a, 0xff, … }. A
		// character that isn't hex throws FormatException.
		var hash = Enumerable.Range(0, this.Password.Length / 2).Select(i => byte.Parse(this.Password.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber)).ToArray();

		var pritemexUser = new Rebex.SftpServer.Users.User(this.Name)
		{
			Hash = hash,
			Salt = System.Text.Encoding.ASCII.GetBytes(this.Salt),
			SaltOrder = SaltOrder.PasswordThenSalt,
			PathMappings = mappings.Concat(user).Distinct(VirtualPathComparer.Instance).ToList(),
			HashAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA512,
		};

		return pritemexUser;
	}

	/// <summary>
	/// Treats two mappings as equal when their virtual paths match exactly, case included, whatever
	/// their access or physical path.
	/// </summary>
	private class VirtualPathComparer : IEqualityComparer<RuntimeConfig.PathMapping>
	{
		public static VirtualPathComparer Instance { get; } = new VirtualPathComparer();

		public bool Equals(RuntimeConfig.PathMapping x, RuntimeConfig.PathMapping y)
		{
			return string.Equals(x?.VirtualPath, y?.VirtualPath, StringComparison.Ordinal);
		}

		/// <summary>
		/// A null VirtualPath throws here, even though Equals accepts null.
		/// </summary>
		public int GetHashCode(RuntimeConfig.PathMapping obj) => obj.VirtualPath.GetHashCode();
	}
}
