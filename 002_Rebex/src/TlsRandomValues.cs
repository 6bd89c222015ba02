/*
 * Two value types that wrap key material together with the hash descriptor it belongs to. Each is
 * valid only when built through its constructor, which requires the key length in bytes to equal
 * the descriptor's integer value. A default instance reports IsValid false. The implicit
 * conversions call EnsureValid first, so an invalid instance throws instead of converting.
 */
using System;

internal struct BaseSecret : IEquatable<BaseSecret>
{
    [Persisted]
    private PseudoRandomKey secret;

    [Persisted]
    private HashDescriptor hashFunctionInfo;

    [Persisted]
    private bool isValid;

    /// <summary>
    /// For example, a 32-byte key passes only with a descriptor whose integer value is 32. Any
    /// other length throws.
    /// </summary>
    public BaseSecret(PseudoRandomKey secret, HashDescriptor hashFunctionInfo)
    {
        secret.EnsureValid();
        hashFunctionInfo.AssertIsDefinedHashAlgorithm();
        if (secret.KeyBytes.Count != (int)hashFunctionInfo)
        {
            throw new ArgumentException("secret");
        }
        this.secret = secret;
        this.hashFunctionInfo = hashFunctionInfo;
        // The only place the flag is set, so default(BaseSecret) stays invalid.
        isValid = true;
    }

    public bool IsValid
    {
        get
        {
            return isValid;
        }
    }

    public void EnsureValid()
    {
        if (!IsValid)
        {
            ExceptionHelper.ThrowInvalidState<BaseSecret>();
        }
    }

    /// <summary>
    /// Unlike the conversion operators, this getter does not call EnsureValid.
    /// </summary>
    public DataBuffer<byte> Secret
    {
        get
        {
            return secret.KeyBytes;
        }
    }

    public HashDescriptor Hash
    {
        get
        {
            return hashFunctionInfo;
        }
    }

    /// <summary>
    /// Compares the key and hash only. The validity flag is not compared.
    /// </summary>
    public bool Equals(BaseSecret other)
    {
        if (!secret.Equals(other.secret))
        {
            return false;
        }
        return hashFunctionInfo.Equals(other.hashFunctionInfo);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (!(obj is BaseSecret))
        {
            return false;
        }
        return Equals((BaseSecret)obj);
    }

    public override int GetHashCode()
    {
        // Combines the key and hash hashes with the multiplier 397 and XOR, matching the two
        // fields that Equals compares.
        return secret.GetHashCode() * 397 ^ hashFunctionInfo.GetHashCode();
    }

    public override string ToString()
    {
        return StringFormatter.Format("BaseSecret: HashHashSizeInBytes: {0}, Secret: {1}", hashFunctionInfo, secret);
    }

    public static implicit operator PseudoRandomKey(BaseSecret baseSecret)
    {
        baseSecret.EnsureValid();
        return baseSecret.secret;
    }

    public static implicit operator DataBuffer<byte>(BaseSecret baseSecret)
    {
        baseSecret.EnsureValid();
        return baseSecret.Secret;
    }

    public static implicit operator Secret(BaseSecret baseSecret)
    {
        baseSecret.EnsureValid();
        // Converts the stored PseudoRandomKey with an explicit cast to Secret.
        return (Secret)baseSecret.secret;
    }
}

internal struct BinderSecret : IEquatable<BinderSecret>
{
    [Persisted]
    private Secret secret;

    [Persisted]
    private HashDescriptor hashFunctionInfo;

    [Persisted]
    private bool isValid;

    /// <summary>
    /// Applies the same length rule as BaseSecret, checked against SecretBytes.
    /// </summary>
    public BinderSecret(Secret secret, HashDescriptor hashFunctionInfo)
    {
        secret.EnsureValid();
        hashFunctionInfo.AssertIsDefinedHashAlgorithm();
        if (secret.SecretBytes.Count != (int)hashFunctionInfo)
        {
            throw new ArgumentException("secret");
        }
        this.secret = secret;
        this.hashFunctionInfo = hashFunctionInfo;
        isValid = true;
    }

    public bool IsValid => isValid;

    public void EnsureValid()
    {
        if (!IsValid)
        {
            ExceptionHelper.ThrowInvalidState<BinderSecret>();
        }
    }

    /// <summary>
    /// Returns the raw bytes without a validity check.
    /// </summary>
    public DataBuffer<byte> Secret
    {
        get
        {
            return secret.SecretBytes;
        }
    }

    public HashDescriptor Hash
    {
        get
        {
            return hashFunctionInfo;
        }
    }

    /// <summary>
    /// Compares the secret and hash only, not IsValid.
    /// </summary>
    public bool Equals(BinderSecret other)
    {
        if (!secret.Equals(other.secret))
        {
            return false;
        }
        return hashFunctionInfo.Equals(other.hashFunctionInfo);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }
        if (!(obj is BinderSecret))
        {
            return false;
        }
        return Equals((BinderSecret)obj);
    }

    public override int GetHashCode()
    {
        return secret.GetHashCode() * 397 ^ hashFunctionInfo.GetHashCode();
    }

    public override string ToString()
    {
        return StringFormatter.Format("BinderSecret: HashHashSizeInBytes: {0}, Secret: {1}", hashFunctionInfo, secret);
    }

    /// <summary>
    /// Throws through EnsureValid on a default instance instead of returning an unset secret.
    /// </summary>
    public static implicit operator Secret(BinderSecret binderSecret)
    {
        binderSecret.EnsureValid();
        return binderSecret.secret;
    }

    public static implicit operator DataBuffer<byte>(BinderSecret binderSecret)
    {
        binderSecret.EnsureValid();
        return binderSecret.Secret;
    }
}
