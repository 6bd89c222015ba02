/*
 * Keeps one value of T per thread in a concurrent dictionary keyed by the Thread object. When a
 * thread reads Value and has no entry, the fallback factory creates one; setting Value,
 * RemoveValue and Reset replace or drop entries directly. Entries stay until RemoveValue, Reset or
 * Dispose removes them. After Dispose, every member except Dispose throws ObjectDisposedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Class represents application specific environment values, delivered per thread.
/// </summary>
internal class ReentrancyCounter<T> : IDisposable
{
    private readonly Func<Thread, ValueBox> _fallbackFactory;
    private readonly ConcurrentDictionary<Thread, ValueBox> _localStorage;
    private bool _isDisposed; 

    public ReentrancyCounter()
    {
        // Through the implicit conversion, threads with no entry read default(T), for example 0
        // when T is int.
        _fallbackFactory = _ => default(T);
        _localStorage = new ConcurrentDictionary<Thread, ValueBox>();
    }

    public ReentrancyCounter(Func<T> valueFactory)
    {
        if (valueFactory == null)
        {
            throw new ArgumentNullException(nameof(valueFactory));
        }

        // A factory exception is caught and stored as a ValueBox, so GetOrAdd keeps that entry.
        // Each later read on the same thread rethrows it without calling the factory again.
        _fallbackFactory = _ =>
        {
            try
            {
                return valueFactory();
            }
            catch (Exception ex)
            {
                return ex;
            }
        };

        _localStorage = new ConcurrentDictionary<Thread, ValueBox>();
    }

    public T Value
    {
        get
        {
            ThrowIfDisposed();
            return _localStorage.GetOrAdd(Thread.CurrentThread, _fallbackFactory).Result;
        }
        set
        {
            ThrowIfDisposed();
            // The implicit T conversion stores a fresh box, so setting a value also clears a
            // stored factory exception for this thread.
            _localStorage[Thread.CurrentThread] = value;
        }
    }

    public IList<T> Values
    {
        get
        {
            ThrowIfDisposed();
            // Reading each box's Result rethrows any stored exception, so one thread's failed
            // factory makes the whole snapshot throw.
            return _localStorage.Values.Select(x => x.Result).ToList();
        }
    }

    public bool IsValueCreated
    {
        get
        {
            ThrowIfDisposed();
            return _localStorage.ContainsKey(Thread.CurrentThread);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        Dispose(true);
        GC.SuppressFinalize(this);
        _isDisposed = true;
    }

    public void RemoveValue()
    {
        ThrowIfDisposed();
        ValueBox box;
        _localStorage.TryRemove(Thread.CurrentThread, out box);
    }

    public void Reset()
    {
        ThrowIfDisposed();
        FlushAllThreadsInternal();
    }

    /// <summary>
    /// The finalizer passes false, so only explicit Dispose clears the dictionary.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        FlushAllThreadsInternal();
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    private void FlushAllThreadsInternal() => _localStorage.Clear();

    ~ReentrancyCounter()
    {
        Dispose(false);
    }

    private class ValueBox
    {
        private T _value; 
        private Exception _exception; 

        public T Result
        {
            get
            {
                if (Exception != null)
                {
                    throw Exception;
                }

                return _value;
            }

            private set { _value = value; }
        }

        private Exception Exception
        {
            get { return _exception; }
            set { _exception = value; }
        }

        /// <summary>
        /// These conversions let factory lambdas and the setter supply a plain T or an Exception
        /// wherever a ValueBox is expected.
        /// </summary>
        public static implicit operator ValueBox(T value) => new ValueBox
                                                             {
                                                                 Result = value
                                                             };

        public static implicit operator ValueBox(Exception exception) => new ValueBox
                                                                         {
                                                                             Exception = exception
                                                                         };
    }
}
