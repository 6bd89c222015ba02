/*
 * Maps Windows account names to service credentials and security identifiers. The three built-in
 * service accounts are recognised under several spellings, case-insensitively, and handled without
 * any lookup. Other names go to NTAccount translation or to the Win32 LookupAccountName call.
 * AccountExists uses the two-call sizing pattern: it calls itself once more with the buffer sizes
 * that the first call reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using DasMulli.Win32.ServiceUtils;

/// <summary>
/// Provides functions for checking and looking up windows accounts.
/// </summary>
internal static class ServiceAccounts
{
    /// <summary>
    /// Win32 error codes read with GetLastWin32Error that AccountExists treats specially: buffer
    /// too small, invalid flags, and no mapping between name and SID.
    /// </summary>
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int ERROR_INVALID_FLAGS = 1004;
    private const int ERROR_NONE_MAPPED = 1332;

    /// <summary>
    /// Accepted spellings of LocalSystem, including the name the service library uses. They are
    /// matched through ContainsAccountName.
    /// </summary>
    public static readonly string[] SystemAccountNames = { @"NT AUTHORITY\SYSTEM", "SYSTEM", "LOCALSYSTEM", Win32ServiceCredentials.LocalSystem.UserName };
    public static readonly string[] LocalServiceAccountNames = { @"NT AUTHORITY\LOCAL SERVICE", Win32ServiceCredentials.LocalService.UserName };
    public static readonly string[] NetworkServiceAccountNames = { @"NT AUTHORITY\NETWORK SERVICE", Win32ServiceCredentials.NetworkService.UserName };

    public static SecurityIdentifier GetAccountSid(string username)
    {
        var securityId = ResolveAccountSid(username);
        if (securityId == null)
        {
            // ResolveAccountSid returns null for names it cannot translate, and this turns that
            // into a KeyNotFoundException.
            throw new KeyNotFoundException($"User '{username}' was not found");
        }

        return securityId;
    }

    /// <summary>
    /// Invariant-culture, case-insensitive match, so "localsystem" matches "LOCALSYSTEM".
    /// </summary>
    public static bool ContainsAccountName(string[] definitions, string username) => definitions
        .Any(d => string.Equals(username, d, StringComparison.InvariantCultureIgnoreCase));

    /// <summary>
    /// Returns service credentials for the specified service account name.
    /// </summary>
    /// <param name="username">Service account username.</param>
    /// <param name="promptSecret">Called when a service account with password is requested. The password should be returned.</param>
    public static Win32ServiceCredentials GetServiceCredentials(string username, Func<string> promptSecret = null)
    {
        // Built-in accounts return the predefined credentials and never call promptSecret.
        if (ContainsAccountName(SystemAccountNames, username))
        {
            return Win32ServiceCredentials.LocalSystem;
        }

        if (ContainsAccountName(LocalServiceAccountNames, username))
        {
            return Win32ServiceCredentials.LocalService;
        }

        if (ContainsAccountName(NetworkServiceAccountNames, username))
        {
            return Win32ServiceCredentials.NetworkService;
        }

        // Any other account gets the prompted secret, or a null password when no prompt is given.
        var secret = promptSecret != null
            ? promptSecret()
            : null;

        return new Win32ServiceCredentials(username, secret);
    }

    public static SecurityIdentifier ResolveAccountSid(string username)
    {
        // Empty or whitespace names throw ArgumentNullException, not ArgumentException.
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentNullException(nameof(username));

        // Built-in accounts map to well-known SIDs directly instead of translating the name.
        if (ContainsAccountName(SystemAccountNames, username))
            return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        if (ContainsAccountName(LocalServiceAccountNames, username))
            return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

        if (ContainsAccountName(NetworkServiceAccountNames, username))
            return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);


        var account = new NTAccount(username);

        try
        {
            return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
        }
        catch (System.SystemException)
        {
            // Translation failures, including a name that maps to no account, come back as a null
            // SID instead of an exception.
            return null;
        }
    }

    [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", SetLastError = true)]
    private static extern bool LookupAccountName(string systemName,
        string accountName,
        [MarshalAs(UnmanagedType.LPArray)] byte[] securityIdentifier,
        ref uint securityIdentifierSize,
        StringBuilder referencedDomainName,
        ref uint referencedDomainNameSize,
        out int use);

    private static bool AccountExists(string username, uint sidSize, uint domainNameSize, StringBuilder domainName, out string exceptionMessage, bool capacityAlreadyEnsured)
    {
        // On the first call both sizes are zero. On the retry they hold the sizes the failed call
        // wrote back, and the builder is grown to fit.
        if (domainNameSize != 0)
            domainName.EnsureCapacity((int)domainNameSize);

        exceptionMessage = null;
        var sid = new byte[(int)sidSize];

        // sidSize and domainNameSize are passed by reference so that a failing call can report the
        // sizes it needs.
        var accountExists = LookupAccountName(null, username, sid, ref sidSize, domainName, ref domainNameSize, out var use);

        if (accountExists)
        {
            return accountExists;
        }

        var lastError = Marshal.GetLastWin32Error();
        switch (lastError)
        {
            case ERROR_INSUFFICIENT_BUFFER:
            case ERROR_INVALID_FLAGS:
                // If the retry fails again with a sizing error, the lookup gives up and reports
                // the Win32 message.
                if (capacityAlreadyEnsured)
                {
                    lastError = Marshal.GetLastWin32Error();
                    exceptionMessage = new Win32Exception(lastError).Message;
                    accountExists = false;
                    break;
                }
                else
                {
                    // Retries once with the reported sizes, and passing true for
                    // capacityAlreadyEnsured stops any further recursion.
                    accountExists = AccountExists(username, sidSize, domainNameSize, domainName, out exceptionMessage, true);
                    break;
                }

            // An unknown name gives a plain false with a null message, not an error.
            case ERROR_NONE_MAPPED:
                accountExists = false;
                return accountExists;

            default:
                lastError = Marshal.GetLastWin32Error();
                accountExists = false;
                // Any other failure returns false with the system message for its error code.
                exceptionMessage = new Win32Exception(lastError).Message;
                break;
        }

        return accountExists;
    }

    public static bool TryValidateAccount(string username, out string exceptionMessage)
    {
        var domainName = new StringBuilder();
        // Starts with zero sizes and an empty builder so that the first lookup reports the buffer
        // sizes needed.
        return AccountExists(username, 0, 0, domainName, out exceptionMessage, false);
    }
}
