/*
 * Wraps a byte segment that must be exactly five bytes long and records whether it was ever set,
 * so a default instance can be told apart from a real one. Converting to a segment first validates
 * that flag; equality and hashing look only at the wrapped segment.
 */
using System;

internal struct AeadAdditionalData2 : IEquatable<AeadAdditionalData2>
{
    [Persisted]
    private Segment<byte> _data;

    [Persisted]
    private bool _hasValue;

    public AeadAdditionalData2(Segment<byte> value)
    {
        // Any length other than five is rejected here, so every instance with HasValue true holds
        // five bytes.
        if (value.Length != 5)
            throw new ArgumentException("value");

        _data = value;
        _hasValue = true;
    }

    public bool HasValue
    {
        get => _hasValue;
    }

    public Segment<byte> Data
    {
        get => _data;
    }

    public void Validate()
    {
        if (!HasValue)
            ExceptionHelper.ThrowInvalidState<AeadAdditionalData2>();
    }

    /// <summary>
    /// Validate runs first, so a default instance goes to ExceptionHelper.ThrowInvalidState instead
    /// of returning its unset segment.
    /// </summary>
    public static implicit operator Segment<byte>(AeadAdditionalData2 additionalData)
    {
        additionalData.Validate();
        return additionalData.Data;
    }

    public bool Equals(AeadAdditionalData2 other) => _data.Equals(other._data);

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        return obj is AeadAdditionalData2 other && Equals(other);
    }

    public override int GetHashCode() => _data.GetHashCode() * 397;
}
