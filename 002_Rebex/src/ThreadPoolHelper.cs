/*
 * Queues work on the thread pool and swallows any exception the callback throws.
 */
using System.Threading;


internal class ThreadPoolHelper
{
	public static bool QueueSafe(WaitCallback callback, object state) => ThreadPool.QueueUserWorkItem((s) => {
		try {
			callback(state);
		}

		catch { }
	});

	public static bool QueueSafe(WaitCallback callback) => QueueSafe(callback, null);
}
