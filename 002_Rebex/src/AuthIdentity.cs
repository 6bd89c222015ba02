using System.Runtime.InteropServices;

/// <summary>
/// Field order and types mirror the native SEC_WINNT_AUTH_IDENTITY layout, so fields must not be
/// reordered.
/// </summary>
internal struct AuthIdentity
{
	[MarshalAs(UnmanagedType.LPWStr)]
	internal string User; //LPWSTR  pszUserName;
	internal int UserLength; // integer char count
	[MarshalAs(UnmanagedType.LPWStr)]
	internal string Domain; //LPWSTR  pszDomain;
	internal int DomainLength; // integer char count

	[MarshalAs(UnmanagedType.LPWStr)]
	internal string Password; //LPWSTR  pszPassword;
	internal int PasswordLength; // integer char count
	internal int Flags; //ULONG ulFlags;

	internal AuthIdentity(string user, string password, string domain)
	{
		// UserLength and PasswordLength are in characters, not in bytes
		User = user;
		// A null string gives a length of zero.
		UserLength = user?.Length ?? 0;
		Password = password;
		PasswordLength = password?.Length ?? 0;
		Domain = domain;
		DomainLength = domain?.Length ?? 0;
		// Marks the strings as Unicode, matching the LPWStr marshalling above.
		Flags = 2; // SEC_WINNT_AUTH_IDENTITY_UNICODE
	}
}
