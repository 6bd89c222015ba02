using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;



///
/// Provides thread-specific storage by creating thread-local valies when accessed.
///
/// <typeparam name="T">The type of the values to be stored.</typeparam>
internal class PerThreadValue<T>: IDisposable
{
	/// <summary>
	/// Initializes a new PerThreadValue whose values start as the default value on each thread.
	/// </summary>
	public PerThreadValue()
	{
		// With no factory, every thread's first read adds a default(T) entry.
		Initializer =
			(thread) => default(T);

		values = new ConcurrentDictionary<Thread, Wrapper>();
	}
	/// <summary>
	/// Initializes a new PerThreadValue using the provided delegate, which will be called to create
	/// a new instance on each thread.
	/// </summary>
	/// <param name="valueFactory">The delegate used to create new value instances.</param>
	/// <exception cref="ArgumentNullException"><paramref name="valueFactory"/> is null.</exception>
	public PerThreadValue(Func<T> valueFactory)
	{
		if (valueFactory is null)
			throw new ArgumentNullException(nameof(valueFactory));

		Initializer =
			(thread) => {
				// A factory exception is stored as that thread's value rather than thrown here,
				// and the Wrapper rethrows it on each read until Reset removes it.
				try {
					return valueFactory();
				}

				catch (Exception e) {
					return e;
				}
			};

		values = new ConcurrentDictionary<Thread, Wrapper>();
	}


	/// <summary>
	/// Gets or sets the current thread's value for this instance.
	/// </summary>
	public T Value
	{
		get
		{
			CheckDisposal();

			// Entries are keyed by Thread object, so an entry stays in the dictionary after its
			// thread ends, until Reset or Clear.
			return values.GetOrAdd(Thread.CurrentThread, Initializer).Value;
		}

		set
		{
			CheckDisposal();

			// Setting a value replaces a stored exception, because the implicit conversion builds
			// a new Wrapper.
			values[Thread.CurrentThread] = value;
		}
	}

	/// <summary>
	/// Gets the values of all threads.
	/// </summary>
	public IList<T> Values
	{
		get
		{
			CheckDisposal();

			// Reading Values rethrows the first stored exception it meets, so one failed factory
			// call makes the whole list throw.
			return values.Values.Select(wrapper => wrapper.Value).ToList();
		}
	}

	/// <summary>
	/// Gets whether <see cref="values"/> has been initialized for the current thread.
	/// </summary>
	public bool IsValueCreated
	{
		get
		{
			CheckDisposal();

			return values.ContainsKey(Thread.CurrentThread);
		}
	}

	/// <summary>
	/// Releases resources used by this instance, if they have not previously been released.
	/// </summary>
	public void Dispose()
	{
		// A repeated Dispose returns early, so the values are cleared only once.
		if (Disposed)
			return;

		Dispose(true);

		Disposed = true;

		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Removes the values for the current thread from this collection, if they are present.
	/// </summary>
	public void Reset()
	{
		CheckDisposal();

		values.TryRemove(Thread.CurrentThread, out _);
	}

	/// <summary>
	/// Removes all values from this collection.
	/// </summary>
	public void Clear()
	{
		CheckDisposal();

		ClearValues();
	}

	/// <summary>
	/// Releases resources used by this instance, if <paramref name="disposing"/> is true.
	/// </summary>
	/// <param name="disposing">True to release managed and unmanaged resources.</param>
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
			return;

		ClearValues();
	}

	/// <summary>
	/// Checks whether this object has been disposed. If so, throws an
	/// <see cref="ObjectDisposedException"/> exception.
	/// </summary>
	/// <exception cref="ObjectDisposedException"></exception>
	private void CheckDisposal()
	{
		if (Disposed)
			throw new ObjectDisposedException((GetType().FullName));
	}

	/// <summary>
	/// Removes all values for all threads from this collection.
	/// </summary>
	private void ClearValues() => values.Clear();

	/// <summary>
	/// A finalizer that deallocates thread-specifc values for all threads.
	/// </summary>
	~PerThreadValue()
	{
		// Clearing is skipped from the finalizer, because the dictionary may already have been
		// finalized.
		Dispose(false);
	}

	/// <summary>
	/// Specialized class used to store values in the inner dictionary.
	/// </summary>
	class Wrapper
	{
		/// <summary>
		/// The value the user has provided. If an exception was captured, it is thrown instead.
		/// </summary>
		public T Value
		{
			get
			{
				if (Exception != null)
					throw Exception;

				return value;
			}
			private set { this.value = value; }
		}

		/// <summary>
		/// If the delegate provided by the user throws an exception, it is captured here and
		/// rethrown when Value's getter is called.
		/// </summary>
		private Exception Exception
		{
			get { return exception; }
			set { exception = value; }
		}

		public static implicit operator Wrapper(T value) => new Wrapper { Value = value };
		public static implicit operator Wrapper(Exception exception) => new Wrapper { Exception = exception };

		private T value;

		private Exception exception;
	}

	/// <summary>
	/// Indicates whether this object has been disposed.
	/// </summary>
	private bool Disposed;

	/// <summary>
	/// The delegate that will be called to create a new value.
	/// </summary>
	private readonly Func<Thread, Wrapper> Initializer;

	/// <summary>
	/// Thread-specific values.
	/// </summary>
	private readonly ConcurrentDictionary<Thread, Wrapper> values;
}
