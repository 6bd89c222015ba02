/*
 * Reads a symbolic link's target by calling the C library readlink with a pinned, null-terminated
 * UTF-8 copy of the path and a pinned 32768-byte buffer. The returned byte count is then decoded
 * as UTF-8.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


internal static class SymlinkResolver
{
	/// <exception cref="IOException"/>
	public static string ReadSymlinkTarget(string path)
	{
		const int bufferSize = 32768;

		byte[] buffer = new byte[bufferSize];

		GCHandle bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
		
		GCHandle pathHandle = GCHandle.Alloc(
			TextEncodings.Utf8.GetBytes(path + "\0"), GCHandleType.Pinned);

		try {
			IntPtr result = readlink(
				pathHandle.AddrOfPinnedObject(), bufferHandle.AddrOfPinnedObject(),
				new IntPtr(bufferSize));

			int length = result.ToInt32();

			// readlink returns -1 on failure, and SetLastError lets the errno it set be read back
			// here.
			if ((length < 0) || (length > bufferSize))
            {
				int errno = Marshal.GetLastWin32Error();

				throw new IOException(
					"Unable to determine symlink path (error code " + errno.ToString() + ")."
				);
			}

			return TextEncodings.Utf8.GetString(buffer, 0, length);
		}

		finally {
			bufferHandle.Free();
			pathHandle.Free();
		}
	}

	[DllImport("libc", SetLastError = true)]
	private static extern IntPtr readlink(IntPtr path, IntPtr buffer, IntPtr bufferSize);
}
