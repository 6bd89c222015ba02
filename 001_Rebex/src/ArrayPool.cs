using System;

/// <summary>
/// Lends arrays for reuse. <see cref="Shared"/> serves the whole process; a new instance keeps
/// its own arrays. Rent may give a longer array than asked for.
/// </summary>
internal class ArrayPool<T>
{
    public static readonly ArrayPool<T> Shared = new ArrayPool<T>(System.Buffers.ArrayPool<T>.Shared);

    private readonly System.Buffers.ArrayPool<T> pool;

    public ArrayPool()
        : this(System.Buffers.ArrayPool<T>.Create())
    {
    }

    private ArrayPool(System.Buffers.ArrayPool<T> pool)
    {
        this.pool = pool;
    }

    public T[] Rent(int minimumLength) => pool.Rent(minimumLength);

    public void Return(T[] array, bool clearArray = false)
    {
        if (array == null)
            throw new ArgumentNullException("array");
        pool.Return(array, clearArray);
    }
}
