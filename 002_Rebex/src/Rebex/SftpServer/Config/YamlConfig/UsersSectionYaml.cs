using System.Text.RegularExpressions;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class UsersSectionYaml
	{
		/// <summary>
		/// Identifier of the hashing algorithm for password hashes.
		/// </summary>
		public HashingAlgorithmId? PasswordHashAlgorithm { get; set; }

		/// <summary>
		/// Size of the password hash salt.
		/// </summary>
		public int? PasswordSaltSize { get; set; }

		/// <summary>
		/// Regex pattern for validating username.
		/// </summary>
		public string UsernamePattern { get; set; }

		public UsersSection ToConfig()
		{
			return new UsersSection()
			{
				UsernameRegex = new Regex(UsernamePattern ?? "^[a-zA-Z0-9_\\@\\-\\.]{1,128}$"),
				PasswordHashAlgorithm = PasswordHashAlgorithm ?? HashingAlgorithmId.SHA512,
				PasswordSaltSize = PasswordSaltSize ?? 20,
			};
		}
	}
}
