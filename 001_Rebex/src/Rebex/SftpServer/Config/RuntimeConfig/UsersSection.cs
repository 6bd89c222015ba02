using System.Diagnostics;
using System.Text.RegularExpressions;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// Configures the user account section.
	/// </summary>
	public class UsersSection
	{
		/// <summary>
		/// Algorithm to use to hash new user passwords.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private HashingAlgorithmId _passwordHashAlgorithm = HashingAlgorithmId.SHA512;

		/// <summary>
		/// Algorithm to use to hash new user passwords.
		/// </summary>
		public HashingAlgorithmId PasswordHashAlgorithm
		{
			// The setter accepts any enum value; ConfigConstants.IsAllowedPasswordHashAlgorithm
			// limits acceptable ones to SHA256, SHA384 and SHA512.
			get => this._passwordHashAlgorithm;
			set => this._passwordHashAlgorithm = value;
		}

		/// <summary>
		/// Password salt size used for password hashing.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int _passwordSaltSize = 20;

		/// <summary>
		/// Password salt size used for password hashing.
		/// </summary>
		public int PasswordSaltSize
		{
			// The default of 20 is used for new hashes; the setter does not reject zero or
			// negative values.
			get => this._passwordSaltSize;
			set => this._passwordSaltSize = value;
		}

		/// <summary>
		/// A regular expression matching valid usernames.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Regex? _usernameRegex;

		/// <summary>
		/// A regular expression matching valid usernames.
		/// </summary>
		public Regex? UsernameRegex
		{
			// Null means no pattern was set here; ConfigConstants.UsernameRegexStringDefault holds
			// the default pattern.
			get => this._usernameRegex;
			set => this._usernameRegex = value;
		}
	}
}
