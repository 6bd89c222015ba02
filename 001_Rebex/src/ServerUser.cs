using System;
using System.Text;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;

/// <summary>
/// A type that holds the user account information.
/// </summary>
/// <remarks>
/// <para>
/// Use this type to create and maintain user accounts; typically to control who
/// can log in to your server.
/// </para>
/// </remarks>
public class ServerUser
{
	private string _name;
	private readonly byte[] _passwordSalt;
	private readonly byte[] _passwordHash;
	private const HashingAlgorithmId hashAlg = HashingAlgorithmId.SHA256;
	/// <summary>
	/// Set only for accounts copied from another account; GetRootUser returns it, or this account
	/// when null.
	/// </summary>
	private readonly ServerUser _parent;

	/// <summary>
	/// A user name.
	/// </summary>
	public string UserName
	{
		get { return _name; }
		private set { _name = value; }
	}

	internal ServerUser GetRootUser()
	{
		var user = _parent;
		if (user == null)
			user = this;
		return user;
	}
	/// <summary>
	/// Initializes a new user account with given user name and password.
	/// </summary>
	/// <param name="userName">Name of the user account.</param>
	/// <param name="password">Password to be assigned to the user account.</param>
	public ServerUser(string userName, string password)
	{
		if (userName == null) throw new ArgumentNullException("userName");
		_name = userName;

		// With a null password no salt or hash is stored, and VerifyPassword always returns false.
		if (password != null)
		{
			byte[] pb = System.Text.Encoding.UTF8.GetBytes(password);
			using (HashProvider pha = new HashProvider(hashAlg))
			{
				// A new 64-byte random salt per account makes equal passwords hash differently.
				_passwordSalt = ConfigWarnings.GetRandomBytes(64);
				pha.Encoding = SignatureEncoding.Asn1;
				// Salt goes in before the password bytes; verification must feed them in the same
				// order.
				pha.Update(_passwordSalt, 0, _passwordSalt.Length);
				_passwordHash = pha.ComputeHash(pb);
			}
		}
	}

	/// <summary>
	/// A copy shares the parent's name, salt and hash arrays, so it accepts the same password.
	/// </summary>
	internal ServerUser(ServerUser parent)
	{
		_parent = parent;
		_name = parent.UserName;
		_passwordSalt = parent._passwordSalt;
		_passwordHash = parent._passwordHash;
	}
	/// <summary>
	/// Checks the password for validity.
	/// </summary>
	/// <param name="password">Password to be checked.</param>
	/// <returns>Returns <b>true</b> if password matches, <b>false</b> otherwise.</returns>
	public bool VerifyPassword(string password)
	{
		// Null input or an account without a hash never matches.
		if (password == null) return false;
		if (_passwordHash == null) return false;
		byte[] pb = System.Text.Encoding.UTF8.GetBytes(password);

		byte[] pcb;
		using (HashProvider pha = new HashProvider(hashAlg))
		{
			// Rebuilds the hash with the same algorithm, padding, salt and UTF-8 bytes as the
			// constructor.
			pha.Encoding = SignatureEncoding.Asn1;
			pha.Update(_passwordSalt, 0, _passwordSalt.Length);
			pcb = pha.ComputeHash(pb);
		}
		for (int ii = 0; ii < pcb.Length; ii++)
			if (_passwordHash[ii] != pcb[ii])
				return false;
		return true;
	}

	/// <exclude />
	public override string ToString()
	{
		return UserName;
	}
}
