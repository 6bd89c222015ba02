/*
 * Pairs a secret with the hash descriptor it was sized for. Construction checks that the secret's
 * byte length equals (int)hash, for example 32 bytes when that value is 32. A default instance has
 * isValid false, which IsValid and EnsureValid expose. Both implicit conversions call EnsureValid,
 * while SecretBytes and Hash do not.
 */
using System;

internal struct ServerSecret : System.IEquatable<ServerSecret>
{
    [Persisted]
    private readonly Secret secret;
    [Persisted]
    private readonly HashDescriptor hash;
    [Persisted]
    private readonly bool isValid;

    public ServerSecret(Secret secret, HashDescriptor hash)
    {
        // Both parts are checked before the length comparison, so an invalid part fails first.
        secret.EnsureValid();
        hash.EnsureValid();
        this.secret = secret;
        this.hash = hash;
        DataBuffer<byte> secretBytes = secret.SecretBytes;
        if (secretBytes.Length != (int)hash)
            throw new System.ArgumentException("secret");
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
            ExceptionHelper.ThrowInvalidState<ServerSecret>();
    }

    public DataBuffer<byte> SecretBytes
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
            return hash;
        }
    }

    /// <summary>
    /// Equality and the hash code use only secret and hash, not isValid.
    /// </summary>
    public bool Equals(ServerSecret other)
    {
        if (secret.Equals(other.secret))
            return hash.Equals(other.hash);
        return false;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (obj is ServerSecret)
            return Equals((ServerSecret)obj);
        return false;
    }

    public override int GetHashCode()
    {
        // Multiplication binds tighter than xor, so this is (secret hash × 397) xor the hash
        // descriptor's hash.
        return secret.GetHashCode() * 397 ^ hash.GetHashCode();
    }

    public override string ToString()
    {
        return StringFormatter.Format("ServerSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { hash, secret });
    }

    public static implicit operator Secret(ServerSecret serverSecret)
    {
        serverSecret.EnsureValid();
        return serverSecret.secret;
    }

    public static implicit operator DataBuffer<byte>(ServerSecret serverSecret)
    {
        serverSecret.EnsureValid();
        return serverSecret.SecretBytes;
    }
}
