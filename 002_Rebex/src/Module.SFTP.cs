/// <summary>
/// Represents an SFTP module.
/// </summary>
internal class SftpModule : ServiceModule
{
	/// <summary>
	/// Initializes a new instance of the <see cref="SftpModule"/> class.
	/// </summary>
	public SftpModule()
		: base("SFTP", "sftp", ModuleKind.Ftp)
	{ }

	#region ServiceModule implementation

	internal override ChannelResult CreateSubsystem(ILogger2 request, out string errorMessage)
	{
		errorMessage = null;

		// get virtual root directory

		var rootDirectory = request.GetDirectory();
		// A null directory returns null with no error message, so callers get no reason text.
		if (rootDirectory == null)
			return null;

		// Checking the root item here turns a missing root into a readable error instead of a
		// failure inside the SFTP server.
		if (rootDirectory.GetItemInfo("/") == null)
		{
			errorMessage = "Virtual root directory does not exist.";
			return null;
		}

		// return new SFTP subsystem handler
		return new SftpServer2(request, rootDirectory);
	}

	#endregion
}
