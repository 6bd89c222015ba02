/*
 * Declares the events and the simple properties of the ZipArchive partial class. Each event stores
 * its subscribers in a private delegate field. Subscribing and unsubscribing update that field
 * with a lock-free compare-and-swap loop, so calls made at the same time from different threads do
 * not overwrite each other's changes. The properties read or write state that other parts of the
 * class own: a static default log writer, the instance logger's writer, the settings object, and
 * flags for writability, disposal and the dispatcher. Nothing in this part raises an event or
 * changes the archive beyond these assignments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Rebex;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, IEnumerable
{
    #region Events

    //-----------------------------------------------------------------------------
    public event EventHandler<ZipShrinkProgressEventArgs> ShrinkProgress
    {
        // Delegates are immutable, so adding a handler builds a new combined list and publishes it
        // only if the field still holds the list it was built from. For example, two threads
        // adding handlers A and B both read null. The first CompareExchange stores A. The second
        // sees A instead of null, gets A back, loops, and stores A+B, so neither handler is lost.
        add
        {
            EventHandler<ZipShrinkProgressEventArgs> eventHandler;
            // This first read only seeds the loop. Each later pass reuses the value
            // CompareExchange returned, which is the field's current content, so the field is not
            // read again separately.
            EventHandler<ZipShrinkProgressEventArgs> current = shrinkProgress;
            do
            {
                eventHandler = current;
                // Combining with a null subscriber returns the existing list unchanged. That makes
                // the CompareExchange a no-op that succeeds on the first pass.
                EventHandler<ZipShrinkProgressEventArgs> value2 = (EventHandler<ZipShrinkProgressEventArgs>)Delegate.Combine(eventHandler, value);
                // CompareExchange returns the value it found in the field. If that equals the
                // snapshot, the swap happened and the loop ends. Otherwise another thread changed
                // the field first, and the loop retries with the newer list.
                current = Interlocked.CompareExchange(ref shrinkProgress, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Removal uses the same retry pattern as add. Delegate.Remove drops the last occurrence of
        // the handler. If the handler was never subscribed, it returns the same list, so
        // unsubscribing something unknown is harmless.
        remove
        {
            EventHandler<ZipShrinkProgressEventArgs> eventHandler;
            EventHandler<ZipShrinkProgressEventArgs> current = shrinkProgress;
            do
            {
                eventHandler = current;
                // If removing leaves no handlers, the result is null. The field then goes back to
                // null rather than holding an empty delegate.
                EventHandler<ZipShrinkProgressEventArgs> value2 = (EventHandler<ZipShrinkProgressEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref shrinkProgress, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    public event EventHandler<ZipPasswordRequiredEventArgs> PasswordRequired
    {
        // Uses the same compare-and-swap subscription pattern as ShrinkProgress, but on the
        // passwordRequired field.
        add
        {
            EventHandler<ZipPasswordRequiredEventArgs> eventHandler;
            EventHandler<ZipPasswordRequiredEventArgs> current = passwordRequired;
            do
            {
                eventHandler = current;
                EventHandler<ZipPasswordRequiredEventArgs> value2 = (EventHandler<ZipPasswordRequiredEventArgs>)Delegate.Combine(eventHandler, value);
                // The loop repeats only when another thread changed passwordRequired between the
                // snapshot and this swap.
                current = Interlocked.CompareExchange(ref passwordRequired, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Removal retries the same way, so concurrent unsubscribes from this event each take
        // effect.
        remove
        {
            EventHandler<ZipPasswordRequiredEventArgs> eventHandler;
            EventHandler<ZipPasswordRequiredEventArgs> current = passwordRequired;
            do
            {
                eventHandler = current;
                EventHandler<ZipPasswordRequiredEventArgs> value2 = (EventHandler<ZipPasswordRequiredEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref passwordRequired, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    [System.Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipAddCompletedEventArgs> AddCompleted
    {
        // The attributes mark this event obsolete and hide it from designers and IntelliSense. It
        // stays usable with a compiler warning, and its accessors work like those of the other
        // events.
        add
        {
            EventHandler<ZipAddCompletedEventArgs> eventHandler;
            EventHandler<ZipAddCompletedEventArgs> current = addCompleted;
            do
            {
                eventHandler = current;
                EventHandler<ZipAddCompletedEventArgs> value2 = (EventHandler<ZipAddCompletedEventArgs>)Delegate.Combine(eventHandler, value);
                current = Interlocked.CompareExchange(ref addCompleted, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Removal retries on the addCompleted field until no other thread has changed it in
        // between.
        remove
        {
            EventHandler<ZipAddCompletedEventArgs> eventHandler;
            EventHandler<ZipAddCompletedEventArgs> current = addCompleted;
            do
            {
                eventHandler = current;
                EventHandler<ZipAddCompletedEventArgs> value2 = (EventHandler<ZipAddCompletedEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref addCompleted, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    [System.Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipExtractCompletedEventArgs> ExtractCompleted
    {
        // Handlers are stored in extractCompletedHandler and updated with the same lock-free loop
        // as the other events.
        add
        {
            EventHandler<ZipExtractCompletedEventArgs> eventHandler;
            EventHandler<ZipExtractCompletedEventArgs> current = extractCompletedHandler;
            do
            {
                eventHandler = current;
                EventHandler<ZipExtractCompletedEventArgs> value2 = (EventHandler<ZipExtractCompletedEventArgs>)Delegate.Combine(eventHandler, value);
                current = Interlocked.CompareExchange(ref extractCompletedHandler, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Unsubscribing swaps a reduced list into extractCompletedHandler, retrying if another
        // thread got there first.
        remove
        {
            EventHandler<ZipExtractCompletedEventArgs> eventHandler;
            EventHandler<ZipExtractCompletedEventArgs> current = extractCompletedHandler;
            do
            {
                eventHandler = current;
                EventHandler<ZipExtractCompletedEventArgs> value2 = (EventHandler<ZipExtractCompletedEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref extractCompletedHandler, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    [System.Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipMoveCompletedEventArgs> MoveCompleted
    {
        // The moveCompletedHandler field receives the same compare-and-swap updates as the other
        // events.
        add
        {
            EventHandler<ZipMoveCompletedEventArgs> eventHandler;
            EventHandler<ZipMoveCompletedEventArgs> current = moveCompletedHandler;
            do
            {
                eventHandler = current;
                EventHandler<ZipMoveCompletedEventArgs> value2 = (EventHandler<ZipMoveCompletedEventArgs>)Delegate.Combine(eventHandler, value);
                current = Interlocked.CompareExchange(ref moveCompletedHandler, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Removal from moveCompletedHandler follows the same retry loop.
        remove
        {
            EventHandler<ZipMoveCompletedEventArgs> eventHandler;
            EventHandler<ZipMoveCompletedEventArgs> current = moveCompletedHandler;
            do
            {
                eventHandler = current;
                EventHandler<ZipMoveCompletedEventArgs> value2 = (EventHandler<ZipMoveCompletedEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref moveCompletedHandler, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    [System.Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipDeleteCompletedEventArgs> DeleteCompleted
    {
        // The deleteCompletedHandler field is updated with the shared lock-free pattern.
        add
        {
            EventHandler<ZipDeleteCompletedEventArgs> eventHandler;
            EventHandler<ZipDeleteCompletedEventArgs> current = deleteCompletedHandler;
            do
            {
                eventHandler = current;
                EventHandler<ZipDeleteCompletedEventArgs> value2 = (EventHandler<ZipDeleteCompletedEventArgs>)Delegate.Combine(eventHandler, value);
                current = Interlocked.CompareExchange(ref deleteCompletedHandler, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Unsubscribing from deleteCompletedHandler retries until the swap succeeds.
        remove
        {
            EventHandler<ZipDeleteCompletedEventArgs> eventHandler;
            EventHandler<ZipDeleteCompletedEventArgs> current = deleteCompletedHandler;
            do
            {
                eventHandler = current;
                EventHandler<ZipDeleteCompletedEventArgs> value2 = (EventHandler<ZipDeleteCompletedEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref deleteCompletedHandler, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    [System.Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipSaveCompletedEventArgs> SaveCompleted
    {
        // Subscribers are kept in saveCompleted, using the same compare-and-swap loop.
        add
        {
            EventHandler<ZipSaveCompletedEventArgs> eventHandler;
            EventHandler<ZipSaveCompletedEventArgs> current = saveCompleted;
            do
            {
                eventHandler = current;
                EventHandler<ZipSaveCompletedEventArgs> value2 = (EventHandler<ZipSaveCompletedEventArgs>)Delegate.Combine(eventHandler, value);
                current = Interlocked.CompareExchange(ref saveCompleted, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Removal from saveCompleted retries when another thread changed the field first.
        remove
        {
            EventHandler<ZipSaveCompletedEventArgs> eventHandler;
            EventHandler<ZipSaveCompletedEventArgs> current = saveCompleted;
            do
            {
                eventHandler = current;
                EventHandler<ZipSaveCompletedEventArgs> value2 = (EventHandler<ZipSaveCompletedEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref saveCompleted, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }

    //-----------------------------------------------------------------------------
    [System.Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipGetItemsCompletedEventArgs> GetItemsCompleted
    {
        // Subscribers are kept in getItemsCompleted, the last of the obsolete completion events,
        // using the same compare-and-swap loop.
        add
        {
            EventHandler<ZipGetItemsCompletedEventArgs> eventHandler;
            EventHandler<ZipGetItemsCompletedEventArgs> current = getItemsCompleted;
            do
            {
                eventHandler = current;
                EventHandler<ZipGetItemsCompletedEventArgs> value2 = (EventHandler<ZipGetItemsCompletedEventArgs>)Delegate.Combine(eventHandler, value);
                current = Interlocked.CompareExchange(ref getItemsCompleted, value2, eventHandler);
            }
            while (current != eventHandler);
        }
        // Removal from getItemsCompleted follows the same retry loop as every other event here.
        remove
        {
            EventHandler<ZipGetItemsCompletedEventArgs> eventHandler;
            EventHandler<ZipGetItemsCompletedEventArgs> current = getItemsCompleted;
            do
            {
                eventHandler = current;
                EventHandler<ZipGetItemsCompletedEventArgs> value2 = (EventHandler<ZipGetItemsCompletedEventArgs>)Delegate.Remove(eventHandler, value);
                current = Interlocked.CompareExchange(ref getItemsCompleted, value2, eventHandler);
            }
            while (current != eventHandler);
        }
    }
    #endregion

    #region Static Properties

    //-----------------------------------------------------------------------------
    public static ILogWriter DefaultLogWriter
    {
        // A static field with no locking, shared by every ZipArchive instance. A write from one
        // thread is not synchronized with reads on another.
        get { return defaultLogWriter; }
        // Any value, including null, is stored as given, with no validation.
        set { defaultLogWriter = value; }
    }
    #endregion

    #region Properties

    /// <summary>
    /// Holds no writer of its own. Both accessors go straight through to the instance's logger
    /// object, so they depend on that object being present.
    /// </summary>
    public ILogWriter LogWriter
    {
        // Returns whatever writer the logger currently holds, which may differ from
        // DefaultLogWriter.
        get { return logger.LogWriter; }
        // Setting this affects only this archive's logger; the static DefaultLogWriter is left
        // unchanged.
        set { logger.LogWriter = value; }
    }

    /// <summary>
    /// The true flag on Obsolete makes any source reference to this property a compile error. Only
    /// already-built code or reflection can still reach legacyMode.
    /// </summary>
    [System.Obsolete("This property has been deprecated and will be removed.", true)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool LegacyMode
    {
        // A static flag, so any value read or written here is shared across all instances.
        get { return legacyMode; }
        set { legacyMode = value; }
    }

    /// <summary>
    /// Exposes the settings field through a getter only, so callers cannot replace it through this
    /// property.
    /// </summary>
    public ArchiveSettings Options
    {
        // Returns the field itself rather than building a new settings value on each call.
        get { return settings; }
    }

    /// <summary>
    /// Read-only is derived, not stored. It is the negation of isWritable, so the two can never
    /// disagree.
    /// </summary>
    public bool IsReadOnly
    {
        // For example, when isWritable is false this returns true, and when isWritable is true it
        // returns false.
        get { return !isWritable; }
    }

    /// <summary>
    /// Reports the stored flag only and performs no checks of its own.
    /// </summary>
    public bool IsDisposed
    {
        // Reading this after disposal does not throw; it simply returns the flag.
        get { return isDisposed; }
    }

    /// <summary>
    /// True exactly when the dispatcher field is non-null. Nothing else is checked.
    /// </summary>
    public bool HasTempStore
    {
        // A null dispatcher gives false; any assigned dispatcher gives true.
        get { return dispatcher != null; }
    }

    /// <summary>
    /// Only a getter is exposed, so the path cannot be changed through this property.
    /// </summary>
    public string FileName
    {
        // Returns archivePath exactly as stored, with no normalization, and possibly null.
        get { return archivePath; }
    }
    #endregion
}
