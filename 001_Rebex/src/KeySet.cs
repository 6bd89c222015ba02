/*
 * Holds five secrets for a channel and blocks reads after disposal. The constructor accepts them
 * only when the base secret reports IsValid and the client secret reports IsClientValid; the
 * server, binder and resumption secrets are not checked. Dispose runs its body once, resetting
 * every field to its default value, and each later property read throws.
 */
using System;

internal sealed class KeySet : IDisposable
{
    BinderSecret privateKey;
    ResumptionSecret publicKey;
    bool disposed;
    BaseSecret baseSecret;
    ClientSecret clientSecret;
    ServerSecret serverSecret;

    public KeySet(BaseSecret baseSecret, ClientSecret clientSecret, ServerSecret serverSecret, BinderSecret privateKey, ResumptionSecret publicKey)
    {
        // A failed check throws before any field is assigned, so no partly filled set is created.
        if (!baseSecret.IsValid)
        {
            throw new ArgumentException("baseSecret");
        }
        if (!clientSecret.IsClientValid)
        {
            throw new ArgumentException("clientSecret");
        }
        this.baseSecret = baseSecret;
        this.clientSecret = clientSecret;
        this.serverSecret = serverSecret;
        this.privateKey = privateKey;
        this.publicKey = publicKey;
    }

    public BaseSecret BaseSecret
    {
        get
        {
            EnsureNotDisposed();
            return baseSecret;
        }
    }

    public ClientSecret ClientSecret
    {
        get
        {
            EnsureNotDisposed();
            return clientSecret;
        }
    }

    public ServerSecret ServerSecret
    {
        get
        {
            EnsureNotDisposed();
            return serverSecret;
        }
    }

    public BinderSecret PrivateKey
    {
        get
        {
            EnsureNotDisposed();
            return privateKey;
        }
    }

    public ResumptionSecret PublicKey
    {
        get
        {
            EnsureNotDisposed();
            return publicKey;
        }
    }

    /// <summary>
    /// The disposed flag makes repeat calls harmless; the second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (!disposed)
        {
            // Resetting to default drops this object's references to the secret values; copies
            // already returned by the properties are not affected.
            baseSecret = default;
            clientSecret = default;
            serverSecret = default;
            privateKey = default;
            publicKey = default;
            disposed = true;
        }
    }

    void EnsureNotDisposed()
    {
        if (disposed)
        {
            ThrowHelper.ThrowObjectDisposed(GetType());
        }
    }
}
