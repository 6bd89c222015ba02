/*
 * Logs exceptions through Serilog and keeps a weakly referenced list of every logged exception, so
 * later code can ask whether a given exception was already reported and optionally forget it. The
 * three log methods differ only in what they write, then each calls Register. A single write lock
 * guards the list, and entries whose exception has been collected are pruned only inside
 * UnregisterTarget.
 */
using System;
using Serilog;

internal static class ExceptionTracker
{
    private static readonly System.Threading.ReaderWriterLockSlim syncLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);
    private static readonly System.Collections.Generic.List<System.WeakReference> reported = new System.Collections.Generic.List<System.WeakReference>();

    public static bool UnregisterTarget(this Exception exception, bool remove)
    {
        var retv = false;
        syncLock.EnterWriteLock();
        // Walks backwards so RemoveAt does not shift entries not yet visited; matching is by
        // reference, and an exception registered twice is matched, and removed, for each entry.
        for (var i = reported.Count - 1; i >= 0; i--)
        {
            var we = reported[i];
            if (!we.IsAlive)
            {
                reported.RemoveAt(i);
                continue;
            }

            if (we.Target == exception)
            {
                retv = true;
                if (remove) reported.RemoveAt(i);
            }
        }
        syncLock.ExitWriteLock();

        return retv;
    }

    public static Exception LogError(this Exception exception)
    {
        Serilog.Log.Error(exception, "{Message:l}", exception.Message);
        return exception.Register();
    }

    public static Exception LogErrorFormat(this Exception exception, string messageTemplate, params object[] propertyValues)
    {
        // Only the supplied template and values are logged; the exception object itself is not
        // attached to the event.
        Serilog.Log.Error(messageTemplate, propertyValues);
        return exception.Register();
    }

    public static Exception LogErrorMessage(this Exception exception)
    {
        Serilog.Log.Error("{Message:l}", exception.Message);
        return exception.Register();
    }

    public static Exception Register(this Exception exception)
    {
        syncLock.EnterWriteLock();
        reported.Add(new WeakReference(exception));
        syncLock.ExitWriteLock();
        return exception;
    }
}
