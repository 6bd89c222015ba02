/*
 * Creates SFTP subsystems only when the context yields a file system whose root "/" exists.
 */
using Rebex.Net.Servers;
#pragma warning disable 618

internal class SftpProtocol : ServerProtocol
{
	public SftpProtocol() : base ("SFTP", "sftp", FileServerProtocol.Sftp) { }
	
	// protocol implementation

	internal override Subsystem TryCreateSubsystem(ILogger2 context, out string invalidCommandError)
	{
		invalidCommandError = null;

		IFileSystem mount = context.GetFileSystem();
		// With no file system, the method returns null and leaves the error text null.
		if (mount == null)
			return null;

		if (mount.GetItemInfo("/") == null)
		{
			invalidCommandError = "Virtual root directory does not exist.";
			return null;
		}

		return new SftpSubsystem(context, mount);
	}
}
