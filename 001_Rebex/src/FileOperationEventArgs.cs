using System;
using Rebex.Net.Servers;

/// <summary>
/// File system operation event data.
/// </summary>
public class FileOperationEventArgs : EventArgs
{
	private readonly ClientSession connection;
	private readonly VirtualPathHost session;
	private readonly FileRequest request;
	private readonly FileSystemOperation operation;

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

	private bool isAllowed;

	internal bool IsAllowed
	{
		get
		{
			return this.isAllowed;
		}
	}

	private readonly FileSystemHandler handler;

	/// <summary>
	/// Gets the file system handler.
	/// </summary>
	public FileSystemHandler Handler
	{
		get
		{
			return this.handler;
		}
	}

	/// <summary>
	/// Gets the requested file system operation.
	/// </summary>
	public FileSystemOperation Operation
	{
		get
		{
			return this.operation;
		}
	}

	internal FileOperationEventArgs(ClientSession clientSession, VirtualPathHost host, FileRequest fileRequest, FileSystemOperation fileOperation, FileSystemHandler fileHandler)
	{
		this.connection = clientSession;
		this.session = host;
		this.request = fileRequest;
		this.operation = fileOperation;
		this.handler = fileHandler;
		// isAllowed starts as true. Deny clears it, and the Mark methods recompute it from the
		// requested operation.
		isAllowed = true;
	}

	/// <summary>
	/// Sets the flag for all file system operations.
	/// </summary>
	public void Allow()
	{
		this.isAllowed = true;
	}

	/// <summary>
	/// Sets the flag when the given operation covers the requested one.
	/// </summary>
	/// <param name="operation">Operation.</param>
	public void MarkCoveredBy(FileSystemOperation operation)
	{
		// Treats operations as bit flags and is true when every requested bit is in the given set.
		// For example, requested 0b0110 with given 0b1110 gives ~given & requested = 0, so the
		// result is true. With given 0b0100, bit 0b0010 remains and the result is false.
		this.isAllowed = (~operation & this.operation) == 0;
	}

	/// <summary>
	/// Clears the flag for all file system operations.
	/// </summary>
	public void Deny()
	{
		this.isAllowed = false;
	}

	/// <summary>
	/// Sets the flag when the given operation does not intersect the requested one.
	/// </summary>
	/// <param name="operation">Operation.</param>
	public void MarkNotIntersecting(FileSystemOperation operation)
	{
		// True when no requested bit is present in the given set. For example, 0b0110 & 0b1000 is
		// 0, so the result is true.
		this.isAllowed = ((operation & this.operation) == 0);
	}
}
