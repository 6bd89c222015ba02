/*
 * Static guards check enum arguments against the members each one accepts and throw an
 * ArgumentOutOfRangeException built by ArgumentChecks when a value falls outside that set. They
 * return nothing on success. One member is instead rejected with an ArgumentException as
 * unsupported. Alongside the guards are a converter from LegacyTraversalMode to ArchiveMode and a
 * bit test on ItemTypeFilter. The methods keep no state and can be called in any order.
 */
using System;

internal static class ArgumentValidator2
{
	/// <summary>
	/// Only the three listed legacy members map to an ArchiveMode, each to its like-named or paired
	/// member; any other value falls to the default clause and throws.
	/// </summary>
	public static ArchiveMode ConvertFileMode(LegacyTraversalMode mode)
	{
		switch (mode)
		{
		default:
			throw ArgumentChecks.CreateArgumentOutOfRangeException("mode", mode, "Invalid enum value.");
		case LegacyTraversalMode.MatchFilesDeep:
			return ArchiveMode.frm;
		case LegacyTraversalMode.NonRecursive:
			return ArchiveMode.NonRecursive;
		case LegacyTraversalMode.Recursive:
			return ArchiveMode.Recursive;
		}
	}

	public static void ValidateItemFlags(ItemTypeFilter value, string paramName)
	{
		// ORing with All leaves All unchanged only if value sets no bit outside it; for example,
		// if All were 0b0111, then 0b1001 | 0b0111 = 0b1111, which differs from All and throws.
		// Zero and any combination of All's own bits pass.
		if ((value | ItemTypeFilter.All) != ItemTypeFilter.All)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateFileMode(LegacyTraversalMode value, string paramName)
	{
		if (value != LegacyTraversalMode.Recursive && value != LegacyTraversalMode.NonRecursive && value != LegacyTraversalMode.MatchFilesDeep)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateSeekMode(ArchiveAction value, string paramName)
	{
		// Comparing with 0 accepts the enum's zero value whether or not a member is named for it,
		// so a default-initialized argument passes here and in the other guards written this way.
		if (value != 0 && value != ArchiveAction.Rewrite && value != ArchiveAction.Close)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateOpenMode(ArchiveState value, string paramName)
	{
		if (value != 0 && value != ArchiveState.Delayed)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateShareMode(LegacyLinkAction value, string paramName)
	{
		if (value != 0 && value != LegacyLinkAction.jif && value != LegacyLinkAction.jie)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateAccessMode(AccessMode3 value, string paramName)
	{
		if (value != 0 && value != AccessMode3.Skip)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateLockMode(CommentRuleSet value, string paramName)
	{
		if (value != 0 && value != CommentRuleSet.Always && value != CommentRuleSet.Disabled)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateProblemActions(Rebex.IO.Compression.ArchiveProblemActions value, string paramName)
	{
		// Listed values return early and anything else drops out of the switch to the throw below,
		// so a value added to the enum is rejected until it is listed here. The cast 4 is accepted
		// as a raw number next to the named members.
		switch (value)
		{
		case Rebex.IO.Compression.ArchiveProblemActions.ThrowException:
		case Rebex.IO.Compression.ArchiveProblemActions.Cancel:
		case Rebex.IO.Compression.ArchiveProblemActions.Retry:
		case Rebex.IO.Compression.ArchiveProblemActions.Skip:
		case (Rebex.IO.Compression.ArchiveProblemActions)4:
		case Rebex.IO.Compression.ArchiveProblemActions.Rename:
		case Rebex.IO.Compression.ArchiveProblemActions.FollowLink:
		case Rebex.IO.Compression.ArchiveProblemActions.OverwriteIfOlder:
		case Rebex.IO.Compression.ArchiveProblemActions.OverwriteIfDifferentSize:
		case Rebex.IO.Compression.ArchiveProblemActions.OverwriteIfDifferentChecksum:
			return;
		}
		throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
	}

	public static void ValidateCopyMode(LegacyActionOnExisting value, string paramName)
	{
		if (value != 0 && value != LegacyActionOnExisting.jkt && value != LegacyActionOnExisting.jkr && value != LegacyActionOnExisting.jkq && value != LegacyActionOnExisting.Rename)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateFlushMode(ArchiveOpenMode value, string paramName)
	{
		if (value != 0 && value != ArchiveOpenMode.CreateNew && value != ArchiveOpenMode.Create && value != ArchiveOpenMode.Open && value != ArchiveOpenMode.Truncate)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateBufferMode(AccessMode2 value, string paramName)
	{
		if (value != 0 && value != AccessMode2.Read && value != AccessMode2.Restricted)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateCompressionMethod(Rebex.IO.Compression.CompressionMethod value, string paramName)
	{
		// Unlike most guards here, there is no separate check for 0, so only the three named
		// members pass. The same holds for the encryption and password guards below.
		if (value != Rebex.IO.Compression.CompressionMethod.Store && value != Rebex.IO.Compression.CompressionMethod.Deflate && value != Rebex.IO.Compression.CompressionMethod.Deflate64)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateEncryptionAlgorithm(Rebex.IO.Compression.EncryptionAlgorithm value, string paramName)
	{
		if (value != Rebex.IO.Compression.EncryptionAlgorithm.None && value != Rebex.IO.Compression.EncryptionAlgorithm.Aes128 && value != Rebex.IO.Compression.EncryptionAlgorithm.Aes192 && value != Rebex.IO.Compression.EncryptionAlgorithm.Aes256 && value != Rebex.IO.Compression.EncryptionAlgorithm.Unknown && value != Rebex.IO.Compression.EncryptionAlgorithm.Zip20)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidatePasswordActions(Rebex.IO.Compression.ArchivePasswordActions value, string paramName)
	{
		if (value != Rebex.IO.Compression.ArchivePasswordActions.UsePassword && value != Rebex.IO.Compression.ArchivePasswordActions.SkipFile && value != Rebex.IO.Compression.ArchivePasswordActions.Cancel)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateTextMode(CloseMode value, string paramName)
	{
		if (value != 0 && value != CloseMode.LeaveOpen)
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateCodePage(CodePage value, string paramName)
	{
		// The default clause comes first, but a switch matches by value rather than position, so
		// only the five listed members reach the break.
		switch (value)
		{
		default:
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		case CodePage.None:
		case CodePage.npo:
		case CodePage.npp:
		case CodePage.npq:
		case CodePage.All:
			break;
		}
	}

	public static void ValidateItemKind(ActionOnExistingFiles value, string paramName)
	{
		// The seven listed members pass. vkh is a defined member and is rejected with an
		// ArgumentException that names the value. Every other value gets the out-of-range
		// exception.
		switch (value)
		{
		case ActionOnExistingFiles.Rename:
		case ActionOnExistingFiles.OverwriteDifferentChecksum:
		case ActionOnExistingFiles.ThrowException:
		case ActionOnExistingFiles.SkipAll:
		case ActionOnExistingFiles.OverwriteAll:
		case ActionOnExistingFiles.OverwriteOlder:
		case ActionOnExistingFiles.OverwriteDifferentSize:
			break;
		case ActionOnExistingFiles.vkh:
			throw new ArgumentException(StringFormatter.Format("Enum value '{0}' is not supported.", value), paramName);
		default:
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	/// <summary>
	/// The result is true when flags and itemType share at least one set bit, so an itemType with
	/// several bits matches if any one of them is present. A zero on either side always gives
	/// false.
	/// </summary>
	public static bool HasItemType(ItemTypeFilter flags, Rebex.IO.Compression.ArchiveItemType itemType)
	{
		return ((int)flags & (int)itemType) != 0;
	}
}
