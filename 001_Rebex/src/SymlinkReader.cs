using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Reads the targets of symbolic links on Linux.
/// </summary>
internal static class SymlinkReader {
    [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern IntPtr readlink(IntPtr path, IntPtr buf, IntPtr bufsiz);

    /// <summary>
    /// Reads the target of a symbolic link.
    /// </summary>
    /// <param name="path">The path to read the link from.</param>
    /// <returns>Returns the path the link points to.</returns>
    public static string ReadSymlinkTarget(string path) {
        byte[] buf = null;
        GCHandle bufHandle = default;
        try {
            const int bufLen = 32768;
            buf = new byte[bufLen];

            // Pinned so the native call writes into memory the collector cannot move.
            bufHandle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            // The path is passed as UTF-8 with an explicit terminator because readlink expects a
            // NUL-terminated C string and the managed string has none.
            GCHandle pathHandle = GCHandle.Alloc(Encoding.UTF8.GetBytes(path + "\0"), GCHandleType.Pinned);
            try {
                IntPtr retPtr = readlink(pathHandle.AddrOfPinnedObject(), bufHandle.AddrOfPinnedObject(), new IntPtr(bufLen));
                int ret = retPtr.ToInt32();
                // readlink returns -1 on failure and never adds a terminator, so a non-negative
                // count is the exact number of bytes to decode.
                if (ret < 0 || ret > bufLen) {
                    // Must be read right after the call, before other work can overwrite the saved
                    // error code.
                    int lastError = Marshal.GetLastWin32Error();
                    throw new IOException("Unable to determine symlink path (error code " + lastError + ").");
                }
                else {
                    return Encoding.UTF8.GetString(buf, 0, ret);
                }
            } finally {
                pathHandle.Free();
            }
        } finally {
            bufHandle.Free();
        }
    }
}
