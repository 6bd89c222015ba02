/*
 * Exposes the archive's problem, progress, shrink, password and deprecated completion events
 * through custom add and remove accessors. Each accessor passes its backing delegate field by
 * reference to one of two static helpers. The helpers build a new invocation list and publish it
 * with a compare-and-swap, retrying until no other thread has changed the field in between, so
 * subscribing needs no lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{
    public event EventHandler<ZipProblemDetectedEventArgs> ProblemDetected
    {
        add { CombineEventHandler(ref problemDetectedHandler, value); }
        remove { RemoveEventHandler(ref problemDetectedHandler, value); }
    }

    public event EventHandler<ZipProgressChangedEventArgs> ProgressChanged
    {
        add { CombineEventHandler(ref progressChangedHandler, value); }
        remove { RemoveEventHandler(ref progressChangedHandler, value); }
    }

    public event EventHandler<ZipShrinkProgressEventArgs> ShrinkProgress
    {
        add { CombineEventHandler(ref shrinkProgressHandler, value); }
        remove { RemoveEventHandler(ref shrinkProgressHandler, value); }
    }

    public event EventHandler<ZipPasswordRequiredEventArgs> PasswordRequired
    {
        add { CombineEventHandler(ref passwordRequiredHandler, value); }
        remove { RemoveEventHandler(ref passwordRequiredHandler, value); }
    }

    /// <summary>
    /// The obsolete flag is false, so existing subscribers still compile with only a warning, while
    /// the other two attributes hide the event from designers and code completion.
    /// </summary>
    [Browsable(false)]
    [Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipAddCompletedEventArgs> AddCompleted
    {
        add { CombineEventHandler(ref addCompletedHandler, value); }
        remove { RemoveEventHandler(ref addCompletedHandler, value); }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    [Obsolete("This event has been deprecated. Use Task API instead.", false)]
    public event EventHandler<ZipExtractCompletedEventArgs> ExtractCompleted
    {
        add { CombineEventHandler(ref extractCompletedHandler, value); }
        remove { RemoveEventHandler(ref extractCompletedHandler, value); }
    }

    [Browsable(false)]
    [Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipMoveCompletedEventArgs> MoveCompleted
    {
        add { CombineEventHandler(ref moveCompletedHandler, value); }
        remove { RemoveEventHandler(ref moveCompletedHandler, value); }
    }

    [Obsolete("This event has been deprecated. Use Task API instead.", false)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public event EventHandler<ZipDeleteCompletedEventArgs> DeleteCompleted
    {
        add { CombineEventHandler(ref deleteCompletedHandler, value); }
        remove { RemoveEventHandler(ref deleteCompletedHandler, value); }
    }

    /// <summary>
    /// Delegates are immutable, so each pass builds a fresh combined delegate from the snapshot in
    /// previous; adding to a null field yields value itself, and adding a null value leaves the
    /// list unchanged.
    /// </summary>
    private static void CombineEventHandler<TEventArgs>(ref EventHandler<TEventArgs> field, EventHandler<TEventArgs> value)
    {
        var current = field;
        EventHandler<TEventArgs> previous;

        do
        {
            previous = current;
            var combined = (EventHandler<TEventArgs>)Delegate.Combine(previous, value);
            // CompareExchange returns the field's value before the call, so a result equal to
            // previous means the swap took effect. Otherwise current holds the newer list and the
            // loop combines again.
            current = Interlocked.CompareExchange(ref field, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Delegate.Remove drops the last occurrence of value's invocation list, returns previous
    /// unchanged if value is absent, and returns null once the final handler goes, leaving the
    /// event empty.
    /// </summary>
    private static void RemoveEventHandler<TEventArgs>(ref EventHandler<TEventArgs> field, EventHandler<TEventArgs> value)
    {
        var current = field;
        EventHandler<TEventArgs> previous;

        do
        {
            previous = current;
            var remaining = (EventHandler<TEventArgs>)Delegate.Remove(previous, value);
            current = Interlocked.CompareExchange(ref field, remaining, previous);
        }
        while (!ReferenceEquals(current, previous));
    }
}
