using System;

/// <summary>
/// Reference-counted handle to an <see cref="IDisposable"/> object: the object is disposed when
/// <see cref="Disposable.Decrement"/> brings the count to zero.
/// </summary>
/// <typeparam name="T">Type of the wrapped object.</typeparam>
internal sealed class CountedHandle<T> : Disposable<T> where T : class, IDisposable
{
    public CountedHandle(int initialCount, T resource)
        : base(initialCount, resource, DisposeResource)
    {
    }

    private static void DisposeResource(T resource) => resource.Dispose();
}
