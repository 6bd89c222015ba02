/*
 * Holds an elliptic-curve point as two coordinate byte segments, with equality and hashing over
 * the IsCompressed flag and both coordinates.
 */
using System;

internal struct EcPoint : IEquatable<EcPoint>
{
    public EcPoint(Segment<byte> x, Segment<byte> y)
        : this()
    {
        // Empty coordinates are rejected, so every constructed point has both coordinates set;
        // only default(EcPoint) skips this check.
        if (x.IsEmpty) throw new ArgumentNullException(nameof(x));
        if (y.IsEmpty) throw new ArgumentNullException(nameof(y));

        XCoordinate = x;
        YCoordinate = y;
        IsCompressed = true;
    }

    public bool IsCompressed { get; private set; }

    public byte FormatByte => 4;

    public Segment<byte> XCoordinate { get; private set; }

    public Segment<byte> YCoordinate { get; private set; }

    public bool Equals(EcPoint other)
    {
        return IsCompressed == other.IsCompressed
            && XCoordinate.Equals(other.XCoordinate)
            && YCoordinate.Equals(other.YCoordinate);
    }

    public override bool Equals(object obj) => obj is EcPoint point && Equals(point);

    /// <summary>
    /// Mixes the same three fields that Equals compares, so equal points always get equal hash
    /// codes.
    /// </summary>
    public override int GetHashCode() => (IsCompressed.GetHashCode() * 397 ^ XCoordinate.GetHashCode()) * 397 ^ YCoordinate.GetHashCode();
}
