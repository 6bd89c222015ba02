/*
 * Wraps a non-empty secret byte segment with a validity flag. It converts implicitly to Secret or
 * InputKeyingMaterial only while that flag is set, and otherwise throws an uninitialized error.
 */
using System;

internal struct PreSharedKey2
{
    [Sensitive]
    private Segment<byte> _pskValue;

    [Sensitive]
    private bool _isValid;

    public PreSharedKey2(Segment<byte> pskValue)
    {
        // Clearing the struct first allows the Secret setter to be called before every field is
        // assigned. It also leaves the flag false if the empty check throws.
        this = default;
        if (pskValue.IsEmpty)
            throw new ArgumentException("pskValue");
        this.Secret = pskValue;
        this._isValid = true;
    }

    public bool IsValid
    {
        get { return this._isValid; }
        set { this._isValid = value; }
    }

    public Segment<byte> Secret
    {
        get { return this._pskValue; }
        private set { this._pskValue = value; }
    }

    public static implicit operator Secret(PreSharedKey2 psk)
    {
        if (!psk.IsValid)
            ThrowHelper.ThrowUninitialized<PreSharedKey2>();
        return new Secret(psk.Secret);
    }

    public static implicit operator InputKeyingMaterial(PreSharedKey2 psk)
    {
        if (!psk.IsValid)
            ThrowHelper.ThrowUninitialized<PreSharedKey2>();
        return new InputKeyingMaterial(psk.Secret);
    }
}
