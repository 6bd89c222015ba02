/*
 * Resolves Windows account names for service setup. The well-known System, Local Service and
 * Network Service names are compared without case and map straight to their service credentials or
 * SIDs; any other name goes through NTAccount translation. Account existence can also be checked
 * with the advapi32 LookupAccountName call, which is made first with empty buffers and repeated
 * once with the sizes the system reports.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;

internal static class ServiceAccounts
{
	private const int ERROR_INSUFFICIENT_BUFFER = 122;
	private const int ERROR_INVALID_FLAGS = 1004;
	private const int ERROR_NONE_MAPPED = 1332;

	/// <summary>
	/// Each list holds the NT AUTHORITY form, any short aliases, and the name the service library
	/// uses for that account, so all spellings resolve alike.
	/// </summary>
	public static readonly string[] SystemAccountNames = new[] { @"NT AUTHORITY\SYSTEM", "SYSTEM", "LOCALSYSTEM", Win32ServiceCredentials.LocalSystem.UserName };
	public static readonly string[] NetworkServiceAccountNames = new[] { @"NT AUTHORITY\NETWORK SERVICE", Win32ServiceCredentials.NetworkService.UserName };
	public static readonly string[] LocalServiceAccountNames = new[] { @"NT AUTHORITY\LOCAL SERVICE", Win32ServiceCredentials.LocalService.UserName };

	#region IdentityUtils: [lookup and conversion]

	public static SecurityIdentifier GetRequiredSid(string username)
	{
		var sid = ResolveSecurityIdentifier(username);

		if (sid == null)
		{
			throw new KeyNotFoundException($"User '{username}' was not found");
		}

		return sid;
	}

	public static bool IsInAccountList(string[] src, string name)
	{
		return src.Any(n => string.Equals(name, n, StringComparison.InvariantCultureIgnoreCase));
	}

	/// <summary>
	///   Finds Service Credentials from username or well-known name (like 'LOCALSYSTEM')
	/// </summary>
	/// <param name="username">Username or well-known name (like 'LOCALSYSTEM')</param>
	/// <param name="promptPassword">Method to provide service account password when required</param>
	/// <returns>Constructed Win32ServiceCredentials object</returns>
	public static Win32ServiceCredentials GetServiceCredentials(string username, Func<string> promptPassword = null)
	{
		if (IsInAccountList(SystemAccountNames, username))
		{
			return Win32ServiceCredentials.LocalSystem;
		}

		if (IsInAccountList(LocalServiceAccountNames, username))
		{
			return Win32ServiceCredentials.LocalService;
		}

		if (IsInAccountList(NetworkServiceAccountNames, username))
		{
			return Win32ServiceCredentials.NetworkService;
		}

		// Only ordinary accounts reach the prompt; with no delegate the credentials carry a null
		// password.
		var password = promptPassword?.Invoke();
		return new Win32ServiceCredentials(username, password);
	}

	/// <summary>
	///   Returns SecurityIdentifier for specified username, or null when it cannot be resolved
	/// </summary>
	/// <param name="username">
	///   This can be the username and specific to the authority/domain(Think NT AUTHORITY\SYSTEM etc..)
	///   <br />
	///   OR
	///   <br />
	///   Username only
	/// </param>
	/// <returns></returns>
	public static SecurityIdentifier ResolveSecurityIdentifier(string username)
	{
		// Whitespace-only names throw ArgumentNullException too, so GetRequiredSid never turns an
		// empty name into KeyNotFoundException.
		if (string.IsNullOrWhiteSpace(username))
			throw new ArgumentNullException(nameof(username));

		if (IsInAccountList(SystemAccountNames, username))
			return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

		if (IsInAccountList(LocalServiceAccountNames, username))
			return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

		if (IsInAccountList(NetworkServiceAccountNames, username))
			return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

		var account = new NTAccount(username);

		try
		{
			return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
		}
		catch (SystemException)
		{
			return null;
		}
	}
	#endregion

	#region IdentityUtils: [privileges and access rights]

	[System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
	static extern bool LookupAccountName(
		string lpSystemName, string lpAccountName,
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] Sid,
		ref uint cbSid, System.Text.StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out int peUse);

	/// <summary>
	///   Looks up the account <paramref name="username" />, retrying once with the buffer sizes reported by the system
	/// </summary>
	private static bool TryLookupUser(string username, uint sidSize, uint domainNameSize, System.Text.StringBuilder domainName, out string error, bool isRetry)
	{
		// On the retry, domainNameSize holds the character count the failed call wrote back, so
		// the builder is grown to that size first; the zero sizes of the first call skip this
		// step.
		if (domainNameSize > 0)
		{
			domainName.EnsureCapacity((int)domainNameSize);
		}

		error = null;
		var sid = new byte[sidSize];
		// The SID buffer is sized from sidSize on each call, so the retry allocates the length
		// reported by the first call.
		if (LookupAccountName(null, username, sid, ref sidSize, domainName, ref domainNameSize, out _))
		{
			return true;
		}

		var lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
		switch (lastError)
		{
			case ERROR_INSUFFICIENT_BUFFER:
			case ERROR_INVALID_FLAGS:
				// Only one retry is made; a second size failure returns the system message.
				if (isRetry)
				{
					lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
					error = new System.ComponentModel.Win32Exception(lastError).Message;
					return false;
				}

				return TryLookupUser(username, sidSize, domainNameSize, domainName, out error, true);

			// The account was not found: this returns false with error left null, which lets
			// callers tell a missing account from a lookup failure.
			case ERROR_NONE_MAPPED:
				return false;

			default:
				lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				error = new System.ComponentModel.Win32Exception(lastError).Message;
				return false;
		}
	}

	public static bool TryLookupAccountDomain(string serviceAccount, out string errorMessage)
	{
		// The domain name the API fills in is discarded; only success and the error message
		// matter.
		var windowsIdentity = new System.Text.StringBuilder();

		return TryLookupUser(serviceAccount, 0, 0, windowsIdentity, out errorMessage, false);
	}
	#endregion
}
