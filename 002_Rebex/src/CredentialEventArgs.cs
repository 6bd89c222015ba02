/*
 * Carries a password or public key to authentication handlers and records their answer. The answer
 * is either a user session to accept, a demand that the client also supply a public key, or
 * neither. The Set, Supply and Reset methods overwrite the same three values, so the last call
 * made wins.
 */
using System;
using Rebex.Net;

/// <summary>
/// Event arguments carrying the credentials supplied by the user.
/// </summary>
internal class CredentialEventArgs : AuthenticationEventArgs
{
	private string password;
	private SshPublicKey publicKey;
	private ServerUser session;
	private object state;
	private bool hasPassword;
	private bool hasPublicKey;

	/// <summary>
	/// Gets the supplied password.
	/// </summary>
	public string Password
	{
		get { return password; }
		private set { password = value; }
	}

	/// <summary>
	/// Gets the supplied public key.
	/// </summary>
	public SshPublicKey PublicKey
	{
		get { return publicKey; }
		private set { publicKey = value; }
	}

	internal ServerUser Session
	{
		get { return session; }
		private set { session = value; }
	}

	internal object State
	{
		get { return state; }
		private set { state = value; }
	}

	/// <summary>
	/// Gets a value indicating whether a password was supplied.
	/// </summary>
	public bool HasPassword
	{
		get { return hasPassword; }
		private set { hasPassword = value; }
	}

	internal bool HasPublicKey
	{
		get { return hasPublicKey; }
		private set { hasPublicKey = value; }
	}

	/// <summary>
	/// Accepting a user cancels any earlier public-key demand and drops state left by a previous
	/// call.
	/// </summary>
	public void SetSession(ServerUser user)
	{
		Session = user;
		State = null;
		HasPublicKey = false;
	}

	public void SetSessionWithState(ServerUser user, object state)
	{
		// State is assigned after SetSession because SetSession clears it.
		SetSession(user);
		State = state;
	}

	public void SupplyPublicKey()
	{
		// A key may only be demanded when no password came with this request. Demanding it clears
		// any session accepted earlier.
		if (HasPassword)
			throw new InvalidOperationException("The user has already supplied both the password and public key during this authentication session.");

		Session = null;
		State = null;
		HasPublicKey = true;
	}

	public void SupplyPublicKeyWithState(object state)
	{
		SupplyPublicKey();
		State = state;
	}

	public void ResetSession()
	{
		Session = null;
		State = null;
		HasPublicKey = false;
	}

	internal CredentialEventArgs(string username, SessionContext request, ServerUserCollection settings, string password, SshPublicKey publicKey, bool hasPassword)
		: base(username, request, settings)
	{
		Password = password;
		PublicKey = publicKey;
		HasPassword = hasPassword;
	}
}
