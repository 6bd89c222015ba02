/*
 * Declares advapi32 entry points for opening an LSA policy, granting and listing account rights,
 * and releasing what these calls hand back. A caller opens a policy handle, uses it for rights
 * calls, then closes it with LsaClose. The uint results are NTSTATUS values, which
 * LsaNtStatusToWinError converts to Win32 error codes.
 */
using System;
using System.Runtime.InteropServices;

namespace Rebex.SftpServer.Util.Acl.Native
{
    internal static class LsaFunctions
    {
        /// <summary>
        /// The account SID is passed as its raw bytes, marshaled as a pointer to the array.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true,
            PreserveSig = true)]
        public static extern uint LsaAddAccountRights(IntPtr policyHandle,
            [MarshalAs(UnmanagedType.LPArray)] byte[] accountSid,
            LSA_UNICODE_STRING[] userRights, uint countOfRights);

        [DllImport("advapi32.dll", SetLastError = true,
            PreserveSig = true)]
        public static extern uint LsaClose(IntPtr lsaHandle);

        /// <summary>
        /// userRights receives an LSA-allocated array of countOfRights strings, released afterwards
        /// with LsaFreeMemory.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true,
            PreserveSig = true)]
        public static extern uint LsaEnumerateAccountRights(IntPtr policyHandle,
            [MarshalAs(UnmanagedType.LPArray)] byte[] accountSid, out IntPtr userRights, out uint countOfRights);

        [DllImport("advapi32.dll", SetLastError = true,
            PreserveSig = true)]
        public static extern uint LsaFreeMemory(IntPtr buffer);

        [DllImport("advapi32.dll", SetLastError = true,
            PreserveSig = true)]
        public static extern uint LsaNtStatusToWinError(uint status);

        [DllImport("advapi32.dll", PreserveSig = true)]
        public static extern uint LsaOpenPolicy(
            IntPtr systemName,
            ref LSA_OBJECT_ATTRIBUTES objectAttributes,
            [In] int desiredAccess,
            out IntPtr policyHandle);

    }
}
