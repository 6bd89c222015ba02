#pragma warning disable 1591 // Missing XML comment

namespace Rebex.IO.Compression
{
	using System;
	using System.Runtime.Serialization;
	

	/// <summary>
	/// Represents an exception that is produced by the Rebex.Compression library.
	/// </summary>
	[Serializable()]
	public class ZipException: Exception
	{
		public override string ToString()
		{
			string s = base.ToString();
			// The trailing period is trimmed so the prefix can match the text the base ToString
			// produces; when it matches, the problem type is inserted right after the message.
			string message = StringFormatter.Format("{0}: {1}", new object[] { GetType().FullName, Message }).TrimEnd('.');
			if (s.StartsWith(message))
			{
				return s.Insert(
					message.Length,
					StringFormatter.Format(" ({0})", new object[] { ProblemType }));
			}
			return s;
		}

		private static string GetMessage(string message, ArchiveProblemType type)
		{
			return message;
		}


		public ArchiveProblemType ProblemType
		{
			get
			{
				// The problem type lives in Data, so an instance without that entry, such as one
				// created through the serialization constructor, reports OperationFailure.
				object o = Data["ProblemType"];
				if (o is ArchiveProblemType)
					return (ArchiveProblemType)o;
				return ArchiveProblemType.OperationFailure;
			}
		}

		public string ArchiveItemPath
		{
			get
			{
				return Data["ArchiveItemPath"] as string;
			}
		}

		public string ExternalItemPath
		{
			get
			{
				return Data["ExternalItemPath"] as string;
			}
		}

		public ZipException()
			: this(null, ArchiveProblemType.OperationFailure)
		{
		}


		public ZipException(string message)
			: this(message, ArchiveProblemType.OperationFailure)
		{
		}

		public ZipException(string message, Exception e)
			: this(message, e, ArchiveProblemType.OperationFailure, null, null)
		{
		}
		

		public ZipException(string message, Exception e, ArchiveProblemType type)
			: this(message, e, type, null, null)
		{
		}

		public ZipException(string message, ArchiveProblemType type)
			: this(message, null, type, null, null)
		{
		}

		public ZipException(string message, ArchiveProblemType type, string archiveItemPath, string externalItemPath)
			: this(message, null, type, archiveItemPath, externalItemPath)
		{
		}

		public ZipException(string message, Exception e, ArchiveProblemType type, string archiveItemPath, string externalItemPath)
			: base(GetMessage(message, type), e)
		{
			AdjustReportedVariousProblemInfo(type, archiveItemPath, externalItemPath);
		}

		private void AdjustReportedVariousProblemInfo(ArchiveProblemType type, string archiveItemPath, string externalItemPath)
		{
			// ExternalItemPath is stored as given, including null, while the archive path is
			// normalised below.
			Data["ProblemType"] = type;
			Data["ExternalItemPath"] = externalItemPath;
			
			// With a null archive path, no ArchiveItemPath entry is written and the property
			// returns null.
			if (archiveItemPath == null)
				return;

			// Forward slashes are converted to the local separator first, so the "./" check below
			// also matches on systems where the separator differs.
			if (ArgumentValidator.PathSeparator != '/')
				archiveItemPath = archiveItemPath.Replace('/', ArgumentValidator.PathSeparator);
			// Same normalisation as in the progress arguments: a leading "./" is removed, other
			// relative paths get a leading separator, and an empty path or "." becomes the
			// separator alone.
			if (archiveItemPath.Length > 0 && archiveItemPath != ".")
			{
				if (archiveItemPath.Length > 1 && archiveItemPath[0] == '.')
				{
					if (archiveItemPath[1] == ArgumentValidator.PathSeparator)
					{
						Data["ArchiveItemPath"] = archiveItemPath.Remove(0, 2);
						return;
					}
				}
				if (archiveItemPath[0] != ArgumentValidator.PathSeparator)
					Data["ArchiveItemPath"] = ArgumentValidator.PathSeparator + archiveItemPath;
				else
					Data["ArchiveItemPath"] = archiveItemPath;
			}
			else
				Data["ArchiveItemPath"] = (ArgumentValidator.PathSeparator).ToString();
		}


