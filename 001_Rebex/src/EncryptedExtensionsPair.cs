#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class EncryptedExtensionsPair<TPrevious, TEncryptedExtensions>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEncryptedExtensions encryptedExtensions;

    [DebuggerHidden]
    public EncryptedExtensionsPair(TPrevious previous, TEncryptedExtensions encryptedExtensions)
    {
        this.previous = previous;
        this.encryptedExtensions = encryptedExtensions;
    }

    public TPrevious Previous => this.previous;

    public TEncryptedExtensions EncryptedExtensions => this.encryptedExtensions;

    /// <summary>
    /// Both stages are compared with their default comparers, so separately built pairs holding
    /// equal stages are equal; a null stage equals only null.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is EncryptedExtensionsPair<TPrevious, TEncryptedExtensions> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TEncryptedExtensions>.Default.Equals(this.encryptedExtensions, other.encryptedExtensions);

    /// <summary>
    /// Mixes previous, then encryptedExtensions, with a fixed seed and multiplier; unchecked lets
    /// overflow wrap, and swapping the two values changes the hash.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TEncryptedExtensions>.Default.GetHashCode(this.encryptedExtensions));

    /// <summary>
    /// Doubled braces print literal braces; a null member prints as empty text.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, encryptedExtensions = {1} }}", this.previous?.ToString(), this.encryptedExtensions?.ToString());
}
