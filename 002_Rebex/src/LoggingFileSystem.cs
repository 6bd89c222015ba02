/*
 * Wraps a native file system for one server session so that each file operation is first checked
 * through server event handlers and then logged with its outcome. Each interface method attaches
 * the session context, calls Authorize with the channel flags and operation it needs, forwards to
 * the native file system, and writes a debug entry from a finally block so failures are logged
 * too. Opened files and directory listings are returned inside nested wrappers that re-enter the
 * session context for each call, count bytes or items, and on release log the close and raise
 * transfer events through the owner.
 */
using System;
using System.IO;

using Rebex;
using Rebex.IO;

internal class LoggingFileSystem : ISessionClient
{
	private readonly Server2 server;
	private readonly SessionContext session;
	private readonly NativeFileSystem fileSystem;
	private readonly VirtualRootLocation location;
	private readonly ILogger2 logger;
	/// <summary>
	/// Read once from the server settings at construction; LoggingDirectory consults it when
	/// deciding whether to skip entries flagged Hidden.
	/// </summary>
	private readonly bool showHidden;
	/// <summary>
	/// Permission that GetItemInfo is authorized with: List when the settings ask for it, otherwise
	/// Read.
	/// </summary>
	private readonly ChannelFlags2 infoFlags;

	/// <summary>
	/// Creates a new file system wrapper that authorizes and logs each operation.
	/// </summary>
	public LoggingFileSystem(Server2 server, SessionContext session, ISessionClient inner, string rootPath, VirtualRootLocation location, ILogger2 logger)
	{
		this.server = server;
		this.session = session;
		this.location = location;
		this.logger = logger;
		this.showHidden = server.Settings.ShowHiddenItems;
		this.infoFlags = server.Settings.UseListPermissionForItemInfo ? ChannelFlags2.List : ChannelFlags2.Read;

		// The native file system is built while the session is attached, so its construction runs
		// within that session's context.
		using (session.Attach())
		{
			this.fileSystem = new NativeFileSystem(rootPath, inner);
		}
	}

	/// <summary>
	/// Returns text describing the result of an operation.
	/// </summary>
	internal static string ToResultText(bool success)
	{
		if (!success)
			return "failure";
		return "success";
	}

	/// <summary>
	/// Asks the custom event handler whether the operation is permitted.
	/// </summary>
	private void Authorize(string path, ChannelFlags2 flags, FileOperation operation)
	{
		// Any exception from the channel info lookup or from the handler is logged and counted as
		// a denial, so a throwing handler never grants access; a denial surfaces as
		// FileSystemException2 with PermissionDenied.
		bool allowed;
		try
		{
			ChannelInfo info = this.fileSystem.GetChannelInfo(path);
			allowed = this.server.OnAuthenticationRequested(this.session, this.location, info, flags, operation);
		}
		catch (Exception ex)
		{
			this.logger.Write(LogLevel.Error, "Error inside custom event handler: {0}.", new object[] { ex });
			allowed = false;
		}

		if (!allowed)
			throw new FileSystemException2(ResponseCode.PermissionDenied);
	}

	/// <summary>
	/// Handler exceptions are caught and logged here, so a failing event handler cannot disrupt the
	/// stream release that triggers it.
	/// </summary>
	private void RaiseDownloaded(string path, long bytes, bool success)
	{
		try
		{
			ChannelInfo info = this.fileSystem.GetChannelInfo(path);
			this.server.OnTransferStarted(this.session, this.location, info, bytes, success);
		}
		catch (Exception ex)
		{
			this.logger.Write(LogLevel.Error, "Error inside custom event handler: {0}.", new object[] { ex });
		}
	}

	private void RaiseUploaded(string path, long bytes, bool success)
	{
		try
		{
			ChannelInfo info = this.fileSystem.GetChannelInfo(path);
			this.server.OnTransferCompleted(this.session, this.location, info, bytes, success);
		}
		catch (Exception ex)
		{
			this.logger.Write(LogLevel.Error, "Error inside custom event handler: {0}.", new object[] { ex });
		}
	}

