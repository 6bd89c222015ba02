using System;

/// <summary>
/// File transfer event data.
/// </summary>
public class FileTransferEventArgs : EventArgs
{
	private readonly ClientSession connection;

	private readonly VirtualPathHost session;

	private readonly FileRequest request;

	private readonly long byteCount;

	private readonly bool isOverwrite;

	/// <summary>
	/// Gets the client session.
	/// </summary>
	public ClientSession Connection
	{
		get
		{
			return this.connection;
		}
	}

	/// <summary>
	/// Gets the source path of the request.
	/// </summary>
	public string SourcePath
	{
		get
		{
			return this.request.VirtualPath;
		}
	}

	/// <summary>
	/// Gets the target path of the request.
	/// </summary>
	public string TargetPath
	{
		get
		{
			return this.request.FullPath;
		}
	}

	/// <summary>
	/// Gets the server connection.
	/// </summary>
	public VirtualPathHost Session
	{
		get
		{
			return this.session;
		}
	}

	/// <summary>
	/// Gets the byte count of the transfer.
	/// </summary>
	public long ByteCount
	{
		get
		{
			return this.byteCount;
		}
	}

	/// <summary>
	/// Gets a value indicating whether the transfer overwrites.
	/// </summary>
	public bool IsOverwrite
	{
		get
		{
			return this.isOverwrite;
		}
	}

	/// <summary>
	/// Paths come from the file request at read time, and the byte count and overwrite flag are
	/// fixed at construction.
	/// </summary>
	internal FileTransferEventArgs(ClientSession clientSession, VirtualPathHost host, FileRequest fileRequest, long count, bool overwrite)
	{
		this.connection = clientSession;
		this.session = host;
		this.request = fileRequest;
		this.byteCount = count;
		this.isOverwrite = overwrite;
	}
}
