#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class ServerHelloPair2<TPrevious, TServerHello>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TServerHello serverHello;

    [DebuggerHidden]
    public ServerHelloPair2(TPrevious previous, TServerHello serverHello)
    {
        this.previous = previous;
        this.serverHello = serverHello;
    }

    public TPrevious Previous => this.previous;

    public TServerHello ServerHello => this.serverHello;

    /// <summary>
    /// Both fields must be equal under their default comparers. A null value is never equal to a
    /// pair.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is ServerHelloPair2<TPrevious, TServerHello> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TServerHello>.Default.Equals(this.serverHello, other.serverHello);

    /// <summary>
    /// The field order matters: swapping the two values generally changes the hash. The arithmetic
    /// wraps.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TServerHello>.Default.GetHashCode(this.serverHello));

    /// <summary>
    /// Null fields print as empty text. The doubled braces in the format are literal.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, serverHello = {1} }}", this.previous?.ToString(), this.serverHello?.ToString());
}