	IStateReader ISessionClient.EnumerateEntries(string path, string pattern)
	{
		using (this.session.Attach())
		{
			// success is set only after both authorization and enumeration return; on any throw
			// the finally logs failure and the exception still propagates.
			bool success = false;
			try
			{
				Authorize(path, ChannelFlags2.List, FileOperation.ListDirectory);
				IStateReader entries = this.fileSystem.EnumerateEntries(path, pattern);
				success = true;
				return new LoggingDirectory(this, entries, path);
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Opening directory '{0}': {1}.", new object[] { path, ToResultText(success) });
			}
		}
	}

	IStreamChannel ISessionClient.OpenHandle(string path, AccessMode mode, OpenFlags access)
	{
		using (this.session.Attach())
		{
			// An access value matching none of the cases leaves flags at zero, so only the bits
			// added by the mode switch are requested.
			ChannelFlags2 flags = 0;
			switch (access)
			{
				case OpenFlags.Read:
					flags = ChannelFlags2.Read;
					break;
				case OpenFlags.Write:
					flags = ChannelFlags2.Write;
					break;
				case OpenFlags.ReadWrite:
					flags = ChannelFlags2.Read | ChannelFlags2.Write;
					break;
			}

			// isNew stays null when whether a file gets created depends on its existence. For
			// example, mode Create with access Write yields Write|Create and isNew true, while
			// mode Open with access Read yields only Read and isNew false.
			bool? isNew = null;
			switch (mode)
			{
				case AccessMode.CreateNew:
					flags |= ChannelFlags2.Create;
					isNew = true;
					break;
				case AccessMode.Create:
					flags |= ChannelFlags2.Write | ChannelFlags2.Create;
					isNew = true;
					break;
				case AccessMode.Open:
					isNew = false;
					break;
				case AccessMode.OpenOrCreate:
					flags |= ChannelFlags2.Create;
					break;
				case AccessMode.Truncate:
					flags |= ChannelFlags2.Write;
					isNew = true;
					break;
			}

			bool success = false;
			try
			{
				Authorize(path, flags, FileOperation.OpenFile);

				// find out whether the file is going to be created
				if (this.server.HasTransferCompleted && !isNew.HasValue)
				{
					// Only OpenOrCreate or an unmatched mode reaches this lookup; a null result
					// means the file does not exist yet and will be created. When the lookup is
					// skipped, GetValueOrDefault below treats the file as existing.
					FileEntry2 info = this.fileSystem.GetItemInfo(path);
					isNew = info == null;
				}

				IStreamChannel stream = this.fileSystem.OpenHandle(path, mode, access);
				success = true;
				return new LoggingFileStream(this, stream, path, isNew.GetValueOrDefault());
			}
			finally
			{
				// Mode and access are cast to the System.IO FileMode and FileAccess enums for how
				// they appear in the log text.
				this.logger.Write(LogLevel.Debug, "Opening file '{0}' ({1}, {2}): {3}.", new object[] { path, (FileMode)mode, (FileAccess)access, ToResultText(success) });
			}
		}
	}

	void ISessionClient.CreateDirectory(string path)
	{
		using (this.session.Attach())
		{
			bool success = false;
			try
			{
				Authorize(path, ChannelFlags2.Create, FileOperation.CreateDirectory);
				this.fileSystem.CreateDirectory(path);
				success = true;
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Creating directory '{0}': {1}.", new object[] { path, ToResultText(success) });
			}
		}
	}

	void ISessionClient.RemoveFile(string path)
	{
		using (this.session.Attach())
		{
			bool success = false;
			try
			{
				Authorize(path, ChannelFlags2.Delete, FileOperation.DeleteDirectory);
				this.fileSystem.RemoveFile(path);
				success = true;
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Removing directory '{0}': {1}.", new object[] { path, ToResultText(success) });
			}
		}
	}

	void ISessionClient.RemoveDirectory(string path)
	{
		using (this.session.Attach())
		{
			bool success = false;
			try
			{
				Authorize(path, ChannelFlags2.Delete, FileOperation.DeleteFile);
				this.fileSystem.RemoveDirectory(path);
				success = true;
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Deleting file '{0}': {1}.", new object[] { path, ToResultText(success) });
			}
		}
	}

