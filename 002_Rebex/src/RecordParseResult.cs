/*
 * Holds the result of parsing one record: the step reached, the header and body buffers, the start
 * of a fragment, the content type, and how many bytes were consumed. Default and FromFragment
 * build common cases with empty buffers. MarkKnownFragmentedHandshake sets its flag on this same
 * instance and returns it.
 */
using System;

internal class RecordParseResult
{
    /// <summary>
    /// The shared Default carries a PayloadOnly step, empty buffers and ApplicationData as content
    /// type.
    /// </summary>
    static RecordParseResult() =>
        Default = new RecordParseResult(HandshakeStep.PayloadOnly, DataBuffer<byte>.Empty, DataBuffer<byte>.Empty,
            DataBuffer<byte>.Empty, RecordType2.ApplicationData, null, Optional<RecordHeader>.None, 0);

    public RecordParseResult(HandshakeStep type, DataBuffer<byte> header, DataBuffer<byte> body,
        DataBuffer<byte> fragmentStart, RecordType2 contentType, bool? knownFragmentedHandshake,
        Optional<RecordHeader> records, int consumedLength = 0)
    {
        // The default HandshakeStep value is rejected, so every result carries an explicit step.
        if (type == default(HandshakeStep))
            throw new ArgumentNullException(nameof(type));
        Type = type;
        Header = header;
        Body = body;
        FragmentStart = fragmentStart;
        ContentType = contentType;
        KnownFragmentedHandshake = knownFragmentedHandshake;
        ConsumedLength = consumedLength;
        // A null Optional is turned into None, so Records can be read without a null check.
        Records = records is null ? Optional<RecordHeader>.None : records;
    }

    public Optional<RecordHeader> Records { get; private set; }

    public int ConsumedLength { get; private set; }

    public bool? KnownFragmentedHandshake { get; private set; }

    /// <summary>
    /// Starts false; only MarkKnownFragmentedHandshake sets it, separately from the nullable
    /// KnownFragmentedHandshake passed to the constructor.
    /// </summary>
    public bool IsKnownFragmentedHandshakeRecord { get; private set; }

    public HandshakeStep Type { get; private set; }

    public DataBuffer<byte> Header { get; private set; }

    public RecordType2 ContentType { get; private set; }

    public DataBuffer<byte> Body { get; private set; }

    public DataBuffer<byte> FragmentStart { get; private set; }

    public static RecordParseResult Default { get; private set; }

    /// <summary>
    /// Only handshake records can be marked. Marking Default, whose content type is
    /// ApplicationData, throws.
    /// </summary>
    public RecordParseResult MarkKnownFragmentedHandshake()
    {
        if (ContentType != RecordType2.Handshake)
            throw new InvalidOperationException();
        IsKnownFragmentedHandshakeRecord = true;
        return this;
    }

    public override string ToString() => StringFormatter.Format(
        "DeserializeRecordResult - ContentType: {0}, FragmentStart: {1}, IsKnownFragmentedHandshakeRecord: {2}, Type: {3}",
        new object[] { ContentType, FragmentStart, IsKnownFragmentedHandshakeRecord, Type });

    /// <summary>
    /// Only the fragment buffer is carried. The content type is left at its default value and the
    /// consumed length at zero.
    /// </summary>
    public static RecordParseResult FromFragment(DataBuffer<byte> fragmentStart) =>
        new RecordParseResult(HandshakeStep.PayloadOnly, DataBuffer<byte>.Empty, DataBuffer<byte>.Empty,
            fragmentStart, default(RecordType2), null, Optional<RecordHeader>.None, 0);
}
