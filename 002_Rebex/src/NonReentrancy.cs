/*
 * Guards non-reentrant operations with a private monitor: Enter or TryEnter take it without
 * waiting and return a releaser, whose Dispose exits the monitor and lowers the count that
 * IsLocked reads. A helper also copies managed strings into unmanaged UTF-16 buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

// Class for wrapping non-reentrant functions.
internal class MonitorLock
{
    private readonly object obj;
    private int referenceProbity;

    public bool IsLocked { get { return referenceProbity > 0; } }

    public IDisposable Enter()
    {
        IDisposable result;
        if (!TryEnter(out result))
            throw new InvalidOperationException("Another operation is pending.");

        return result;
    }

    public bool TryEnter(out IDisposable disposable)
    {
        // Monitor is reentrant, so the owning thread can enter again; each entry raises the count
        // and needs its own releaser disposed on that same thread.
        if (!Monitor.TryEnter(obj))
        {
            disposable = null;
            return false;
        }

        referenceProbity++;
        disposable = new LockReleaser(this);
        return true;
    }

    private void EndInternal()
    {
        referenceProbity--;
        Monitor.Exit(obj);
    }

    public MonitorLock()
    {
        this.obj = new object();
    }

    // Concrete implementation of the once-only disposable object.
    private class LockReleaser : IDisposable
    {
        private MonitorLock parent;

        public LockReleaser(MonitorLock parent) => this.parent = parent;

        public void Dispose()
        {
            if (parent == null) throw new InvalidOperationException("Lock unlocked twice.");

            parent.EndInternal();
            // Clearing parent makes a second Dispose throw instead of exiting the monitor twice.
            parent = null;
            GC.SuppressFinalize(this);
        }
    }
}

internal static class NativeStringHelper
{
    [System.Security.SecuritySafeCritical]
    public static IntPtr ToUnmanagedString(string str)
    {
        if (str == null) { return IntPtr.Zero; }

        return Marshal.StringToHGlobalUni(str);
    }
}
