/*
 * Holds a string in the Windows LSA counted-string layout for native calls: byte lengths plus a
 * wide-character buffer.
 */
using System.Runtime.InteropServices;

namespace Rebex.SftpServer.Util.Acl.Native
{
    internal struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        [MarshalAs(UnmanagedType.LPWStr)] public string Buffer;

        public LSA_UNICODE_STRING(string s)
        {
            // Lengths are in bytes, not characters, and exclude a terminator: "abc" gives 3 × 2 =
            // 6 for both fields.
            Length = (ushort) (s.Length * sizeof(char));
            MaximumLength = (ushort) (s.Length * sizeof(char));
            Buffer = s;
        }
    }
}
