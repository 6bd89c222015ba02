using System;
using System.ComponentModel;
using System.Security.Principal;
using Rebex.SftpServer.Util.Acl.Native;

internal static class LsaRights
{
	public const string ServiceLogonRight = "SeServiceLogonRight";

	/// <summary>
	/// The policy handle is always closed, even when adding the rights fails.
	/// </summary>
	public static void GrantAccountRights(SecurityIdentifier sid, params string[] privileges)
	{
		var hPolicy = LsaOpenPolicy();

		try
		{
			var privStrings = Array.ConvertAll(privileges, privilege => new LSA_UNICODE_STRING(privilege));
			ThrowIfError(LsaFunctions.LsaAddAccountRights(hPolicy, GetSidBytes(sid), privStrings, (uint) privileges.Length));
		}
		finally
		{
			// An error while closing is thrown from the finally block and replaces any exception
			// from LsaAddAccountRights.
			ThrowIfError(LsaFunctions.LsaClose(hPolicy));
		}
	}

	/// <summary>
	/// LSA returns NTSTATUS codes; they are converted to Win32 codes so Win32Exception can supply a
	/// readable message.
	/// </summary>
	/// <summary>
	/// The rights (privileges) the account holds in the local security policy; none when the
	/// account has no entry in it.
	/// </summary>
	public static string[] GetAccountRights(SecurityIdentifier sid)
	{
		var hPolicy = LsaOpenPolicy();

		try
		{
			var status = LsaFunctions.LsaEnumerateAccountRights(hPolicy, GetSidBytes(sid), out var rights, out var count);
			// STATUS_OBJECT_NAME_NOT_FOUND: the account holds no rights.
			if (status == 0xC0000034)
				return Array.Empty<string>();
			ThrowIfError(status);

			try
			{
				var result = new string[count];
				var size = System.Runtime.InteropServices.Marshal.SizeOf<LSA_UNICODE_STRING>();
				for (var i = 0; i < count; i++)
				{
					var entry = System.Runtime.InteropServices.Marshal.PtrToStructure<LSA_UNICODE_STRING>(rights + i * size);
					result[i] = entry.Buffer?.Substring(0, entry.Length / sizeof(char));
				}

				return result;
			}
			finally
			{
				LsaFunctions.LsaFreeMemory(rights);
			}
		}
		finally
		{
			ThrowIfError(LsaFunctions.LsaClose(hPolicy));
		}
	}

	private static void ThrowIfError(uint error)
	{
		if (error != 0)
		{
			var messageId = LsaFunctions.LsaNtStatusToWinError(error);
			throw new Win32Exception((int) messageId);
		}
	}

	private static byte[] GetSidBytes(SecurityIdentifier sid)
	{
		var buffer = new byte[sid.BinaryLength];
		sid.GetBinaryForm(buffer, 0);
		return buffer;
	}


	private static IntPtr LsaOpenPolicy() // => hPolicy
	{
		// Open LSA policy
		var qReq = default(LSA_OBJECT_ATTRIBUTES);
		// Requests every listed policy access right, so opening fails unless the caller has full
		// rights to the local policy.
		int access = /*POLICY_VIEW_LOCAL_INFORMATION*/0x00000001 | /*POLICY_VIEW_AUDIT_INFORMATION*/ 0x00000002 | /*POLICY_GET_PRIVATE_INFORMATION*/0x00000004 | /*POLICY_TRUST_ADMIN*/ 0x00000008 | /*POLICY_CREATE_ACCOUNT*/ 0x00000010 | /*POLICY_CREATE_SECRET*/ 0x00000020 | /*POLICY_CREATE_PRIVILEGE*/ 0x00000040 | /*POLICY_SET_DEFAULT_QUOTA_LIMITS*/ 0x00000080 | /*POLICY_SET_AUDIT_REQUIREMENTS*/ 0x00000100 | /*POLICY_AUDIT_LOG_ADMIN*/ 0x00000200 | /*POLICY_SERVER_ADMIN*/ 0x00000400 | /*POLICY_LOOKUP_NAMES*/ 0x00000800 | /*POLICY_NOTIFICATION*/ 0x00001000;

		// A null system name opens the policy of the local machine.
		ThrowIfError(LsaFunctions.LsaOpenPolicy(IntPtr.Zero, ref qReq, access, out var hPolicy));

		return hPolicy;
	}
}
