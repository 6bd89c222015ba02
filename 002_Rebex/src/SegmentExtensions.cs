/*
 * Releases the byte arrays behind possibly nested DataBuffer<byte> segments to
 * ArrayPool<byte>.yqw, but only when FeatureFlags3.pin is set. It also supplies IBufferedReader
 * instances through IPacketCodec's Encode and Send. ReaderPool recycles PooledReader objects:
 * Encode takes one from its pool and loads it with vvl, and disposing the reader hands it back
 * through Send. ReaderExtensions read values, strings, arrays and length-bounded item lists by
 * moving the reader's position ppr, which is bounded by ppq.
 */
using System;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Collections.Concurrent;

internal static class SegmentExtensions
{
    public static void ReleaseBuffer(this DataBuffer<byte> buffer)
    {
        // Nothing is released unless pin is set and dkv is false; with dkt set the single dkq
        // array is returned, first cleared over vfw elements when ResumeSession is on.
        if (FeatureFlags3.pin)
            if (!buffer.dkv)
                if (buffer.dkt)
                {
                    if (FeatureFlags3.ResumeSession)
                        System.Array.Clear(buffer.dkq, 0, buffer.vfw);
                    ArrayPool<byte>.yqw.jvc(buffer.dkq);
                }
                else
                {
                    // Otherwise the children in dku are flattened recursively, and Distinct makes
                    // an array shared by several children go back to the pool only once.
                    EnumerableExtensions.ForEach(buffer.dku.SelectMany(NestedBytes).Distinct(), ArrayPool<byte>.yqw.jvc);
                }
    }

    public static void ReleaseAll(this System.Collections.Generic.IEnumerable<DataBuffer<byte>> buffers)
    {
        // Buffers with dks contribute their nested arrays and the others without dkv contribute
        // dkq; the combined list is deduplicated. The buffers sequence is enumerated twice, so it
        // must yield the same items each time.
        if (FeatureFlags3.pin)
            EnumerableExtensions.ForEach(Enumerable.Concat(buffers.Where(buffer => !buffer.dkv && !buffer.dks).Select(buffer => buffer.dkq), buffers.Where(buffer => buffer.dks).SelectMany(buffer => NestedBytes(buffer))).Distinct(), ArrayPool<byte>.yqw.jvc);
    }

    /// <summary>
    /// Yields nothing for dkv, the single dkq for dkt, otherwise the distinct arrays of all nested
    /// children.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<byte[]> GetBytes(this DataBuffer<byte> buffer) =>
        buffer.dkv ? Enumerable.Empty<byte[]>() : buffer.dkt ? (System.Collections.Generic.IEnumerable<byte[]>)new byte[][] { buffer.dkq } : buffer.dku.SelectMany(child => NestedBytes(child)).Distinct();

    /// <summary>
    /// The lambda refers to NestedBytes itself, which works because the field is read when the
    /// lambda runs, after initialization; recursion stops at buffers with dkt.
    /// </summary>
    private static readonly Func<DataBuffer<byte>, System.Collections.Generic.IEnumerable<byte[]>> NestedBytes = (buffer) => buffer.dkt ? SingleItemExtensions.AsSequence(buffer.dkq) : buffer.dku.SelectMany(NestedBytes);
}

internal class ReaderPool : IPacketCodec, System.IDisposable
{
    private readonly ItemList<IBufferedReader> pool;
    private static readonly IPacketCodec sharedCodec;

    /// <summary>
    /// Shared is fixed once per process by SendHeartbeat: a pooling ReaderPool when set, otherwise
    /// NullReaderPool.
    /// </summary>
    static ReaderPool()
    {
        if (FeatureFlags3.SendHeartbeat)
            sharedCodec = new ReaderPool();
        else
            sharedCodec = new NullReaderPool();
    }

    public ReaderPool() => pool = new ObjectPool<IBufferedReader>(0x64, () => new PooledReader(this));

    public static IPacketCodec Shared => sharedCodec;

