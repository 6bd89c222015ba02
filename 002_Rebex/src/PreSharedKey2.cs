using System;

/// <summary>
/// Represents a value of the TLS pre-shared key extension.
/// </summary>
internal struct PreSharedKey2
{

    #region Fields
    /// <summary>
    /// The value and the HasValue flag are persisted together, so a restored default instance still
    /// reads as having no value.
    /// </summary>
    [Persisted]
    private DataBuffer<byte> _value;

    [Persisted]
    private bool _hasValue;
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="PreSharedKey2"/> structure.
    /// </summary>
    /// <param name="pskValue">Pre-shared key value.</param>
    public PreSharedKey2(DataBuffer<byte> pskValue)
    {
        // Assigning default first is required before the constructor can set any field of the
        // struct through its properties.
        this = default(PreSharedKey2);

        // A key of length zero is refused, so HasValue is only true for a non-empty value.
        if (pskValue.Length == 0) throw new ArgumentException("pskValue");

        Value = pskValue;
        HasValue = true;
    }
    #endregion

    /// <summary>
    /// Gets a value that indicates whether this instance is initialized (with valid data).
    /// </summary>
    public bool HasValue
    {
        get { return _hasValue; }
        // The setter is public, so HasValue can be set to true on a default instance whose Value
        // is empty.
        set { _hasValue = value; }
    }

    /// <summary>
    /// Gets the pre-shared key value.
    /// </summary>
    public DataBuffer<byte> Value
    {
        get { return _value; }
        private set { _value = value; }
    }

    #region Operators

    /// <summary>
    /// Performs an implicit conversion of <see cref="PreSharedKey2"/> to <see cref="Secret"/>.
    /// </summary>
    public static implicit operator Secret (PreSharedKey2 psk)
    {
        // Validate input.
        bool isPskValid = psk.HasValue;
        // Converting an instance that has no value throws instead of producing an empty Secret.
        if (!isPskValid) ExceptionHelper.ThrowInvalidState<PreSharedKey2>();

        // Perform conversion.
        var result = new Secret(psk.Value);

        return result;
    }

    /// <summary>
    /// Performs an implicit conversion of <see cref="PreSharedKey2"/> to <see cref="InputKeyingMaterial"/>.
    /// </summary>
    public static implicit operator InputKeyingMaterial (PreSharedKey2 psk)
    {
        // Validate input.
        bool isPskValid = psk.HasValue;
        // The same guard applies as for the Secret conversion. Key material is never built from an
        // unset PSK.
        if (!isPskValid) ExceptionHelper.ThrowInvalidState<PreSharedKey2>();

        // Perform conversion.
        var result = new InputKeyingMaterial(psk.Value);

        return result;
    }
    #endregion
}
