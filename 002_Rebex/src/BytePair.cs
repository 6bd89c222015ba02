/*
 * Holds two non-empty byte buffers with value equality. Only the constructor sets the properties,
 * and it rejects an empty buffer with ArgumentNullException. Equals and GetHashCode combine
 * IsDefault with both buffers.
 */
using System;

internal struct BytePair : IEquatable<BytePair>
{
    public BytePair(DataBuffer<byte> x, DataBuffer<byte> y)
        : this()
    {
        if (x.IsEmpty)
            throw new ArgumentNullException(nameof(x));

        if (y.IsEmpty)
            throw new ArgumentNullException(nameof(y));

        this.First = x;
        this.Second = y;
        // A default(BytePair) skips this constructor and keeps IsDefault false, so Equals tells it
        // apart from any constructed pair even when the buffers compare equal.
        this.IsDefault = true;
    }

    public bool IsDefault { get; private set; }

    public byte Code => 4;

    public DataBuffer<byte> First { get; private set; }

    public DataBuffer<byte> Second { get; private set; }

    public bool Equals(BytePair other) =>
        this.IsDefault == other.IsDefault && this.First.Equals(other.First) && this.Second.Equals(other.Second);

    public override bool Equals(object obj) => !(obj is null) && obj is BytePair && Equals((BytePair) obj);

    public override int GetHashCode() => (this.IsDefault.GetHashCode() * 397 ^ this.First.GetHashCode()) * 397 ^ this.Second.GetHashCode();
}
