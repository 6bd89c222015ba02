/*
 * Holds user account settings: the password hashing algorithm, the salt size and a username
 * pattern.
 */
using System.Text.RegularExpressions;
using LiteDB;
using Rebex.Net;
using Rebex.SftpServer.Config.Reader;
using Rebex.Security.Cryptography;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class UsersSection
	{
		/// <summary>
		/// Defaults are SHA512 hashing and a salt size of 20; neither is range-checked when set.
		/// </summary>
		private HashingAlgorithmId _passwordHashAlg = HashingAlgorithmId.SHA512;
		private int _passwordSaltSize = 20;
		/// <summary>
		/// Starts null until a pattern is assigned.
		/// </summary>
		private Regex _usernameRegex;

		public HashingAlgorithmId PasswordHashAlgorithm
		{
			get => _passwordHashAlg;
			set => _passwordHashAlg = value;
		}

		public int PasswordSaltSize
		{
			get => _passwordSaltSize;
			set => _passwordSaltSize = value;
		}

		public Regex UsernameRegex
		{
			get => _usernameRegex;
			set => _usernameRegex = value;
		}
	}
}
