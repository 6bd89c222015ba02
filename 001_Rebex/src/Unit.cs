using System;

/// <summary>The type of a result that carries no value; it has one value.</summary>
internal struct Unit : IEquatable<Unit>
{
    public static readonly Unit Value = default(Unit);

    public static Unit Default => Value;

    public bool Equals(Unit other) => true;

    public override bool Equals(object obj) => obj is Unit;

    public override int GetHashCode() => 0;

    public override string ToString() => "()";
}
