/*
 * Couples an earlier value with a store-message result as one read-only object that compares and
 * hashes by value. Equals and GetHashCode use the same fields with the same default comparers, so
 * equal pairs share a hash code as long as each field type keeps its own Equals and GetHashCode
 * consistent.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class StoreResultPair<TEarlier, TStoreMessageResult>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TStoreMessageResult storeMessageResult;

    /// <summary>
    /// No validation: both arguments are stored unchanged, null included.
    /// </summary>
    [DebuggerHidden]
    public StoreResultPair(TEarlier earlier, TStoreMessageResult storeMessageResult)
    {
        this.earlier = earlier;
        this.storeMessageResult = storeMessageResult;
    }

    public TEarlier Earlier => this.earlier;

    public TStoreMessageResult StoreMessageResult => this.storeMessageResult;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is StoreResultPair<TEarlier, TStoreMessageResult> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TStoreMessageResult>.Default.Equals(this.storeMessageResult, other.storeMessageResult);

    /// <summary>
    /// The earlier value's hash is folded in before the store result's, and unchecked arithmetic
    /// lets the products wrap past the int range.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((231646404 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TStoreMessageResult>.Default.GetHashCode(this.storeMessageResult));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ <>h__TransparentIdentifier2 = {0}, storeMessageResult = {1} }}", this.earlier?.ToString(), this.storeMessageResult?.ToString());
}
