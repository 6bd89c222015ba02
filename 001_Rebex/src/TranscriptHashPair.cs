#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain: the earlier stage and the transcript hash; compared by value.
/// </summary>
internal sealed class TranscriptHashPair<TPrevious, TTranscriptHash>
{
    /// <summary>
    /// Readonly, so the pair's fields and hash stay as constructed.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TTranscriptHash transcriptHash;

    [DebuggerHidden]
    public TranscriptHashPair(TPrevious previous, TTranscriptHash transcriptHash)
    {
        this.previous = previous;
        this.transcriptHash = transcriptHash;
    }

    public TPrevious Previous => this.previous;

    public TTranscriptHash TranscriptHash => this.transcriptHash;

    /// <summary>
    /// Equal when both the earlier stage and the transcript hash are equal under their default
    /// comparers.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is TranscriptHashPair<TPrevious, TTranscriptHash> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TTranscriptHash>.Default.Equals(this.transcriptHash, other.transcriptHash);

    /// <summary>
    /// Combines the earlier stage's hash with the transcript hash's hash, in that order. The
    /// arithmetic wraps.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TTranscriptHash>.Default.GetHashCode(this.transcriptHash));

    /// <summary>
    /// Null fields print as empty text. The doubled braces are literal.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, transcriptHash = {1} }}", this.previous?.ToString(), this.transcriptHash?.ToString());
}
