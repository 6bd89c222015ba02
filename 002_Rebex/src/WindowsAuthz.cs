/*
 * Answers file-access and logon-right questions for a Windows account identified by a SID. The
 * static constructor creates one process-wide Authz resource manager. ComputeAccessRights gets the
 * granted bits for a path and SID, tests Read, Write and Delete one by one through HandleRight,
 * and ORs the results. GetServiceAccessRights runs the same check for the SFTP service's account.
 * Logon rights are read and granted through LsaRights, and failures surface as Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;
using Rebex.SftpServer;

internal static partial class WindowsAuthz
{
	private const string AuthZ = "authz.dll";

	private static readonly IntPtr ResourceManager;

	[DllImport("advapi32.dll", EntryPoint = "GetNamedSecurityInfo", CharSet = CharSet.Auto)]
	private static extern int GetNamedSecurityInfo(
		[MarshalAs(UnmanagedType.LPTStr)] string pObjectName,
		ObjectKind objectType,
		SecurityInformation securityInformation,
		out IntPtr sidOwner,
		out IntPtr sidGroup,
		out IntPtr dacl,
		out IntPtr sacl,
		out IntPtr ppSecurityDescriptor
	);

	[DllImport("authz.dll", EntryPoint = "AuthzInitializeContextFromSid", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool AuthzInitializeContextFromSid(int Flags, IntPtr UserSid, IntPtr AuthzResourceManager, IntPtr ExpirationTime, LocallyUniqueId Identitifier, IntPtr DynamicGroupArgs, out IntPtr AuthzClientContext);

	[DllImport("authz.dll", EntryPoint = "AuthzFreeResourceManager", SetLastError = true)]
	private static extern bool AuthzFreeResourceManager(IntPtr rm);

	[DllImport("authz.dll", EntryPoint = "AuthzInitializeResourceManager", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool AuthzInitializeResourceManager(int flags, IntPtr pfnAccessCheck, IntPtr pfnComputeDynamicGroups, IntPtr pfnFreeDynamicGroups, string name, out IntPtr rm);

	[DllImport("authz.dll", EntryPoint = "AuthzAccessCheck", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
	private static extern bool AuthzAccessCheck(
		int flags,
		IntPtr hAuthzClientContext,
		ref AccessRequest request,
		IntPtr hAuditEvent,
		IntPtr pSecurityDescriptor,
		byte[] pOptionalSecurityDescriptors,
		int OptionalSecurityDescriptorCount,
		ref AccessReply reply,
		out IntPtr hAuthzAccessCheckResults);

	[DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
	private static extern IntPtr LocalFree(
		IntPtr hMem
	);

	/// <summary>
	/// Runs once, on first use of the type. If resource manager creation fails, the exception
	/// becomes a TypeInitializationException, and every later use of the class fails too.
	/// </summary>
	static WindowsAuthz()
	{
		if (!AuthzInitializeResourceManager(1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out ResourceManager))
			throw CreateWin32Exception();
	}

	public static bool IsServiceLogonAllowed(SecurityIdentifier sid)
	{
		return LsaRights.GetSidPrivileges(sid).Contains(LsaRights.ServiceLogonRight);
	}

	public static string TranslateSidToAccountName(SecurityIdentifier sid)
	{
		// Translate throws IdentityNotMappedException when the SID cannot be resolved to an
		// account name.
		var resolveResult = sid.Translate(typeof(NTAccount));

		var enumResult = resolveResult.Value;
		return enumResult;
	}

	public static FileAccessRights ComputeAccessRights(string path, SecurityIdentifier sid, FileAccessRights rights)
	{
		var evaluation = default(AccessEvaluation);
		evaluation.RequestedRights = rights;

		var result = FileAccessRights.None;
		// Each requested right is checked on its own against these granted bits. Rights that were
		// not requested contribute nothing, so requesting None yields None.
		evaluation.GrantedRights = GetGrantedRights(sid, path);

		result |= HandleRight(FileAccessRights.Read, PacketFlags.Compressed, ref evaluation);
		result |= HandleRight(FileAccessRights.Write, PacketFlags.Fragmented | PacketFlags.Acknowledged, ref evaluation);
		result |= HandleRight(FileAccessRights.Delete, PacketFlags.Extended, ref evaluation);

		return result;
	}

	public static FileAccessRights? GetServiceAccessRights(string path, FileAccessRights rights)
	{
		// Returns null, rather than throwing, when no service definition or no SID for it is
		// found.
		ServiceDefinition serviceDefinition = ServiceDefinitions.GetSftpServiceDefinition(false);
		var sid = serviceDefinition != null ? ServiceDefinitions.GetSecurityIdentifier(serviceDefinition) : null;
		if (sid == null)
			return null;

		return ComputeAccessRights(path, sid, rights);
	}

	public static void GrantServiceLogonRight(SecurityIdentifier sid)
	{
		LsaRights.GrantAccountRights(sid, LsaRights.ServiceLogonRight);
	}

	private static void ThrowIfError(int error)
	{
		if (error != 0)
			CreateWin32Exception(error);
	}

	/// <summary>
	/// Never returns normally: it throws itself, which is why ThrowIfError works without a throw of
	/// its own. With no code given it reads the last Win32 error, which is meaningful only right
	/// after a call declared with SetLastError = true.
	/// </summary>
	internal static Exception CreateWin32Exception(int? error = null)
	{
		error ??= Marshal.GetLastWin32Error();
		throw new Win32Exception(error.Value);
	}

	private static FileAccessRights HandleRight(FileAccessRights test, PacketFlags flag, ref AccessEvaluation evaluation)
	{
		return evaluation.RequestedRights.HasFlag(test) == false
			? FileAccessRights.None
			: evaluation.GrantedRights.HasFlag(flag)
				? FileAccessRights.None
				: test;
	}

	private enum AttributeValueType
	{
		Invalid = 0,
		Integer = 1,
		UnsignedInteger = 2,
		Fqbn = 4
	}

	/// <summary>
	/// Sequential layout keeps the field order for native marshalling. The pointer fields are
	/// IntPtr, so their size follows the process bitness.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct AccessReply
	{
		public int ResultLength;
		public IntPtr GrantedAccess;
		public IntPtr ErrorCodes;
		public IntPtr ResultFlags;
	}

	private struct AccessRequest
	{
		public int ResultListLength;
		public byte[] SidBytes;
		public SecurityAttributeValue[] SecurityAttributes;
		public int ObjectTypeCount;
		public IntPtr Reserved;
	}

	/// <summary>
	/// Two 32-bit halves, low part first, packed on 4 bytes to match the native LUID layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
	private struct LocallyUniqueId
	{
		public uint LowPart;

		public int HighPart;
	}

	private struct SecurityAttributeValue
	{
		private AttributeValueType Type;
		private int Count;
		private IntPtr Value;
	}

	/// <summary>
	/// Flag values combine with bitwise OR to choose which parts of a security descriptor a query
	/// returns.
	/// </summary>
	[Flags]
	private enum SecurityInformation : uint
	{
		OwnerSecurityInformation = 1,
		GroupSecurityInformation = 2,
		DaclSecurityInformation = 4,
		SaclSecurityInformation = 8,
		UnprotectedSaclSecurityInformation = 0x10000000,
		UnprotectedDaclSecurityInformation = 0x20000000,
		ProtectedSaclSecurityInformation = 0x40000000,
		ProtectedDaclSecurityInformation = 0x80000000
	}

	private enum ObjectKind
	{
		UnknownObjectType = 0,
		FileObject = 1
	}

	/// <summary>
	/// Auto layout is allowed because this struct is used only in managed code and is never passed
	/// to native calls.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct AccessEvaluation
	{
		public FileAccessRights RequestedRights;

		public PacketFlags GrantedRights;
	}
}
