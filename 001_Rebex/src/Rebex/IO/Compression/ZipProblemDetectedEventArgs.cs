using System;

namespace Rebex.IO.Compression
{
	/// <summary>
	/// Provides information about a content problem detected in a ZIP archive item.
	/// </summary>
	[Serializable]
	public class ZipProblemDetectedEventArgs : EventArgs
	{
		private ArchiveOperation _operation;
		private ZipException _exception;
		private ArchiveProblemActions _possibleActions;
		private ArchiveProblemActions _action;
		private long _archiveItemLength;
		private long _externalItemLength;
		private DateTime _archiveItemLastWriteTime;
		private DateTime _externalItemLastWriteTime;
		private string _newName;
		private char[] _invalidNameChars;

		/// <summary>
		/// Specifies what ZIP Archive operation caused the event to occur.
		/// </summary>
		public ArchiveOperation Operation { get { return _operation; } }

		/// <summary>
		/// Represents an exception detailing the content problem.
		/// </summary>
		public ZipException Exception { get { return _exception; } }

		/// <summary>
		/// Specifies the path of the archive item that cause this event.
		/// </summary>
		public string ArchiveItemPath { get { return _exception.ArchiveItemPath; } }

		/// <summary>
		/// Specifies the original length of the archive item that cause this event.
		/// </summary>
		public long ArchiveItemLength { get { return _archiveItemLength; } }

		/// <summary>
		/// Specifies the last write time of the archive item that cause this event.
		/// </summary>
		public DateTime ArchiveItemLastWriteTime { get { return _archiveItemLastWriteTime; } }

		/// <summary>
		/// Specifies the path of the external item (involved in the ZIP Archive operation) that cause this event.
		/// </summary>
		public string ExternalItemPath { get { return _exception.ExternalItemPath; } }

		/// <summary>
		/// Specifies the length of the external item that cause this event.
		/// </summary>
		public long ExternalItemLength { get { return _externalItemLength; } }

		/// <summary>
		/// Specifies the last write time of the external item that cause this event.
		/// </summary>
		public DateTime ExternalItemLastWriteTime { get { return _externalItemLastWriteTime; } }

		/// <summary>
		/// Specifies the cause or origin of the detected problem.
		/// </summary>
		public ArchiveProblemType ProblemType { get { return _exception.ProblemType; } }

		/// <summary>
		/// Specifies actions that can be used to solve the detected problem.
		/// </summary>
		public ArchiveProblemActions PossibleActions { get { return _possibleActions; } }

		/// <summary>
		/// Specifies what action should be applied to solve the detected problem.
		/// </summary>
		/// <exception cref="InvalidOperationException">This exception occurs when the specified action cannot be selected.</exception>
		public ArchiveProblemActions Action
		{
			get { return _action; }
			set
			{
				// Checked before the possibility test, so a value that is not a valid action
				// combination is rejected as an argument error rather than as an operation that
				// cannot be selected in the current state.
				ArgumentValidator2.ValidateProblemActions(value, "value");
				// A combined value passes only when every one of its flags is among the possible
				// actions.
				if (!IsActionPossible(value))
					throw new InvalidOperationException(String.Format("The specified action ({0}) cannot be selected in the current state. Use the PossibleActions property or the IsActionPossible method to determine whether an action is possible.", value));
				_action = value;
			}
		}

		/// <summary>
		/// Specifies a new archive item path when <see cref="Action"/> property is set to <see cref="ArchiveProblemActions.Rename"/>.
		/// </summary>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is a <c>null</c> (<c>Nothing</c> in Visual Basic) reference.</exception>
		/// <exception cref="ArgumentException"><paramref name="value"/> is an empty string, or contains one or more invalid character. </exception>
		public string NewName
		{
			get { return _newName; }
			set
			{
				if (value == null) throw new ArgumentNullException("value", "Path cannot be null.");
				if (value.Length == 0) throw new ArgumentException("Path cannot be empty.", "value");
				// The allowed characters come from the caller of the constructor; the name is not
				// checked against the path rules of any particular operation.
				if (value.IndexOfAny(_invalidNameChars) >= 0)
					throw new ArgumentException(String.Format("NewName ('{0}') contains one or more invalid characters.", value), "value");
				_newName = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ZipProblemDetectedEventArgs"/> class.
		/// </summary>
		internal ZipProblemDetectedEventArgs(ZipException exception, ProblemContext prob, ArchiveOperation operation, long archiveItemLength, DateTime archiveItemLastWriteTime, long externalItemLength, DateTime externalItemLastWriteTime, char[] invalidCharacters)
		{
			_operation = operation;
			_exception = exception;
			_newName = prob.NewName;
			// The default action is taken as given and is not checked against the possible
			// actions, so it can be one that the Action setter would refuse.
			_action = (ArchiveProblemActions)prob.DefaultAction;
			// Flag 512 is always cleared, so it never appears in PossibleActions and can never be
			// selected through Action.
			_possibleActions = (ArchiveProblemActions)((int)prob.PossibleActions & ~512);
			_archiveItemLength = archiveItemLength;
			_externalItemLength = externalItemLength;
			_archiveItemLastWriteTime = archiveItemLastWriteTime;
			_externalItemLastWriteTime = externalItemLastWriteTime;
			_invalidNameChars = invalidCharacters;
		}

		/// <summary>
		/// Checks whether the specific action is possible to be used in the current state.
		/// </summary>
		/// <param name="action">One or more actions.</param>
		/// <returns>Returns a true if all the specified action(s) can be used, otherwise false.</returns>
		public bool IsActionPossible(ArchiveProblemActions action)
		{
			// True only when every flag of the argument is possible; for an argument with no flags
			// set it is always true.
			return (action & this._possibleActions) == action;
		}
	}
}
