/*
 * Mirrors the native LSA object attributes record, with fields in declared order, so it can be
 * passed by reference when opening an LSA policy.
 */
using System;
using System.Runtime.InteropServices;

namespace Rebex.SftpServer.Util.Acl.Native
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct LSA_OBJECT_ATTRIBUTES
    {
        public UInt32 Length;
        public IntPtr RootDirectory;
        public LSA_UNICODE_STRING ObjectName;
        public UInt32 Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }
}
