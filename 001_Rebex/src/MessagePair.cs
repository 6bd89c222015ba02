/*
 * Joins an earlier value with a messages value into one immutable object that is compared, hashed
 * and printed by value. Both parts come from the constructor and are read back through Earlier and
 * Messages.
 */
#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

internal sealed class MessagePair<TEarlier, TMessages>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TEarlier earlier;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TMessages messages;

    [DebuggerHidden]
    public MessagePair(TEarlier earlier, TMessages messages)
    {
        this.earlier = earlier;
        this.messages = messages;
    }

    public TEarlier Earlier => this.earlier;

    public TMessages Messages => this.messages;

    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is MessagePair<TEarlier, TMessages> other
        && EqualityComparer<TEarlier>.Default.Equals(this.earlier, other.earlier)
        && EqualityComparer<TMessages>.Default.Equals(this.messages, other.messages);

    /// <summary>
    /// Field order matters: the earlier value's hash is multiplied once more than the messages
    /// hash, so pairs with the two values swapped usually hash differently.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TEarlier>.Default.GetHashCode(this.earlier)) * -1521134295
            + EqualityComparer<TMessages>.Default.GetHashCode(this.messages));

    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ <>h__TransparentIdentifier3 = {0}, messages = {1} }}", this.earlier?.ToString(), this.messages?.ToString());
}
