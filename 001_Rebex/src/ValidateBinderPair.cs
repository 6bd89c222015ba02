#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class ValidateBinderPair<TPrevious, TBinderValidated>
{
    /// <summary>
    /// Never reassigned after construction, so equality and hash stay as constructed.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TBinderValidated binderValidated;

    [DebuggerHidden]
    public ValidateBinderPair(TPrevious previous, TBinderValidated binderValidated)
    {
        this.previous = previous;
        this.binderValidated = binderValidated;
    }

    public TPrevious Previous => this.previous;

    public TBinderValidated BinderValidated => this.binderValidated;

    /// <summary>
    /// Equal when the earlier stages and the binder result are equal. Nulls compare equal through
    /// the default comparers.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is ValidateBinderPair<TPrevious, TBinderValidated> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TBinderValidated>.Default.Equals(this.binderValidated, other.binderValidated);

    /// <summary>
    /// Combines the two field hashes in order. unchecked lets the multiplications overflow without
    /// throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TBinderValidated>.Default.GetHashCode(this.binderValidated));

    /// <summary>
    /// A null field prints as empty text. The doubled braces are literal.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, binderValidated = {1} }}", this.previous?.ToString(), this.binderValidated?.ToString());
}
