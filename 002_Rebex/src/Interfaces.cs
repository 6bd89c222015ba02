/*
 * Declares the internal contracts that separate the library's parts: logging, object creation,
 * segment readers and writers, task completion, hashing, block ciphers, key import, loading and
 * signing, key codecs and a raw connection. Many byte methods take an array with an offset and a
 * count, so implementers work on a window of the caller's buffer. The delegates let a buffer
 * segment go to either a synchronous or a Task-returning reader or writer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal interface ILicense
{
    string CompanyName { get; }

    string DisplayName { get; }

    string Email { get; }

    string FirstName { get; }

    string LastName { get; }

    string Issue(byte[] key);
}

internal interface ILogSource
{
    Rebex.ILogWriter Logger { get; }
}

internal interface ILogWriter2
{
    Rebex.LogLevel Level { get; }

    void Write(Rebex.LogLevel level, string area, string message);

    /// <summary>
    /// This overload also carries binary data: the length bytes starting at buffer[offset] go with
    /// the message.
    /// </summary>
    void Write(Rebex.LogLevel level, string area, string message, byte[] buffer, int offset, int length);
}

internal interface IObjectFactory2
{
    T Create3<T>() where T : class;
}

internal interface ISegmentConsumer<T>
{
    void Consume(Action<ArraySegment<T>> handler);
}

internal interface IPropertyBag
{
    object GetValue(string name);

    void SetValue(string name, object value);
}

internal interface IIndexedSource<T>
{
    /// <summary>
    /// Gives the indexer the metadata name Element, so it compiles to get_Element and appears under
    /// that name in languages without C# indexer syntax; C# callers still write source[i].
    /// </summary>
    [IndexerName("Element")]
    T this[int index] { get; }

    int Length2 { get; }
}

/// <summary>
/// Each delegate takes its buffer window as an ArraySegment, which carries the array, offset and
/// count in one value; the async forms return their int inside a Task.
/// </summary>
internal delegate int SegmentReader<T>(ArraySegment<T> segment);

internal delegate Task<int> AsyncSegmentReader<T>(ArraySegment<T> segment);

internal delegate int SegmentWriter<T>(ArraySegment<T> segment);

internal delegate Task<int> AsyncSegmentWriter<T>(ArraySegment<T> segment);

internal interface ICompletionSink<T>
{
    /// <summary>
    /// Each member matches a TaskCompletionSource&lt;T&gt; method but takes the source as an
    /// argument, so one sink can act on many sources; the Try forms return bool and the Set forms
    /// return nothing, as they do on TaskCompletionSource.
    /// </summary>
    bool TryComplete(T result, TaskCompletionSource<T> source);

    void SetResult(T result, TaskCompletionSource<T> source);

    bool TrySetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);

    bool TrySetException(Exception exception, TaskCompletionSource<T> source);

    void SetException(IEnumerable<Exception> exceptions, TaskCompletionSource<T> source);

    void SetException(Exception exception, TaskCompletionSource<T> source);

    bool TryCancel(TaskCompletionSource<T> source);

    void SetCanceled(TaskCompletionSource<T> source);
}

internal interface IHashAlgorithm : IDisposable
{
    int HashSize { get; }

    void Update(byte[] buffer, int offset, int count);

    byte[] Finish2();

    void Reset();
}

internal interface IBlockTransform : IDisposable
{
    int InputBlockSize { get; }

    void Initialize(byte[] data);

    void Process(byte[] data);

    /// <summary>
    /// Takes the parameters of ICryptoTransform.TransformBlock, an input window and an output
    /// position, but returns an int.
    /// </summary>
    int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
}

internal interface IDecryptor : IBlockTransform, IDisposable
{
    int ProcessFinal(byte[] buffer, int offset);
}

internal interface IEncryptor : IBlockTransform, IDisposable
{
    void ProcessBlock(byte[] buffer, int offset, int count);
}

internal interface ICipherFactory
{
    IDecryptor CreateDecryptor(byte[] key, AeadParameters parameters);

    IEncryptor CreateEncryptor(byte[] key, AeadParameters parameters);
}

internal interface ISignatureKey
{
    AlgorithmIdentifier Algorithm { get; }

    byte[] Sign(byte[] data);
}

internal interface IKeyWrapper
{
    int BlockSize { get; }

    /// <summary>
    /// No count is passed, so each call's length is fixed by the implementation; BlockSize is the
    /// only length this interface exposes.
    /// </summary>
    void Encrypt(byte[] input, int inputOffset, byte[] output, int outputOffset);

    void Decrypt(byte[] input, int inputOffset, byte[] output, int outputOffset);
}

internal interface IKeyImporter
{
    PrivateKeyInfo ImportPrivateKey(PacketWriter writer, string password);

    ExportedPrivateKey ExportPrivateKey(PrivateKeyInfo privateKey);
}

internal interface IKeyLoader
{
    IKeyAlgorithm Empty2();

    IKeyAlgorithm FromPrivateKey(PrivateKeyInfo privateKey);

    IKeyAlgorithm FromPublicKey(PublicKeyInfo publicKey);
}

internal interface IKeyAlgorithm
{
    string Name { get; }

    AsymmetricKeyAlgorithmId AlgorithmId { get; }

    int KeySize { get; }
}

internal interface ISignatureVerifier
{
    bool Verify(DecryptionParameters parameters);

    byte[] Encrypt2(byte[] data, DecryptionParameters parameters);

    byte[] Decrypt2(byte[] data, DecryptionParameters parameters);
}

internal interface ISignatureProvider
{
    bool Validate(SignatureParameters2 parameters);

    byte[] Sign2(byte[] data, SignatureParameters2 parameters);

    bool VerifySignature(byte[] data, byte[] signature, SignatureParameters2 parameters);
}

internal interface IDigestSigner
{
    byte[] SignHash(byte[] hash, HashingAlgorithmId algorithm);

    bool VerifyHash(byte[] hash, HashingAlgorithmId algorithm, byte[] signature);
}

internal interface IKeyConverter
{
    DerivedKey ConvertKey(byte[] data);
}

internal interface IBlobEncoder
{
    byte[] Encode(byte[] data);
}

internal interface IKeyPairSource
{
    System.Security.Cryptography.CspParameters GetCspParameters();

    PublicKeyInfo GetPublicKeyInfo();

    PrivateKeyInfo GetPrivateKeyInfo(bool silent);
}

internal interface IKeyDataSource
{
    byte[] GetKeyData();
}

internal interface IFlagSource
{
    bool IsAvailable { get; }
}

internal interface IPrivateKeyCodec
{
    PrivateKeyInfo DecodePrivateKey(byte[] data);

    byte[] EncodePrivateKey(PrivateKeyInfo privateKey);
}

internal interface IPublicKeyCodec
{
    PublicKeyInfo DecodePublicKey(byte[] data);

    byte[] EncodePublicKey(PublicKeyInfo publicKey);
}

/// <summary>
/// Follows the shape of SymmetricAlgorithm: key and IV properties, legal key sizes, encryptor and
/// decryptor factories, and key and IV generators.
/// </summary>
internal interface ISymmetricCipher
{
    byte[] Key { get; set; }

    byte[] Iv { get; set; }

    int BlockSizeBits { get; set; }

    System.Security.Cryptography.KeySizes[] LegalKeySizes { get; }

    System.Security.Cryptography.ICryptoTransform CreateEncryptor();

    System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv);

    System.Security.Cryptography.ICryptoTransform CreateDecryptor();

    System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv);

    void GenerateKey();

    void GenerateIv();
}

internal interface IConnection
{
    int Timeout { get; set; }

    /// <summary>
    /// Poll takes microseconds, the unit Socket.Poll uses, while Timeout states no unit.
    /// </summary>
    bool Poll(int microSeconds);

    int Receive(byte[] buffer, int offset, int count);

    int Send(byte[] buffer, int offset, int count);

    void Close();
}

/// <summary>
/// IAsyncWriter and IAsyncReaderWriter both extend IAsyncReader and also require IDisposable and
/// IAsyncDisposable, so an implementation must support both using and await using disposal.
/// </summary>
internal interface IAsyncWriter : IAsyncReader, IDisposable, IAsyncDisposable
{
    Task<int> WriteAsync(ArraySegment<byte> buffer);
}

internal interface IAsyncReaderWriter : IAsyncReader, IDisposable, IAsyncDisposable
{
    Task<int> ReadAsync(ArraySegment<byte> buffer);

    Task FlushAsync();
}
