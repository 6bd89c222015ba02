/*
 * Declares small contracts shared across the library: identity, logging and factory access,
 * indexed and segmented data sources, task completion, hashing and symmetric cipher transforms.
 * Most of them take or return plain arrays with offsets rather than streams.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal interface IPersonIdentity
{
    string CompanyName { get; }
    string DisplayName { get; }
    string Email { get; }
    string FirstName { get; }
    string LastName { get; }

    string Issue(byte[] key);
}

internal interface ILoggable
{
    Rebex.ILogWriter Logger { get; }
}

internal interface IInstanceFactory
{
    T Create<T>() where T : class;
}

/// <summary>
/// ForEachSegment hands each ArraySegment of the data to the action, instead of exposing one
/// contiguous array.
/// </summary>
internal interface ISegmentSource<T>
{
    void ForEachSegment(Action<ArraySegment<T>> action);
}

internal interface IIndexedCollection<T>
{
    T this[int index] { get; }

    int Count { get; }
}

/// <summary>
/// The handler and callback pairs have identical signatures, yet as separate delegate types they
/// cannot be assigned to one another without wrapping.
/// </summary>
internal delegate int SegmentHandler<T>(ArraySegment<T> segment);

internal delegate Task<int> AsyncSegmentHandler<T>(ArraySegment<T> segment);

internal delegate int SegmentCallback<T>(ArraySegment<T> segment);

internal delegate Task<int> AsyncSegmentCallback<T>(ArraySegment<T> segment);

/// <summary>
/// The TaskCompletionSource is passed in rather than held, so one sink can complete many sources;
/// the Try forms return bool like the matching TaskCompletionSource methods.
/// </summary>
internal interface ICompletionSink<T>
{
    bool TrySetResult(T result, TaskCompletionSource<T> source);
    void SetResult(T result, TaskCompletionSource<T> source);
    bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);
    bool TrySetException(Exception exception, TaskCompletionSource<T> source);
    void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);
    void SetException(Exception exception, TaskCompletionSource<T> source);
    bool TrySetCanceled(TaskCompletionSource<T> source);
    void SetCanceled(TaskCompletionSource<T> source);
}

internal interface IHashAlgorithm : IDisposable
{
    int HashSize { get; }

    void Update(byte[] buffer, int offset, int count);

    byte[] ComputeHash();

    void Reset();
}

internal interface ICipherTransform : IDisposable
{
    int InputBlockSize { get; }

    void SetKey(byte[] key);

    void SetIv(byte[] iv);

    int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
}

internal interface IDecryptor : ICipherTransform, IDisposable
{
    int Decrypt(byte[] buffer, int offset);
}

internal interface IEncryptor : ICipherTransform, IDisposable
{
    void Encrypt(byte[] buffer, int offset, int count);
}

internal interface ICipherFactory
{
    IDecryptor CreateDecryptor(byte[] key, CipherParameters parameters);

    IEncryptor CreateEncryptor(byte[] key, CipherParameters parameters);
}
