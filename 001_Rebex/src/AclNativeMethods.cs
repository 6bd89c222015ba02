/*
 * Checks what a Windows account may do to a file by running the Authorization API's access check
 * against the file's security descriptor. It also reads and grants the account's service logon
 * right through LsaRights. The static constructor creates one resource manager, and every access
 * check reuses it. GetEffectiveAccess turns the granted mask into OpenFlags, GetDeniedAccess
 * inverts that result, and GetFileAccessRights keeps, through CheckRight, only the requested
 * rights that are not denied. Off Windows no resource manager is created and the service check
 * grants everything requested.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Rebex.SftpServer;

internal static partial class AclNativeMethods
{
	private const string AuthzDll = "authz.dll";

	/// <summary>
	/// Set once by the static constructor on Windows and shared by every client context that
	/// GetEffectiveAccess creates; it stays IntPtr.Zero elsewhere.
	/// </summary>
	private static readonly IntPtr s_resourceManager;

	[DllImport("advapi32.dll", EntryPoint = "GetNamedSecurityInfo", CharSet = CharSet.Auto)]
	private static extern int GetNamedSecurityInfo(string objectName, SeObjectKind objectType,
	                                               SecurityInformationFlags securityInfo, out IntPtr ownerSid,
	                                               out IntPtr groupSid, out IntPtr dacl, out IntPtr sacl,
	                                               out IntPtr securityDescriptor);

	[DllImport(AuthzDll, EntryPoint = "AuthzInitializeContextFromSid", CharSet = CharSet.Unicode, SetLastError = true,
		CallingConvention = CallingConvention.StdCall)]
	private static extern bool AuthzInitializeContextFromSid(int flags, IntPtr userSid, IntPtr resourceManager,
	                                                         IntPtr expirationTime, LocallyUniqueId identifier,
	                                                         IntPtr dynamicGroupArgs, out IntPtr clientContext);

	[DllImport(AuthzDll, EntryPoint = "AuthzFreeResourceManager", SetLastError = true)]
	private static extern bool AuthzFreeResourceManager(IntPtr resourceManager);

	[DllImport(AuthzDll, EntryPoint = "AuthzInitializeResourceManager", CharSet = CharSet.Unicode, SetLastError = true,
		CallingConvention = CallingConvention.StdCall)]
	private static extern bool AuthzInitializeResourceManager(int flags, IntPtr accessCheck, IntPtr computeDynamicGroups,
	                                                          IntPtr freeDynamicGroups, string name,
	                                                          out IntPtr resourceManager);

	[DllImport(AuthzDll, EntryPoint = "AuthzAccessCheck", ExactSpelling = true, CharSet = CharSet.Unicode,
		SetLastError = true)]
	private static extern bool AuthzAccessCheck(int flags, IntPtr clientContext, ref AuthzAccessRequest request,
	                                            IntPtr auditEvent, IntPtr securityDescriptor,
	                                            byte[] optionalSecurityDescriptorArray,
	                                            int optionalSecurityDescriptorCount, ref AuthzAccessReply reply,
	                                            out IntPtr auditInfo);

	[DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
	private static extern IntPtr LocalFree(IntPtr memory);

	static AclNativeMethods()
	{
		// The authorization library exists only on Windows; elsewhere the access checks take the
		// non-Windows path of GetServiceFileAccessRights.
		if (!OperatingSystem.IsWindows())
			return;

		// A failure here is thrown from the static constructor, so the type cannot initialize and
		// every later use of it fails with a TypeInitializationException.
		if (!AuthzInitializeResourceManager(1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out s_resourceManager))
		{
			throw CreateWin32Exception();
		}
	}

	public static bool HasServiceLogonRight(SecurityIdentifier sid)
	{
		// The right name must match exactly, by default string equality, one of the names
		// LsaRights returns for the account.
		return LsaRights.GetAccountRights(sid).Contains("SeServiceLogonRight");
	}

	public static string GetAccountName(SecurityIdentifier sid)
	{
		// Translate throws IdentityNotMappedException when the SID cannot be mapped to an account
		// name.
		var account = (NTAccount) sid.Translate(typeof(NTAccount));
		return account.Value;
	}

	/// <summary>
	/// Returns only rights that were requested and whose matching OpenFlags bits are absent from
	/// the value GetDeniedAccess yields for this SID and path. Example: requesting Read | Delete when only
	/// OpenFlags.OwnerRead is set returns Read.
	/// </summary>
	public static FileAccessRights GetFileAccessRights(string path, SecurityIdentifier sid,
	                                                   FileAccessRights requestedRights)
	{
		// The state bundles the requested rights with the denied flags, so each CheckRight call
		// needs only one right and one flag.
		var state = new AccessCheckState();
		state.Rights = requestedRights;

		var ret = FileAccessRights.None;
		// The full Windows access check runs once here; the CheckRight calls below only test bits
		// of its result.
		state.Source = GetDeniedAccess(sid, path);
		ret |= CheckRight(FileAccessRights.Read, OpenFlags.Read, ref state);
		// Write is reported only when neither Write nor Append is set, so each bit is checked on its
		// own.
		ret |= CheckRight(FileAccessRights.Write, OpenFlags.Write, ref state) &
		       CheckRight(FileAccessRights.Write, OpenFlags.Append, ref state);
		// Delete is carried in the OwnerRead bit, because that is where GetDeniedAccess puts a
		// missing delete grant.
		ret |= CheckRight(FileAccessRights.Delete, OpenFlags.OwnerRead, ref state);
		return ret;
	}

	public static FileAccessRights? GetServiceFileAccessRights(string path, FileAccessRights requestedRights)
	{
		// Off Windows the service stand-in runs the server as the current user, whose access the
		// file system itself checks, so every requested right is reported as granted.
		if (!OperatingSystem.IsWindows())
			return requestedRights;

		// With no SFTP service definition, or no SID for it, null tells the caller the rights are
		// unknown rather than none.
		var definition = ServiceDefinitions.GetSftpDefinition(false);
		var sid = definition != null ? ServiceDefinitions.GetSecurityIdentifier(definition) : null;
		if (sid == null)
		{
			return null;
		}

		return GetFileAccessRights(path, sid, requestedRights);
	}

	public static void GrantServiceLogonRight(SecurityIdentifier sid)
	{
		LsaRights.GrantAccountRights(sid, new[] {"SeServiceLogonRight"});
	}

	/// <summary>
	/// The access the account has to the file or folder, by the Windows access check of its
	/// security descriptor: read, write, append and delete as <see cref="OpenFlags"/>.
	/// </summary>
	public static OpenFlags GetEffectiveAccess(SecurityIdentifier sid, string path)
	{
		// The call fetches only owner, group and DACL, which the access check needs; no SACL is
		// read. It returns its error code instead of setting the last error, hence ThrowIfError.
		// If it throws, the try below was never entered and nothing needs freeing.
		ThrowIfError(GetNamedSecurityInfo(path, SeObjectKind.File,
			SecurityInformationFlags.OwnerSecurity | SecurityInformationFlags.GroupSecurity | SecurityInformationFlags.DaclSecurity,
			out _, out _, out _, out _, out var securityDescriptor));
		var sidBytes = new byte[sid.BinaryLength];
		sid.GetBinaryForm(sidBytes, 0);
		// The array is pinned so its address stays valid while the native context reads the SID
		// from it.
		var sidHandle = GCHandle.Alloc(sidBytes, GCHandleType.Pinned);
		// One 4-byte slot each for the granted mask and the error code, matching ResultListLength
		// = 1 below.
		var grantedAccessMask = Marshal.AllocHGlobal(sizeof(int));
		var error = Marshal.AllocHGlobal(sizeof(int));
		try
		{
			if (!AuthzInitializeContextFromSid(0, sidHandle.AddrOfPinnedObject(), s_resourceManager, IntPtr.Zero,
				    default(LocallyUniqueId), IntPtr.Zero, out var clientContext))
				throw CreateWin32Exception();

			// MAXIMUM_ALLOWED asks for every right the descriptor grants.
			var request = new AuthzAccessRequest { DesiredAccess = 0x02000000 };
			var reply = new AuthzAccessReply { ResultListLength = 1, GrantedAccessMask = grantedAccessMask, Error = error };
			if (!AuthzAccessCheck(0, clientContext, ref request, IntPtr.Zero, securityDescriptor, null, 0, ref reply, out _))
				throw CreateWin32Exception();

			// Example: a mask of 0x10003 yields Read | Write | Delete, and any granted bit not
			// tested below is dropped.
			var mask = Marshal.ReadInt32(grantedAccessMask);
			var flags = default(OpenFlags);
			if ((mask & 0x0001) != 0) flags |= OpenFlags.Read;   // FILE_READ_DATA
			if ((mask & 0x0002) != 0) flags |= OpenFlags.Write;  // FILE_WRITE_DATA
			if ((mask & 0x0004) != 0) flags |= OpenFlags.Append; // FILE_APPEND_DATA
			if ((mask & 0x10000) != 0) flags |= OpenFlags.Delete; // DELETE
			return flags;
		}
		finally
		{
			Marshal.FreeHGlobal(error);
			Marshal.FreeHGlobal(grantedAccessMask);
			sidHandle.Free();
			// The descriptor was allocated by GetNamedSecurityInfo and is released with LocalFree.
			LocalFree(securityDescriptor);
		}
	}

	/// <summary>
	/// The access the account lacks, in the flags that <see cref="GetFileAccessRights"/> tests:
	/// Read, Write and Append, and OwnerRead for delete.
	/// </summary>
	private static OpenFlags GetDeniedAccess(SecurityIdentifier sid, string path)
	{
		// Example: granted Read | Append with no Write gives denied Write | Append, so
		// GetFileAccessRights reports Read but not Write. An Append grant alone never yields
		// Write.
		var granted = GetEffectiveAccess(sid, path);
		var denied = default(OpenFlags);
		if (!granted.HasFlag(OpenFlags.Read)) denied |= OpenFlags.Read;
		if (!granted.HasFlag(OpenFlags.Write)) denied |= OpenFlags.Write | OpenFlags.Append;
		if (!granted.HasFlag(OpenFlags.Delete)) denied |= OpenFlags.OwnerRead;
		return denied;
	}

	private static void ThrowIfError(int result)
	{
		if (result != 0)
		{
			throw CreateWin32Exception(result);
		}
	}

	internal static Exception CreateWin32Exception(int? errorCode = null)
	{
		if (!errorCode.HasValue)
		{
			// Used when no code is passed; this relies on the imports declared with SetLastError =
			// true.
			errorCode = Marshal.GetLastWin32Error();
		}

		throw new Win32Exception(errorCode.Value);
	}

	/// <summary>
	/// Yields the right only when it was requested and its flag is absent from the denied set.
	/// Example: requesting Read with Source = Write gives Read; with Source = Read it gives None.
	/// </summary>
	private static FileAccessRights CheckRight(FileAccessRights right, OpenFlags flags, ref AccessCheckState state)
	{
		if (state.Rights.HasFlag(right) && !state.Source.HasFlag(flags))
		{
			return right;
		}

		return FileAccessRights.None;
	}

	private enum ObjectTypeLevel
	{
		None = 0,
		Level1 = 1,
		Level2 = 2,
		Level4 = 4,
	}

	/// <summary>
	/// AuthzAccessCheck fills this through the buffers GetEffectiveAccess allocates; the fields
	/// keep the native structure's order, since structs marshal sequentially by default.
	/// </summary>
	private struct AuthzAccessReply
	{
		public int ResultListLength;
		public IntPtr GrantedAccessMask;
		public IntPtr SaclEvaluationResults;
		public IntPtr Error;
	}

	/// <summary>
	/// GetEffectiveAccess sets only DesiredAccess, so the other fields stay null or zero.
	/// </summary>
	private struct AuthzAccessRequest
	{
		public int DesiredAccess;
		public byte[] PrincipalSelfSid;
		public ObjectTypeListEntry[] ObjectTypeList;
		public int ObjectTypeListLength;
		public IntPtr OptionalArguments;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
	private struct LocallyUniqueId
	{
		public uint LowPart;
		public int HighPart;
	}

	private struct ObjectTypeListEntry
	{
		private ObjectTypeLevel Level;
		private int Sbz;
		private IntPtr ObjectType;
	}

	[Flags]
	private enum SecurityInformationFlags : uint
	{
		OwnerSecurity = 1u,
		GroupSecurity = 2u,
		DaclSecurity = 4u,
		SaclSecurity = 8u,
		GenericAll = 268435456u,
		GenericExecute = 536870912u,
		GenericWrite = 1073741824u,
		GenericRead = 2147483648u,
	}

	private enum SeObjectKind
	{
		Unknown = 0,
		File = 1,
	}

	[StructLayout(LayoutKind.Auto)]
	private struct AccessCheckState
	{
		public FileAccessRights Rights;
		public OpenFlags Source;
	}
}
