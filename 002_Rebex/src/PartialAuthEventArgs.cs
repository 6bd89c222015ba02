/*
 * Lets a handler decide, after one authentication step, what the client must still do. The choices
 * are nothing further allowed (None, the starting value), a subset of the required methods, or
 * full success via Complete, which also records the user and optional state.
 */
using System;

/// <summary>
/// Event arguments that decide which authentication methods remain.
/// </summary>
internal class PartialAuthEventArgs : AuthenticationEventArgs
{
	private AuthMethods2 requiredMethods;
	private AuthMethods2 remainingMethods;
	private ServerUser session;
	private object state;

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
	/// Gets the authentication methods that were required.
	/// </summary>
	public AuthMethods2 RequiredMethods
	{
		get { return requiredMethods; }
	}

	/// <summary>
	/// Gets the authentication methods that remain allowed.
	/// </summary>
	public AuthMethods2 RemainingMethods
	{
		get { return remainingMethods; }
	}

	public void ResetMethods()
	{
		remainingMethods = AuthMethods2.None;
	}

	public void RestrictTo(AuthMethods2 methods)
	{
		// Intersecting with the required set drops any method that was not required. For example,
		// required PublicKey with methods Password|PublicKey leaves just PublicKey.
		remainingMethods = requiredMethods & methods;
	}

	public void RestrictWithState(AuthMethods2 methods, object state)
	{
		RestrictTo(methods);
		State = state;
	}

	public void RestrictToAll(params AuthMethods2[] methods)
	{
		if (methods == null)
			throw new ArgumentNullException("methods");

		// An empty array combines to None, so no methods remain.
		AuthMethods2 combined = AuthMethods2.None;
		foreach (AuthMethods2 method in methods)
			combined |= method;

		RestrictTo(combined);
	}

	public void Complete(ServerUser user)
	{
		CompleteWithState(user, null);
	}

	public void CompleteWithState(ServerUser user, object state)
	{
		// Completion replaces any earlier restriction rather than adding to it.
		remainingMethods = AuthMethods2.Authenticated;
		Session = user;
		State = state;
	}

	internal PartialAuthEventArgs(string username, SessionContext request, ServerUserCollection settings, AuthMethods2 requiredMethods)
		: base(username, request, settings)
	{
		this.requiredMethods = requiredMethods;
		ResetMethods();
	}
}
