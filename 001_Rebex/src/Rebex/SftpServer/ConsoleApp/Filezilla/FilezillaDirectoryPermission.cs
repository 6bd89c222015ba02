namespace Rebex.SftpServer.ConsoleApp.Filezilla
{
	/// <summary>
	/// The permission options of a directory in a FileZilla Server configuration
	/// (&lt;Option Name="FileRead"&gt;1&lt;/Option&gt; and so on); each has its own nonzero value.
	/// </summary>
	public enum FilezillaDirectoryPermission
	{
		FileRead = 1,
		FileWrite = 2,
		FileDelete = 4,
		FileAppend = 8,
		DirCreate = 16,
		DirDelete = 32,
		DirList = 64,
		DirSubdirs = 128,
		IsHome = 256,
		AutoCreate = 512
	}
}
