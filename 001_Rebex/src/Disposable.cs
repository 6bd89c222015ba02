using System;
using System.Threading;

/// <summary>
/// Base for reference-counted lifetimes: the derived Release runs once the counter is decremented
/// to zero through Decrement.
/// </summary>
internal abstract class Disposable
{
    private int _counter;

    protected abstract void Release();

    /// <summary>
    /// A zero initial count is allowed; such an instance is already at zero, so Decrement returns 0
    /// without calling Release.
    /// </summary>
    protected Disposable(int initialCount)
    {
        if (initialCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(initialCount));
        }

        _counter = initialCount;
    }

    /// <summary>
    /// Increments instance counter value, so that custom Disposable object will not be considered as disposed until counter is decremented.
    /// </summary>
    /// <returns>counter value after increment</returns>
    public int Increment() => Interlocked.Increment(ref _counter);

    /// <summary>
    /// Decrements instance counter value, so that custom Disposable object <i>may</i> be considered as disposed if counter would reach zero after this Decrement call.
    /// </summary>
    /// <returns>counter value after decrement. If it was already zero, zero is returned without any changes.</returns>
    public int Decrement()
    {
       // This zero check and the interlocked decrement below are separate steps, so two racing
       // callers at 1 can both pass it; only the one that sees the counter reach zero calls
       // Release.
       if (_counter == 0)
        {
            return 0;
        }

        var counter = Interlocked.Decrement(ref _counter);
        // Add can also bring the counter to zero, but Release is only triggered here.
        if (counter == 0)
        {
            Release();
        }

        return counter;
    }

    public int Count => _counter;

    /// <summary>
    /// Adds <tt>value</tt> to instance counter value, so that custom Disposable object will not be considered as disposed until counter is reduced.
    /// If <tt>value</tt> is negative, counter is reduced.
    /// </summary>
    /// <param name="value">Value to add to counter value.</param>
    /// <returns>counter value</returns>
    public int Add(int value) => Interlocked.Add(ref _counter, value);

    public override string ToString() => string.Format("Counter: {0}", _counter);

    /// <summary>
    /// Creates <see cref="CountedHandle{T}"/> instance for a given <see cref="IDisposable"/> instance.
    /// </summary>
    /// <typeparam name="T">Type of <see cref="IDisposable"/> object to be wrapped.</typeparam>
    /// <param name="disposableInstance">Instance of <see cref="IDisposable"/> object to be wrapped. Cannot be <see langword="null"/>.</param>
    /// <returns>Instance of <see cref="CountedHandle{T}"/> wrapping <paramref name="disposableInstance"/> object.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="disposableInstance"/> is <see langword="null"/>.</exception>
    public static CountedHandle<T> Wrap<T>(T disposableInstance) where T : class, IDisposable
    {
        if (disposableInstance == null)
        {
            throw new ArgumentNullException(nameof(disposableInstance));
        }

        // The handle starts with one reference, owned by the caller.
        return new CountedHandle<T>(1, disposableInstance);
    }
}
