#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A step's link of a query chain: the earlier value and the message the state recorded; compared by value.
/// </summary>
internal sealed class StoreMessageResultPair<TEarlier, TStoreMessageResult>
{
    /// <summary>
    /// Readonly fields keep the pair's equality and hash the same for its whole life.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TStoreMessageResult storeMessageResult;

    [DebuggerHidden]
    public StoreMessageResultPair(TEarlier earlier, TStoreMessageResult storeMessageResult)
    {
        this.earlier = earlier;
        this.storeMessageResult = storeMessageResult;
    }

    public TEarlier Earlier => this.earlier;

    public TStoreMessageResult StoreMessageResult => this.storeMessageResult;

    /// <summary>
    /// Equal when both fields are equal under their default comparers. Null fields compare equal to
    /// null.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is StoreMessageResultPair<TEarlier, TStoreMessageResult> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TStoreMessageResult>.Default.Equals(this.storeMessageResult, other.storeMessageResult);

    /// <summary>
    /// Order-sensitive combination of the two field hashes. The arithmetic wraps on overflow.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TStoreMessageResult>.Default.GetHashCode(this.storeMessageResult));

    /// <summary>
    /// Null fields print as empty text. The doubled braces print as braces.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ earlier = {0}, storeMessageResult = {1} }}", this.earlier?.ToString(), this.storeMessageResult?.ToString());
}
