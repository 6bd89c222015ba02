using System.ComponentModel;

/// <summary>
/// Protocols that a <see cref="FileServer"/> can bind to an end point.
/// </summary>
public enum FileServerProtocol
{
	Sftp = 1,
	/// <summary>
	/// Hidden from IntelliSense and designers, but still a valid value.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	Scp = 2,
	Shell = 3,
	Tunneling = 4,
}
