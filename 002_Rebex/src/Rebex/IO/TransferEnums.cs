/*
 * Defines the transfer enums: batch problem reactions as flags with named combinations, checksum
 * algorithms, and the states and actions reported while deleting, transferring and traversing
 * items.
 */
using System;

namespace Rebex.IO
{
	/// <summary>
	/// The combined members are unions of the single bits: SkipRename 33 = 1 | 32, SkipRetryRename
	/// 97 = 1 | 32 | 64, SkipRetryFollowLink 193 = 1 | 64 | 128, and AllOverwrites 1052 = 4 | 8 |
	/// 16 | 1024.
	/// </summary>
	[Flags]
	internal enum BatchProblemReactions : int
	{
		Skip = 1,
		Append = 2,
		Overwrite = 4,
		OverwriteIfOlder = 8,
		OverwriteIfDifferentSize = 16,
		Rename = 32,
		Retry = 64,
		FollowLink = 128,
		Cancel = 256,
		Resume = 512,
		OverwriteIfDifferentChecksum = 1024,
		Fail = 32768,
		SkipRename = 33,
		SkipRetry = 65,
		SkipRetryRename = 97,
		SkipRetryFollowLink = 193,
		AllOverwrites = 1052,
	}

	public enum ChecksumAlgorithm : int
	{
		SHA1 = 1,
		SHA256 = 3,
		SHA384 = 4,
		SHA512 = 5,
		MD5 = 7,
		SHA224 = 2,
		CRC32 = 9,
	}

	public enum DeleteProgressState : int
	{
		FileDeleting = 1,
		FileDeleted = 2,
		DirectoryProcessing = 3,
		DirectoryDeleted = 4,
		DeleteCompleted = 5,
	}

	internal enum ItemType : int
	{
		File = 0,
		Directory = 1,
		Device = 2,
		Offline = 3,
	}

	public enum OverwriteCondition : int
	{
		None = 0,
		SizeDiffers = 1,
		Older = 2,
		ChecksumDiffers = 4,
	}

	public enum TransferAction : int
	{
		Uploading = 1,
		Downloading = 2,
		Deleting = 3,
		Listing = 4,
	}

	public enum TransferProblemReaction : int
	{
		Cancel = 1,
		Fail = 2,
		Skip = 4,
		Retry = 8,
		Overwrite = 16,
		Rename = 32,
		Resume = 64,
		FollowLink = 128,
	}

	public enum TransferProgressState : int
	{
		DirectoryProcessing = 1,
		FileTransferring = 2,
		FileTransferred = 3,
		DataBlockProcessed = 4,
		TransferCompleted = 5,
	}

	public enum TraversingState : int
	{
		HierarchyRetrieving = 1,
		HierarchyRetrieved = 2,
		DirectoryRetrieving = 3,
		DirectoryRetrieved = 4,
	}
}
