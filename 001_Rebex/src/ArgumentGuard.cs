using System;

/// <summary>
/// Checks of the archive options' enum arguments.
/// </summary>
internal static class ArgumentGuard
{
	public static void qdc(HostSystemKind value, string paramName)
	{
		if (!Enum.IsDefined(typeof(HostSystemKind), value))
		{
			throw ArgumentChecks.ttd(paramName, value, "Invalid enum value.");
		}
	}

	public static void qde(CharsetMode value, string paramName)
	{
		if (!Enum.IsDefined(typeof(CharsetMode), value))
		{
			throw ArgumentChecks.ttd(paramName, value, "Invalid enum value.");
		}
	}

	public static void qcz(ArchiveMode value, string paramName)
	{
		if (!Enum.IsDefined(typeof(ArchiveMode), value))
		{
			throw ArgumentChecks.ttd(paramName, value, "Invalid enum value.");
		}
	}

	public static void qda(TransferMethod value, string paramName)
	{
		if (!Enum.IsDefined(typeof(TransferMethod), value))
		{
			throw ArgumentChecks.ttd(paramName, value, "Invalid enum value.");
		}
	}
}