	FileEntry2 ISessionClient.GetItemInfo(string path)
	{
		using (this.session.Attach())
		{
			FileEntry2 info = null;
			bool success = false;
			try
			{
				Authorize(path, this.infoFlags, FileOperation.GetItemInfo);
				info = this.fileSystem.GetItemInfo(path);
				success = true;
			}
			finally
			{
				// A lookup that succeeds but returns null is logged as not found instead of
				// success; the null is still returned to the caller.
				string result = (success && info == null) ? "not found" : ToResultText(success);
				this.logger.Write(LogLevel.Debug, "Getting item info on '{0}': {1}.", new object[] { path, result });
			}
			return info;
		}
	}

	void ISessionClient.SetItemInfo(string path, FileEntry2 value)
	{
		using (this.session.Attach())
		{
			Authorize(path, ChannelFlags2.Write, FileOperation.SetItemInfo);
			bool success = false;
			try
			{
				this.fileSystem.SetItemInfo(path, value);
				success = true;
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Setting item info on '{0}': {1}.", new object[] { path, ToResultText(success) });
			}
		}
	}

	void ISessionClient.CopyItem(string sourcePath, string destinationPath)
	{
		using (this.session.Attach())
		{
			bool success = false;
			try
			{
				// The destination is authorized before the source, and a denial on either stops
				// before anything is copied.
				Authorize(destinationPath, ChannelFlags2.Write | ChannelFlags2.Create, FileOperation.OpenFile);
				Authorize(sourcePath, ChannelFlags2.Read, FileOperation.OpenFile);
				this.fileSystem.CopyItem(sourcePath, destinationPath);
				success = true;
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Copying '{0}' to '{1}': {2}.", new object[] { sourcePath, destinationPath, ToResultText(success) });
			}
		}
	}

	void ISessionClient.MoveItem(string oldPath, string newPath)
	{
		using (this.session.Attach())
		{
			bool success = false;
			try
			{
				// Move permissions are checked only when the server reports an authentication
				// handler; otherwise the move goes straight to the native file system.
				if (this.server.HasAuthenticationRequested)
				{
					FileEntry2 info = this.fileSystem.GetItemInfo(oldPath);
					// A directory move is authorized as creating a directory at the new path and
					// deleting one at the old path; anything else, including a source that does
					// not exist, is authorized as a file write at the new path plus a file delete
					// at the old path.
					if (info != null && info.ItemType == ItemType.Directory)
					{
						Authorize(newPath, ChannelFlags2.Create, FileOperation.CreateDirectory);
						Authorize(oldPath, ChannelFlags2.Delete, FileOperation.DeleteDirectory);
					}
					else
					{
						Authorize(newPath, ChannelFlags2.Write | ChannelFlags2.Create, FileOperation.OpenFile);
						Authorize(oldPath, ChannelFlags2.Delete, FileOperation.DeleteFile);
					}
				}

				this.fileSystem.MoveItem(oldPath, newPath);
				success = true;
			}
			finally
			{
				this.logger.Write(LogLevel.Debug, "Renaming '{0}' to '{1}': {2}.", new object[] { oldPath, newPath, ToResultText(success) });
			}
		}
	}

	PathFormat ISessionClient.GetVolumeInfo()
	{
		return this.fileSystem.GetVolumeInfo();
	}

	/// <summary>
	/// The nested wrappers dispose this attachment around each call so their inner operations run
	/// in the session context.
	/// </summary>
	private IDisposable EnterContext()
	{
		return this.session.Attach();
	}

	private void Log(LogLevel level, string format, params object[] args)
	{
		this.logger.Write(level, format, args);
	}

	/// <summary>
	/// File stream wrapper that counts transferred bytes and logs operations.
	/// </summary>
	private class LoggingFileStream : IStreamChannel, IFlowControl
	{
		private LoggingFileSystem owner;
		private readonly IStreamChannel inner;
		private readonly string path;
		private long bytesWritten;
		/// <summary>
		/// Null until the first Read2 call, so the download event fires only for streams that were
		/// read, even if every read returned zero bytes.
		/// </summary>
		private long? bytesRead;
		private readonly bool isNew;

		public IStreamChannel BaseStream
		{
			get { return this.inner; }
		}

		public string Path
		{
			get { return this.path; }
		}

		public LoggingFileStream(LoggingFileSystem owner, IStreamChannel inner, string path, bool isNew)
		{
			this.owner = owner;
			this.inner = inner;
			this.path = path;
			this.isNew = isNew;
		}

