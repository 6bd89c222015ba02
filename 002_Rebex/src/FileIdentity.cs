/*
 * Decides whether two paths name the same file on Windows by opening each one with CreateFile and
 * comparing the volume serial number and file index that GetFileInformationByHandle reports.
 * AreSameFile calls GetFileHandle once per path, and that helper opens, queries and disposes its
 * handle before returning, so no handle outlives a call. A failed open or query throws rather than
 * returning false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Provides method to distinguish file references under Windows.
/// </summary>
internal static class FileIdentity
{
	/// <summary>
	/// Passed as the flags so CreateFile can open directories as well as files.
	/// </summary>
	private const FileAttributes FileFlagBackupSemantics = (FileAttributes)0x02000000;

	/// <summary>
	/// The field order and 4-byte packing mirror the native structure the query fills.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	private struct FileInformation
	{
		public uint FileAttributes;
		public FILETIME CreationTime;
		public FILETIME LastAccessTime;
		public FILETIME LastWriteTime;
		public uint VolumeSerialNumber;
		public uint FileSizeHigh;
		public uint FileSizeLow;
		public uint NumberOfLinks;
		public uint FileIndexHigh;
		public uint FileIndexLow;
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, ref FileInformation lpFileInformation);
	
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
	private static extern SafeFileHandle CreateFile([MarshalAs(UnmanagedType.LPTStr)] string filename, [MarshalAs(UnmanagedType.U4)] FileAccess access, 
		[MarshalAs(UnmanagedType.U4)] FileShare share, IntPtr securityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition, 
		[MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes, IntPtr templateFile);

	/// <summary>
	/// Gets information about whether two files are the same using by handle GetFileInformationByHandle.
	/// </summary>
	/// <param name="file1">The current file.</param>
	/// <param name="file2">The file to compare with.</param>
	/// <returns><c>true</c> if files ARE the same; otherwise <c>false</c>.</returns>
	public static bool AreSameFile(string file1, string file2)
	{
		var file1Handle = GetFileHandle(file1);
		var file2Handle = GetFileHandle(file2);

		// Both file index halves and the volume serial number must match, because equal indexes on
		// different volumes are different files.
		return file1Handle.FileIndexHigh == file2Handle.FileIndexHigh && file1Handle.FileIndexLow == file2Handle.FileIndexLow
		                                                                && file1Handle.VolumeSerialNumber == file2Handle.VolumeSerialNumber;
	}

	private static FileInformation GetFileHandle(string file)
	{
		// Access zero asks for no read or write rights, only a handle to query.
		var safeHandle = CreateFile(file, 0, FileShare.None, IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);

		try
		{
			if (safeHandle.IsInvalid)
			{
				// An invalid handle throws from the last Win32 error, so a missing path never
				// yields empty information.
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}

			var fileInfo = new FileInformation();

			if (!GetFileInformationByHandle(safeHandle, ref fileInfo))
			{
				throw new IOException("GetFileInformationByHandle has failed on path " + file);
			}

			return fileInfo;
		}
		finally
		{
			safeHandle?.Dispose();
		}
	}
}
