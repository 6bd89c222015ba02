using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A producer/consumer buffer of messages: producers enqueue, a consumer awaits the next item.
/// </summary>
internal interface IMessageBuffer<T> : IDisposable
{
    void Enqueue(T item);

    Task EnqueueAsync(T item);

    Task<T> DequeueAsync(CancellationToken cancellationToken);

    T[] ToArray();
}
