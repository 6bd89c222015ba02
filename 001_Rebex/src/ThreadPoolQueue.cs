/*
 * Queues callbacks on the thread pool inside a wrapper that catches and drops every exception they
 * throw. The caller's state reaches the callback through the closure, not through the pool's own
 * argument.
 */
using System.Threading;

internal class ThreadPoolQueue
{
    /// <inheritdoc cref="ThreadPool.QueueUserWorkItem(WaitCallback)"/>
    public static bool QueueWork(WaitCallback callback, object state)
        => ThreadPool.QueueUserWorkItem(_ =>
         {
             try
             {
                 callback(state);
             }
             catch
             {
                 // all exceptions are being swallowed
             }
         });

    /// <inheritdoc cref="QueueWork(WaitCallback,object)"/>
    public static bool QueueWork(WaitCallback callback) => QueueWork(callback, null);
}