    public virtual void Send(IBufferedReader reader)
    {
        if (reader is null)
            return;
        // A null reader is ignored rather than stored in the pool.
        pool.afw(reader);
    }
    public virtual IBufferedReader Encode(DataBuffer<byte> buffer)
    {
        // The caller returns this reader by disposing it, not by calling Send directly.
        IBufferedReader result = pool.afu();
        result.vvl(buffer);
        return result;
    }
    public void Dispose()
    {
        ItemList<IBufferedReader> d = pool;
        if (d != null)
            d.Dispose();
    }
    private class PooledReader
      : PacketWriter
    {
        private readonly ReaderPool owner;
        public PooledReader(ReaderPool owner)
          : base(DataBuffer<byte>.dkp) =>
            this.owner = owner;
        /// <summary>
        /// vvk runs before the reader is handed back, so it has run before any later Encode can
        /// take this reader again.
        /// </summary>
        public override void Dispose()
        {
            vvk();
            owner.Send(this);
        }
    }
}

internal static class ClockProvider
{
    private static readonly Func<DateTime> utcNow = () => DateTime.UtcNow;

    public static Func<DateTime> GetUtcNowProvider() =>
        utcNow;
}

internal class NullReaderPool : IPacketCodec, System.IDisposable
{
    public void Send(IBufferedReader reader)
    {
    }
    /// <summary>
    /// Each call allocates a new PacketWriter, and Send discards readers, so nothing is reused.
    /// </summary>
    public IBufferedReader Encode(DataBuffer<byte> buffer) =>
        new PacketWriter(buffer);
    public void Dispose()
    {
    }
}

internal static class ExceptionExtensions
{
    public static AlertDescription3 ToErrorInfo(this Exception exception)
    {
        if (exception is null)
            throw new ArgumentNullException(nameof(exception));
        // Any exception other than TlsProtocolException, or one without an alert, maps to InternalError.
        return !(exception is TlsProtocolException a) ? AlertDescription3.InternalError : a.Alert.ibq(alert => alert.Description, () => AlertDescription3.InternalError);
    }
}

internal static class ReaderExtensions
{
    public static Uint24 ReadVersion(this IBufferedReader reader)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        // Three bytes are read in order and passed to Uint24 reversed: the third byte read is the
        // first argument.
        byte num1 = reader.vus();
        byte num2 = reader.vus();
        return new Uint24(reader.vus(), num2, num1);
    }
    public static DataBuffer<byte> ReadSegment(this IBufferedReader reader, int length)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        // A zero length returns the shared TlsMessages.EmptyBytes without touching the reader.
        return length == 0 ? TlsMessages.EmptyBytes : reader.vut(length);
    }
    public static T[] ReadArray<T>(
      this IBufferedReader reader,
      Func<IBufferedReader, T> readElement,
      int numberOfElements)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        if (numberOfElements < 0)
            throw new ArgumentOutOfRangeException(nameof(numberOfElements));
        T[] objArray = new T[numberOfElements];
        for (int index = 0; index < numberOfElements; index++)
            objArray[index] = readElement(reader);
        return objArray;
    }
    public static bool IsAtEnd(this IBufferedReader reader)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        return reader.ppr == reader.ppq;
    }
    public static string ReadString(this IBufferedReader reader, int length)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        if (length < 0)
            throw new ArgumentOutOfRangeException(nameof(length));
        // Available bytes are ppq minus ppr; with ppq 10 and ppr 7, lengths up to 3 pass and 4
        // throws.
        if (length > reader.ppq - reader.ppr)
            throw new PacketEndException("Not enough data available.");
        DataBuffer<byte> data = reader.vvj().mxz();
        // Decoding reads the underlying array at dkr plus ppr, then vur moves the reader past the
        // consumed bytes.
        string a = TextEncodings.bwo.GetString(data.dkq, data.dkr + reader.ppr, length);
        reader.vur(length);
        return a;
    }
    public static DataBuffer<byte> ReadRemaining(this IBufferedReader reader)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        return reader.vvj().myc(reader.ppr);
    }
    public static DataBuffer<T> ReadExtensionList<T>(
      this IBufferedReader reader,
      Func<IBufferedReader, T> readItem,
      int length)
    {
        int num1 = 0;
        System.Collections.Generic.List<T> objList = new System.Collections.Generic.List<T>();
        // Each item's size is the change in ppr, and reading stops once the total reaches length.
        // For example, length 5 with 2-byte items totals 2, 4, then 6, and 6 exceeds 5, so the
        // check below throws.
        while (num1 < length)
        {
            int start = reader.ppr;
            T item = readItem(reader);
            objList.Add(item);
            num1 += reader.ppr - start;
        }
        if (num1 > length)
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        return (DataBuffer<T>)objList.ToArray();
    }
}
