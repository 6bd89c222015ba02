using System;

/// <summary>
/// Checks of the archive options' enum arguments.
/// </summary>
internal static class ArgumentGuard
{
	public static void ValidateHostSystemKind(HostSystemKind value, string paramName)
	{
		// An integer cast to the enum that no member declares, such as (ArchiveMode)7, fails.
		// Aliases pass because their values are declared.
		if (!Enum.IsDefined(typeof(HostSystemKind), value))
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateCharsetMode(CharsetMode value, string paramName)
	{
		if (!Enum.IsDefined(typeof(CharsetMode), value))
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateArchiveMode(ArchiveMode value, string paramName)
	{
		if (!Enum.IsDefined(typeof(ArchiveMode), value))
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}

	public static void ValidateTransferMethod(TransferMethod value, string paramName)
	{
		if (!Enum.IsDefined(typeof(TransferMethod), value))
		{
			throw ArgumentChecks.CreateArgumentOutOfRangeException(paramName, value, "Invalid enum value.");
		}
	}
}
