/*
 * Event-argument and exception types for zip archive operations. A single progress object is
 * created with the operation, item count and byte total, is advanced by StartItem,
 * AddBytesProcessed and CompleteItem, and is copied with Clone to give a frozen snapshot. The
 * password-request arguments let a caller pick a password action, but only from the set allowed
 * when they were built. The completion arguments expose a result that rethrows the stored error or
 * cancellation when read. ZipException keeps its problem type and item paths in the exception's
 * Data dictionary, so they travel with it.
 */
namespace Rebex.IO.Compression
{
    /// <summary>
    /// Tracks progress with two byte counters: one for the whole operation and one for the current
    /// item, plus an item count.
    /// </summary>
    [System.Serializable]
    public class ZipShrinkProgressEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private ArchiveOperation _operation;
        /// <summary>
        /// StartItem resets the current-item pair, while the overall byte and item counters only
        /// grow.
        /// </summary>
        private long _currentItemLength;
        private long _currentItemBytesProcessed;
        private int _itemsTotal;
        private int _itemsProcessed;
        private long _bytesTotal;
        private long _bytesProcessed;
        public ArchiveOperation Operation
        {
            get
            {
                return _operation;
            }
        }
        public int ItemsTotal
        {
            get
            {
                return _itemsTotal;
            }
        }
        public int ItemsProcessed
        {
            get
            {
                return _itemsProcessed;
            }
        }
        /// <summary>
        /// Hides the base property without overriding it; the value is computed from the byte
        /// counters, so it matches the one Clone passes to the base constructor.
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                return CalculatePercentage(_bytesProcessed, _bytesTotal);
            }
        }
        public int CurrentItemProgressPercentage
        {
            get
            {
                return CalculatePercentage(_currentItemBytesProcessed, _currentItemLength);
            }
        }
        /// <summary>
        /// Integer percentage, truncated: 250 of 1000 gives 25 and 999 of 1000 gives 99.
        /// </summary>
        private static int CalculatePercentage(long processed, long total)
        {
            // A zero or negative total counts as finished, so an empty item or archive reports 100
            // rather than dividing by zero.
            if (total > 0L)
            {
                int percentage = (int)(100L * processed / total);
                // Clamping keeps the value in 0–100 even when the processed bytes exceed the total
                // or are negative.
                percentage = System.Math.Max(0, percentage);
                percentage = System.Math.Min(100, percentage);
                return percentage;
            }
            return 100;
        }
        /// <summary>
        /// Starts a new item. Only the per-item counters are reset, so the overall byte count keeps
        /// its running total across items.
        /// </summary>
        internal void StartItem(long length)
        {
            _currentItemLength = length;
            _currentItemBytesProcessed = 0L;
        }
        /// <summary>
        /// Adds bytes to both counters. With trackChanges set, it returns true when either integer
        /// percentage changed. With a total of 1000 at 250 bytes, adding 5 keeps the overall value
        /// at 25, so the result depends on whether the item percentage moved.
        /// </summary>
        internal bool AddBytesProcessed(long bytes, bool trackChanges)
        {
            // Both percentages must be read before the counters change, or there would be nothing
            // to compare against.
            int previousProgress = (((trackChanges) ? 1 : 0) != 0) ? ProgressPercentage : 0;
            int previousItemProgress = (((trackChanges) ? 1 : 0) != 0) ? CurrentItemProgressPercentage : 0;
            _bytesProcessed += bytes;
            _currentItemBytesProcessed += bytes;
            // Without tracking, the counters still advance, but the result is always false.
            if (!trackChanges)
            {
                return false;
            }
            if (ProgressPercentage == previousProgress)
            {                
                return previousItemProgress != CurrentItemProgressPercentage;
            }
            return true;
        }
        /// <summary>
        /// Finishes an item. The caller passes the bytes not yet reported, and they are added to
        /// both counters. The item length is left as it is until the next StartItem.
        /// </summary>
        internal void CompleteItem(long bytes)
        {            
            _itemsProcessed++;            
            _bytesProcessed += bytes;
            _currentItemBytesProcessed += bytes;            
        }
        /// <summary>
        /// The base percentage is fixed at 0 here. Only instances made by Clone carry a computed
        /// base value.
        /// </summary>
        internal ZipShrinkProgressEventArgs(
            ArchiveOperation operation, int itemsTotal, long bytesTotal) : base(0, null)
        {
            _operation = operation;            
            _itemsTotal = itemsTotal;
            _bytesTotal = bytesTotal;
        }
        /// <summary>
        /// Used only by Clone, so the base class's percentage matches the copied counters.
        /// </summary>
        private ZipShrinkProgressEventArgs(
            ArchiveOperation operation, 
            long currentItemLength, 
            long currentItemBytesProcessed, 
            int itemsTotal, 
            int itemsProcessed, 
            long bytesTotal, 
            long bytesProcessed) : base(CalculatePercentage(bytesProcessed, bytesTotal), null)
        {
            _operation = operation;
            _currentItemLength = currentItemLength;
            _currentItemBytesProcessed = currentItemBytesProcessed;
            _itemsTotal = itemsTotal;
            _itemsProcessed = itemsProcessed;
            _bytesTotal = bytesTotal;
            _bytesProcessed = bytesProcessed;
        }
        /// <summary>
        /// Returns an independent copy. Later calls that advance this instance do not change the
        /// copy's counters.
        /// </summary>
        internal ZipShrinkProgressEventArgs Clone()
        {
            return new ZipShrinkProgressEventArgs(
                _operation,
                _currentItemLength,
                _currentItemBytesProcessed,
                _itemsTotal,
                _itemsProcessed,
                _bytesTotal,
                _bytesProcessed);
        }
    }
    /// <summary>
    /// Carries a password request. The Password and Action properties are writable, and the code
    /// that raises the request reads them back. Action is limited to the PossibleActions chosen at
    /// construction.
    /// </summary>
    [System.Serializable()]
    public class ZipPasswordRequiredEventArgs : System.EventArgs
    {
        private ArchivePasswordReason _reason;
        private string _archiveItemPath;
        private string _externalItemPath;
        private string _password;
        private ArchivePasswordActions _possibleActions;
        private ArchivePasswordActions _action;
        public ArchivePasswordReason Reason
        {
            get
            {
                return _reason;
            }
        }
        public string ArchiveItemPath
        {
            get
            {
                return _archiveItemPath;
            }
        }
        public string ExternalItemPath
        {
            get
            {
                return _externalItemPath;
            }
        }
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }
        public ArchivePasswordActions PossibleActions
        {
            get
            {
                return _possibleActions;
            }
        }
        public ArchivePasswordActions Action
        {
            get
            {
                return _action;
            }
            set
            {
                EnumValidator.ValidatePasswordAction(value, nameof(value));
                // The value is validated first, then checked against the allowed set. On failure,
                // an InvalidOperationException is thrown and the previous action is kept.
                if (!IsActionPossible(value))
                {
                    string message = StringFormatter.Format("The specified action ({0}) cannot be selected in the current state. Use the PossibleActions property or the IsActionPossible method to determine whether an action is possible.", value);
                    throw new System.InvalidOperationException(message);
                }
                _action = value;
            }
        }
        internal ZipPasswordRequiredEventArgs(
            ArchivePasswordReason reason, 
            string archiveItemPath, 
            string externalItemPath, 
            bool skipDisallowed)
        {
            // UsePassword is always among the possible actions, so it is a valid default.
            _action = ArchivePasswordActions.UsePassword;
            _reason = reason;
            _archiveItemPath = archiveItemPath;
            _externalItemPath = externalItemPath;
            // When skipping is disallowed, only UsePassword and Cancel remain, and setting
            // SkipFile then throws.
            if (skipDisallowed)
            {
                _possibleActions =
                    ArchivePasswordActions.UsePassword |
                    ArchivePasswordActions.Cancel;
                return;
            }
            _possibleActions =
                ArchivePasswordActions.UsePassword |
                ArchivePasswordActions.SkipFile |
                ArchivePasswordActions.Cancel;
        }
        /// <summary>
        /// A combined flags value passes only if every one of its bits is in the allowed set.
        /// </summary>
        public bool IsActionPossible(ArchivePasswordActions action)
        {
            return (action & _possibleActions) == action;
        }
    }
    /// <summary>
    /// Shared base for add, extract and delete completions. It pairs an operation result with the
    /// standard error and cancellation state.
    /// </summary>
    [System.Serializable]
    public abstract class ZipOperationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private ArchiveOperationResult _result;
        public ArchiveOperationResult Result
        {
            get
            {
                // Reading Result rethrows instead of returning a meaningless value. This throws
                // when the operation failed or was cancelled.
                RaiseExceptionIfNecessary();
                return _result;
            }
        }
        internal ZipOperationCompletedEventArgs(
            ArchiveOperationResult result, 
            System.Exception error, 
            bool cancelled) : base(error, cancelled, null)
        {
            _result = result;
        }
    }
    [System.Serializable]
    public class ZipAddCompletedEventArgs : ZipOperationCompletedEventArgs
    {
        internal ZipAddCompletedEventArgs(
            ArchiveOperationResult result, 
            System.Exception error, 
            bool cancelled) : base(result, error, cancelled)
        {
        }
    }
    [System.Serializable()]
    public class ZipExtractCompletedEventArgs : ZipOperationCompletedEventArgs
    {
        internal ZipExtractCompletedEventArgs(
            ArchiveOperationResult result, 
            System.Exception error, 
            bool cancelled) : base(result, error, cancelled)
        {
        }
    }
    [System.Serializable]
    public class ZipDeleteCompletedEventArgs : ZipOperationCompletedEventArgs
    {
        internal ZipDeleteCompletedEventArgs(
            ArchiveOperationResult result, 
            System.Exception error, 
            bool cancelled) : base(result, error, cancelled)
        {
        }
    }
    /// <summary>
    /// Save and move completions carry no result, only the error and cancellation state.
    /// </summary>
    [System.Serializable]
    public class ZipSaveCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal ZipSaveCompletedEventArgs(
            System.Exception error, 
            bool cancelled) : base(error, cancelled, null)
        {
        }
    }
    [System.Serializable]
    public class ZipMoveCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        internal ZipMoveCompletedEventArgs(
            System.Exception error, 
            bool cancelled) : base(error, cancelled, null)
        {
        }
    }
    [System.Serializable]
    public class ZipGetItemsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        private ZipItemCollection _result;
        public ZipItemCollection Result
        {
            get
            {
                // Like the operation result, the item collection is only readable after a
                // successful, non-cancelled run.
                RaiseExceptionIfNecessary();
                return _result;
            }
        }
        internal ZipGetItemsCompletedEventArgs(
            ZipItemCollection result, 
            System.Exception error, 
            bool cancelled) : base(error, cancelled, null)
        {
            _result = result;
        }
    }
    /// <summary>
    /// Archive exception that keeps its problem type and item paths as entries in Data. The data
    /// therefore survives serialization and wrapping along with the message.
    /// </summary>
    [System.Serializable()]
    public class ZipException : System.Exception
    {
        /// <summary>
        /// Inserts the problem type after the type-name and message header. For a message "Read
        /// failed." with OperationFailure, the text becomes "Rebex.IO.Compression.ZipException:
        /// Read failed (OperationFailure)." followed by the rest of the base text.
        /// </summary>
        public override string ToString()
        {
            string text = base.ToString();
            // Trailing periods are trimmed so the problem type lands before the message's final
            // punctuation.
            string prefix = StringFormatter.Format(
                "{0}: {1}", GetType().FullName, Message).TrimEnd('.');
            // If the base text does not begin with the expected header, it is returned unchanged.
            if (text.StartsWith(prefix))
            {
                return text.Insert(prefix.Length, StringFormatter.Format(" ({0})", ProblemType));
            }
            return text;
        }
        private static string FormatMessage(
            string message, 
            ArchiveProblemType problemType)
        {
            return message;
        }
        public ArchiveProblemType ProblemType
        {
            get
            {
                // A missing entry, or one of another type, falls back to OperationFailure.
                if ((Data[nameof(ProblemType)] is ArchiveProblemType) == false)
                {
                    return ArchiveProblemType.OperationFailure;
                }
                return (ArchiveProblemType)Data[nameof(ProblemType)];
            }
        }
        public string ArchiveItemPath
        {
            get
            {
                return Data[nameof(ArchiveItemPath)] as string;
            }
        }
        public string ExternalItemPath
        {
            get
            {
                return Data[nameof(ExternalItemPath)] as string;
            }
        }
        public ZipException() : this((string)null, ArchiveProblemType.OperationFailure)
        {
        }
        public ZipException(string message) : this(
            message, ArchiveProblemType.OperationFailure)
        {
        }
        public ZipException(
            string message, 
            System.Exception innerException) : this(
                message, innerException, ArchiveProblemType.OperationFailure, null, null)
        {
        }
        public ZipException(
            string message, 
            System.Exception innerException, 
            ArchiveProblemType problemType) : this(message, innerException, problemType, null, null)
        {
        }
        public ZipException(
            string message, 
            ArchiveProblemType problemType) : this(message, null, problemType, null, null)
        {
        }
        public ZipException(
            string message, 
            ArchiveProblemType problemType, 
            string archiveItemPath, 
            string externalItemPath) : this(message, null, problemType, archiveItemPath, externalItemPath)
        {
        }

        /// <summary>
        /// All public constructors funnel here, so every instance gets the Data entries set by
        /// SetData.
        /// </summary>
        public ZipException(
            string message, 
            System.Exception innerException, 
            ArchiveProblemType problemType, 
            string archiveItemPath, 
            string externalItemPath
            ) : base(FormatMessage(message, problemType), innerException)
        {
            SetData(problemType, archiveItemPath, externalItemPath);
        }
        private void SetData(
            ArchiveProblemType problemType, 
            string archiveItemPath, 
            string externalItemPath)
        {
            // These keys must match the nameof-based lookups in the properties above. The literal
            // strings here equal those names.
            Data[nameof(ProblemType)] = problemType;            
            Data["ExternalItemPath"] = externalItemPath;
            // A null archive path leaves its Data entry unset, so ArchiveItemPath then returns
            // null.
            if (archiveItemPath == null)
            {
                return;
            }
            // Archive paths use '/'. They are rewritten to the platform separator, so on a
            // backslash platform "a/b.txt" becomes "\a\b.txt" after the rooting below.
            if (ArgumentValidator.DirectorySeparator != '/')
            {
                archiveItemPath = archiveItemPath.Replace('/', ArgumentValidator.DirectorySeparator);
            }
            // An empty path or "." stands for the archive root and is stored as a lone separator.
            if (archiveItemPath.Length == 0 || archiveItemPath == ".")
            {
                Data["ArchiveItemPath"] = ArgumentValidator.DirectorySeparator.ToString();
                return;
            }
            if (archiveItemPath.Length > 1 && archiveItemPath[0] == '.')
            {
                // A leading "./" is removed without adding a root, so "./a" is stored as "a".
                if (archiveItemPath[1] == ArgumentValidator.DirectorySeparator)
                {
                    Data["ArchiveItemPath"] = archiveItemPath.Remove(0, 2);
                    return;
                }
                // Other dot-prefixed names are rooted, so ".hidden" becomes "/.hidden" with '/' as
                // the separator.
                Data["ArchiveItemPath"] = ArgumentValidator.DirectorySeparator.ToString() + archiveItemPath;
                return;
            }
            // Paths that already start with the separator are kept as given.
            if (archiveItemPath[0] == ArgumentValidator.DirectorySeparator)
            {
                Data["ArchiveItemPath"] = archiveItemPath;
                return;
            }            
            Data["ArchiveItemPath"] = ArgumentValidator.DirectorySeparator.ToString() + archiveItemPath;
        }
        /// <summary>
        /// Wraps another ZipException, keeping its message and data. The inner exception's
        /// already-normalized archive path is passed through SetData again.
        /// </summary>
        internal ZipException(ZipException innerException) : base(innerException.Message, innerException)
        {
            SetData(innerException.ProblemType, innerException.ArchiveItemPath, innerException.ExternalItemPath);
        }
        /// <summary>
        /// Restores the exception from serialized state. Data is restored by the base class, so the
        /// properties work without extra code here.
        /// </summary>
        protected ZipException(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context
            ) : base(info, context)
        {
        }
    }
}
