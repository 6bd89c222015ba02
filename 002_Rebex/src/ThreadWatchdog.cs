/*
 * Runs a background thread that waits on the holder's socket and calls its ProcessIncomingData
 * whenever a wait reports data. The worker keeps only a weak reference to the holder, so the
 * holder can still be collected. The loop ends when the holder is gone, when ProcessIncomingData
 * returns false, or when Dispose or the finalizer sets stopRequested. Start must be called once to
 * begin the thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

internal class ThreadWatchdog : IDisposable
{
	private readonly int ownerThreadId;
	private readonly WatchdogWorker worker;

	public ThreadWatchdog(ISocketHolder holder, string threadName)
	{
		worker = new WatchdogWorker(holder, threadName);
		// The thread exists before Start, so its id is known immediately.
		ownerThreadId = worker.thread.ManagedThreadId;
	}

	public void Start()
	{
		worker.Run();
	}

	~ThreadWatchdog()
	{
		Dispose(false);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		WatchdogWorker current = worker;
		if (current != null)
			current.stopRequested = true;
	}

	public int OwnerThreadId
	{
		get { return ownerThreadId; }
	}

	private class WatchdogWorker
	{
		internal readonly ISocketWrapper transport;
		internal readonly WeakReference ownerReference;
		internal readonly Thread thread;
		/// <summary>
		/// Volatile so the loop sees a stop requested from another thread.
		/// </summary>
		internal volatile bool stopRequested;

		public WatchdogWorker(ISocketHolder holder, string threadName)
		{
			transport = holder.Socket;
			ownerReference = new WeakReference(holder, false);
			thread = new Thread(Work);
			thread.Name = threadName;
			thread.IsBackground = true;
		}

		public void Run()
		{
			thread.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool ProcessOwner()
		{
			ISocketHolder owner = ownerReference.Target as ISocketHolder;
			if (owner == null)
				return false;

			return owner.ProcessIncomingData();
		}

		private void Work()
		{
			while (!stopRequested)
			{
				bool ready;
				try
				{
					ready = transport.WaitForRead(5000000, ReadMode2.Read);
				}
				catch
				{
					// A failed wait still gets one last processing pass before the loop exits.
					ready = true;
					stopRequested = true;
				}

				if (ready)
				{
					if (!ProcessOwner())
						return;
				}
				else if (!ownerReference.IsAlive)
				{
					return;
				}
			}
		}
	}
}
