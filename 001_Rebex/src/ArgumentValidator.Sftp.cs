using System;

internal static partial class ArgumentValidator
{
	/// <summary>
	/// The line end of this platform, announced to SFTP clients.
	/// </summary>
	internal static string NewLine => Environment.NewLine;
}