		public int Read2(byte[] buffer, int offset, int count)
		{
			using (this.owner.EnterContext())
			{
				count = this.inner.Read2(buffer, offset, count);
				// For example, reads returning 100 and then 0 bytes leave bytesRead at 100, and it
				// is non-null from the first call on.
				this.bytesRead = this.bytesRead.GetValueOrDefault() + count;
				return count;
			}
		}

		public void Write3(byte[] buffer, int offset, int count)
		{
			using (this.owner.EnterContext())
			{
				this.inner.Write3(buffer, offset, count);
				this.bytesWritten += count;
			}
		}

		public long Seek2(SeekMode origin, long offset)
		{
			using (this.owner.EnterContext())
			{
				return this.inner.Seek2(origin, offset);
			}
		}

		public void ApplyInfo(FileEntry2 value)
		{
			using (this.owner.EnterContext())
			{
				bool success = false;
				try
				{
					this.inner.ApplyInfo(value);
					success = true;
				}
				finally
				{
					this.owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", this.path, ToResultText(success));
				}
			}
		}

		public void ReleaseResources(bool aborted)
		{
			// The inner stream is released inside the session context and the close is logged
			// either way; if the release throws, the exception propagates and neither transfer
			// event is raised.
			bool success = false;
			try
			{
				using (this.owner.EnterContext())
				{
					this.inner.ReleaseResources(aborted);
				}
				success = true;
			}
			finally
			{
				this.owner.Log(LogLevel.Debug, "Closing file '{0}': {1}.", this.path, ToResultText(success));
			}

			if (this.bytesRead.HasValue)
				this.owner.RaiseDownloaded(this.path, this.bytesRead.Value, !aborted);

			// An upload event fires for any file opened as new, even with nothing written, and for
			// an existing file that received at least one byte; the success flag reflects only
			// whether the transfer was aborted.
			if (this.isNew || this.bytesWritten > 0)
				this.owner.RaiseUploaded(this.path, this.bytesWritten, !aborted);
		}

		public void Flush()
		{
			this.inner.Flush();
		}
	}

	/// <summary>
	/// Directory listing wrapper that hides items and logs operations.
	/// </summary>
	private class LoggingDirectory : IStateReader, IFlowControl
	{
		private readonly LoggingFileSystem owner;
		private readonly IStateReader inner;
		private readonly string path;
		/// <summary>
		/// Counts every entry pulled from the inner reader, including hidden entries that were
		/// skipped, so the logged total can exceed the number returned.
		/// </summary>
		private int count;

		public string Path
		{
			get { return this.path; }
		}

		public LoggingDirectory(LoggingFileSystem owner, IStateReader inner, string path)
		{
			this.owner = owner;
			this.inner = inner;
			this.path = path;
		}

		public void ApplyInfo(FileEntry2 value)
		{
			using (this.owner.EnterContext())
			{
				bool success = false;
				try
				{
					this.inner.ApplyInfo(value);
					success = true;
				}
				finally
				{
					this.owner.Log(LogLevel.Debug, "Setting item info on '{0}': {1}.", this.path, ToResultText(success));
				}
			}
		}

		public FileEntry2 GetNextItem()
		{
			// When hidden items are not shown, the loop keeps pulling entries until one lacks the
			// Hidden flag or the inner reader returns null at the end.
			bool showHidden = this.owner.showHidden;
			using (this.owner.EnterContext())
			{
				FileEntry2 item;
				do
				{
					item = this.inner.GetNextItem();
					if (item == null)
						return null;

					this.count++;

					if (showHidden)
						break;
				}
				while ((item.Flags & PermissionFlags2.Hidden) != 0);

				return item;
			}
		}

		public void ReleaseResources(bool aborted)
		{
			bool success = false;
			try
			{
				using (this.owner.EnterContext())
				{
					this.inner.ReleaseResources(aborted);
				}
				success = true;
			}
			finally
			{
				// The suffix pluralizes the count, giving 1 item but 0 items or 3 items.
				this.owner.Log(LogLevel.Debug, "Closing directory '{0}': {1} ({2} item{3} enumerated).", this.path, ToResultText(success), this.count, this.count == 1 ? "" : "s");
			}
		}
	}
}
