/*
 * Carries a string for LSA calls, with both lengths counted in bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Rebex.SftpServer.Util.Acl.Native
{
	internal struct LSA_UNICODE_STRING
	{
		public UInt16 Length;
		public UInt16 MaximumLength;

		[MarshalAs(UnmanagedType.LPWStr)]
		public string Buffer;

		public LSA_UNICODE_STRING(string s)
		{
			// Example: "abc" gives 6. Past 32767 characters the UInt16 cast wraps, and a null s
			// throws.
			Length           = (UInt16) (s.Length * sizeof(char));
			MaximumLength    = (UInt16) (s.Length * sizeof(char));
			Buffer           = s;
		}
	}
}
