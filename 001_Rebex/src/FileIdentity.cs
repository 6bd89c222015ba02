/*
 * Decides whether two paths name the same file or directory on Windows by opening each one and
 * comparing the volume serial number and the 64-bit file index the system reports for it.
 * GetFileInfo opens a handle, queries it and disposes it before returning, so AreSameFile holds no
 * handles afterwards. A failure to open or query either path throws instead of returning false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;

#nullable enable

internal static class FileIdentity
{
    /// <summary>
    /// Passing this flag lets CreateFile open directories as well as ordinary files.
    /// </summary>
    private const FileAttributes FileFlagBackupSemantics = (FileAttributes)0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile([MarshalAs(UnmanagedType.LPTStr)] string lpFileName,
        [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
        [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
        [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

    /// <summary>
    /// The native query fills this record by position, so the field order and types must stay as
    /// they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FileInformation
    {
        public uint Attributes;
        public ComTypes.FILETIME CreationTime;
        public ComTypes.FILETIME LastAccessTime;
        public ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    private static FileInformation GetFileInfo(string fileName)
    {
        // A desired access of 0 asks for no read or write rights, only for a handle whose metadata
        // can be queried.
        var handle = CreateFile(fileName, 0, FileShare.None, IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);
        try
        {
            // An invalid handle is turned into the exception mapped from the last Win32 error,
            // such as file not found.
            if (handle.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            var info = default(FileInformation);
            if (!GetFileInformationByHandle(handle, ref info)) throw new IOException("GetFileInformationByHandle has failed on path " + fileName);

            return info;
        }
        finally
        {
            if (handle != null) handle.Dispose();
        }
    }


    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle hFile, ref FileInformation lpFileInformation);
    public static bool AreSameFile(string file1, string file2)
    {
        var info1 = GetFileInfo(file1);
        var info2 = GetFileInfo(file2);

        // The index is split into high and low halves and is only unique within a volume, hence
        // the serial number check; two hard links to one file compare equal.
        return info1.FileIndexHigh == info2.FileIndexHigh
            && info1.FileIndexLow == info2.FileIndexLow
            && info1.VolumeSerialNumber == info2.VolumeSerialNumber;
    }
}
