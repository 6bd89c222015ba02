/*
 * Checks enum arguments against the values each one accepts, and throws an out-of-range exception
 * from ArgumentHelper, carrying the parameter name, when a value falls outside. MapOperationMode
 * converts three legacy traversal modes to TransferMode, and HasItemType tests whether an item
 * type's bits overlap a filter. Range checks cast to uint, so a negative value wraps to a large
 * number and fails the same upper-bound test. Switch-based checks accept only the members they
 * list.
 */
using System;
using Rebex.IO.Compression;

/// <summary>
/// The <see cref="EnumValidator"/> class checks and converts enum values.
/// </summary>
internal static class EnumValidator
{
	/// <summary>
	/// Converts <see cref="LegacyTraversalMode"/> enum value to <see cref="TransferMode"/> value.
	/// </summary>
	/// <param name="mode">A <see cref="LegacyTraversalMode"/> value to convert.</param>
	/// <returns>A <see cref="TransferMode"/> value.</returns>
	public static TransferMode MapOperationMode(LegacyTraversalMode mode)
	{
		switch (mode)
		{
			case LegacyTraversalMode.Recursive: return TransferMode.Recursive;
			case LegacyTraversalMode.NonRecursive: return TransferMode.NonRecursive;
			case LegacyTraversalMode.MatchFilesDeep: return TransferMode.MatchFilesDeep;
			// Any value other than the three mapped members throws instead of falling back to a
			// default mode.
			default: throw ArgumentHelper.CreateOutOfRangeException("mode", mode, "Invalid enum value.");
		}
	}

	public static void ValidateArchiveFlags(ItemTypeFilter filter, string name)
	{
		// OR-ing with All leaves All unchanged only when the filter sets no bit outside All, so
		// any combination of defined flags, including none, passes and a stray bit fails.
		if ((filter | ItemTypeFilter.All) != ItemTypeFilter.All)
			throw ArgumentHelper.CreateOutOfRangeException(name, filter, "Invalid enum value.");
	}

	public static void ValidateOperationMode(LegacyTraversalMode mode, string name)
	{
		// Accepts the contiguous range from zero up to NonRecursive, plus MatchFilesDeep as a
		// single extra value; anything else throws, including negatives, which wrap under the uint
		// cast.
		if ((uint)mode <= (uint)LegacyTraversalMode.NonRecursive || mode == LegacyTraversalMode.MatchFilesDeep)
			return;
		throw ArgumentHelper.CreateOutOfRangeException(name, mode, "Invalid enum value.");
	}

	public static void ValidateAccessMode(AccessMode3 mode, string name)
	{
		if ((uint)mode > (uint)AccessMode3.ReadWrite)
			throw ArgumentHelper.CreateOutOfRangeException(name, mode, "Invalid enum value.");
	}

	public static void ValidateCopyMode(ArchiveState state, string name)
	{
		if ((uint)state > (uint)ArchiveState.Open)
			throw ArgumentHelper.CreateOutOfRangeException(name, state, "Invalid enum value.");
	}

	public static void ValidateSeekKind(SeekKind seekKind, string name)
	{
		if ((uint)seekKind > (uint)SeekKind.End)
			throw ArgumentHelper.CreateOutOfRangeException(name, seekKind, "Invalid enum value.");
	}

	public static void ValidateTextMode(ExtractMode mode, string name)
	{
		if ((uint)mode > (uint)ExtractMode.Text)
			throw ArgumentHelper.CreateOutOfRangeException(name, mode, "Invalid enum value.");
	}

	public static void ValidateLevelKind(LevelKind level, string name)
	{
		if ((uint)level > (uint)LevelKind.Maximum)
			throw ArgumentHelper.CreateOutOfRangeException(name, level, "Invalid enum value.");
	}

	public static void ValidateProblemAction(ArchiveProblemActions action, string name)
	{
		// This is an explicit list rather than a range, so only the raw values of these named
		// members pass.
		switch (action)
		{
			case ArchiveProblemActions.Skip:
			case ArchiveProblemActions.Overwrite:
			case ArchiveProblemActions.OverwriteIfOlder:
			case ArchiveProblemActions.OverwriteIfDifferentSize:
			case ArchiveProblemActions.Rename:
			case ArchiveProblemActions.Retry:
			case ArchiveProblemActions.FollowLink:
			case ArchiveProblemActions.Cancel:
			case ArchiveProblemActions.OverwriteIfDifferentChecksum:
			case ArchiveProblemActions.ThrowException:
				return;
			default:
				throw ArgumentHelper.CreateOutOfRangeException(name, action, "Invalid enum value.");
		}
	}