		/// <summary>
		/// Wraps another ZipException as the inner exception, keeping its message, problem type and
		/// both paths.
		/// </summary>
		internal ZipException(ZipException baseException)
			: base(baseException.Message, baseException)
		{
			AdjustReportedVariousProblemInfo(baseException.ProblemType, baseException.ArchiveItemPath, baseException.ExternalItemPath);
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="ZipException"/> class.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> with serialized data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination of the exception.</param>
		protected ZipException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context): base(info, context)
		{
		}
	}


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.Add"/> or
	/// <see cref="ZipArchive.AddAsync()"/> event of the <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipAddCompletedEventArgs : ZipOperationCompletedEventArgs
	{
		internal ZipAddCompletedEventArgs(ArchiveOperationResult result, Exception error, bool cancelled)
			: base(result, error, cancelled)
		{
		}
	}


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.Extract()"/> or
	/// <see cref="ZipArchive.ExtractAsync()"/> event of the <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipExtractCompletedEventArgs : ZipOperationCompletedEventArgs
	{
		internal ZipExtractCompletedEventArgs(ArchiveOperationResult result, Exception error, bool cancelled)
			: base(result, error, cancelled)
		{
		}
	}


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.Delete()"/> or
	/// <see cref="ZipArchive.DeleteAsync()"/> event of the <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipDeleteCompletedEventArgs : ZipOperationCompletedEventArgs
	{
		internal ZipDeleteCompletedEventArgs(ArchiveOperationResult result, Exception error, bool cancelled)
			: base(result, error, cancelled)
		{
		}
	}


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.Save()"/> or
	/// <see cref="ZipArchive.SaveAsync()"/> event of the <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipSaveCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		internal ZipSaveCompletedEventArgs(Exception error, bool cancelled)
			: base(error, cancelled, null)
		{
		}
	}


	/// <summary>
	///	Provides information about and data for the <see cref="ZipArchive.Move(string)"/> or
	/// <see cref="ZipArchive.MoveAsync(string)"/> operation of the <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipMoveCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		internal ZipMoveCompletedEventArgs(Exception error, bool cancelled)
			: base(error, cancelled, null)
		{
		}
	}


	/// <summary>
	/// Provides information about and data for the event <see cref="ZipArchive.GetItemsCompleted"/>
	/// of the <see cref="ZipArchive"/>.
	/// </summary>
	[Serializable()]
	public class ZipGetItemsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		ZipItemCollection _result;


		/// <summary>
		/// Gets the result collection of the GetItems operation.
		/// </summary>
		/// <value>The result collection of the GetItems operation.</value>
		public ZipItemCollection Result
		{
			get
			{
				// Reading Result rethrows the operation's error, or reports cancellation, before
				// any result is returned.
				RaiseExceptionIfNecessary();
				return _result;
			}
		}


		internal ZipGetItemsCompletedEventArgs(ZipItemCollection result, Exception error, bool cancelled)
			: base(error, cancelled, null)
		{
			_result = result;
		}
	}


	/// <summary>
	/// Contains results of a Delete, Add or Extract operation.
	/// </summary>
	[Serializable]
	public abstract class ZipOperationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{
		ArchiveOperationResult _result;

		/// <summary>
		/// Gets the result of the operation.
		/// </summary>
		public ArchiveOperationResult Result
		{
			get
			{
				// As with the listing result, Result throws when the operation failed or was
				// cancelled, so callers should check Error and Cancelled first.
				RaiseExceptionIfNecessary();
				return _result;
			}
		}


		internal ZipOperationCompletedEventArgs(ArchiveOperationResult result, Exception error, bool cancelled)
			: base(error, cancelled, null)
		{
			_result = result;
		}
	}
}

#pragma warning restore 1591
