using System;

/// <summary>
/// Authentication methods a client may use; <see cref="Failed"/> allows none.
/// </summary>
[Flags]
public enum AuthenticationMethods
{
	Failed = 0,
	PasswordAuthentication = 1,
	PublicKey = 2,
	// Lets the client in without credentials, as the user given by the Connecting handler.
	NoneAuthentication = 4,
	Default = PasswordAuthentication | PublicKey,
	Password = PasswordAuthentication,
}