	public static void ValidateVersionKind(LegacyActionOnExisting action, string name)
	{
		if ((uint)action > (uint)LegacyActionOnExisting.Rename)
			throw ArgumentHelper.CreateOutOfRangeException(name, action, "Invalid enum value.");
	}

	public static void ValidateFlagLevel(ArchiveOpenMode openMode, string name)
	{
		// Same shape as the traversal check: zero through Truncate, plus Append on its own.
		if ((uint)openMode <= (uint)ArchiveOpenMode.Truncate || openMode == ArchiveOpenMode.Append)
			return;
		throw ArgumentHelper.CreateOutOfRangeException(name, openMode, "Invalid enum value.");
	}

	public static void ValidateStreamMode(AccessMode2 mode, string name)
	{
		if ((uint)mode > (uint)AccessMode2.ReadWrite)
			throw ArgumentHelper.CreateOutOfRangeException(name, mode, "Invalid enum value.");
	}

	public static void ValidateCompressionMethod(CompressionMethod method, string name)
	{
		// Members are compared one by one, so any value besides these three fails.
		if (method != CompressionMethod.Stored && method != CompressionMethod.Deflate && method != CompressionMethod.Deflate64)
			throw ArgumentHelper.CreateOutOfRangeException(name, method, "Invalid enum value.");
	}

	public static void ValidateEncryptionAlgorithm(EncryptionAlgorithm algorithm, string name)
	{
		// Only raw values 0 through 5 pass; the bound is a literal, not a member name.
		if ((uint)algorithm > 5u)
			throw ArgumentHelper.CreateOutOfRangeException(name, algorithm, "Invalid enum value.");
	}

	public static void ValidatePasswordAction(ArchivePasswordActions action, string name)
	{
		// Subtracting 1 before the unsigned compare accepts raw values 1 and 2: 0 becomes -1,
		// wraps to the uint maximum and fails, and 3 becomes 2, which exceeds 1; Cancel passes
		// separately.
		if ((uint)(action - 1) > 1u &&
			action != ArchivePasswordActions.Cancel)
			throw ArgumentHelper.CreateOutOfRangeException(name, action, "Invalid enum value.");
	}

	public static void ValidatePriorityMode(CloseMode mode, string name)
	{
		if ((uint)mode > (uint)CloseMode.Abort)
			throw ArgumentHelper.CreateOutOfRangeException(name, mode, "Invalid enum value.");
	}

	public static void ValidateStoreKind(ProtocolFeatures features, string name)
	{
		switch (features)
		{
			case ProtocolFeatures.None:
			case ProtocolFeatures.Basic:
			case ProtocolFeatures.Extended:
			case ProtocolFeatures.Secure:
			case ProtocolFeatures.All:
				return;
			default:
				throw ArgumentHelper.CreateOutOfRangeException(name, features, "Invalid enum value.");
		}
	}

	public static void ValidateMethodKind(ListingFormat format, string name)
	{
		switch (format)
		{
			case ListingFormat.Auto:
			case ListingFormat.Unix:
			case ListingFormat.Windows:
			case ListingFormat.Dos:
			case ListingFormat.Machine:
			case ListingFormat.Netware:
			case ListingFormat.Mlsd:
				return;
			// Vms is a defined member yet is refused with ArgumentException, unlike undefined
			// values, which get the out-of-range exception.
			case ListingFormat.Vms:
				throw new ArgumentException(StringFormatter.Format("Enum value '{0}' is not supported.", new object[] { format }), name);
			default:
				throw ArgumentHelper.CreateOutOfRangeException(name, format, "Invalid enum value.");
		}
	}

	/// <summary>
	/// Returns <c>true</c>, when <paramref name="itemType"/> is
	/// included in the <paramref name="itemTypes"/>, otherwise returns <c>false</c>.
	/// </summary>
	public static bool HasItemType(ItemTypeFilter itemTypes, ArchiveItemType itemType)
		=> ((int)itemTypes & (int)itemType) != 0;
}
