/*
 * Computes and checks handshake Finished data, runs secret derivation and HKDF extraction behind a
 * disposable deriver, and keeps the per-connection handshake state that owns the traffic
 * transforms and secrets. FinishedVerifier turns a secret and a transcript hash into expected
 * verify data through KeyDerivationFunction, using the Deriver and HashServiceProvider it was
 * built with. KeyDeriver reads its inputs from KeyDerivationInput and ExpandParameters.
 * HandshakeState and HandshakeSecrets share one rule: once disposed, every accessor throws.
 * HandshakeState also tracks which transforms it still owns, so that disposing it releases only
 * those.
 */
using System;
using Rebex.Security.Cryptography;

/// <summary>
/// Client and server Finished values come from one private routine, so the two sides differ only in
/// which secret the caller passes in. The two injected services are kept for the object's lifetime
/// and are not disposed here.
/// </summary>
internal class FinishedVerifier : TenthResource, IDisposable, ServerVerifyFinishedDataService
{
    private readonly Deriver deriver;
    private readonly HashServiceProvider hashServiceProvider;
    private bool disposed;

    /// <summary>
    /// Both collaborators are required, because every compute or verify call forwards them to
    /// KeyDerivationFunction.DeriveKeyMaterial.
    /// </summary>
    public FinishedVerifier(Deriver deriver, HashServiceProvider hashServiceProvider)
    {
        if (deriver == null)
            throw new ArgumentNullException("deriver");
        if (hashServiceProvider == null)
            throw new ArgumentNullException("hashServiceProvider");
        this.deriver = deriver;
        this.hashServiceProvider = hashServiceProvider;
    }

    /// <summary>
    /// A secret that is invalid or has no bytes, or a transcript hash with no bytes, is rejected
    /// with ArgumentException before any derivation runs. The result depends only on the secret,
    /// the transcript hash and the algorithm.
    /// </summary>
    public DataBuffer<byte> ComputeClientFinished(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
    {
        ThrowIfDisposed();
        if (!baseKey.IsValid || baseKey.SecretBytes.IsEmpty)
            throw new ArgumentException("baseKey");
        if (transcriptHash.HashBytes.IsEmpty)
            throw new ArgumentException("transcriptHash");
        return ComputeFinished(baseKey, transcriptHash, algorithm);
    }

    public bool VerifyClientFinished(Secret clientHandshakeTrafficSecret, TranscriptHash transcriptHash, DataBuffer<byte> clientVerifyData, HashingAlgorithmId algorithm)
    {
        ThrowIfDisposed();
        if (!clientHandshakeTrafficSecret.IsValid || clientHandshakeTrafficSecret.SecretBytes.IsEmpty)
            throw new ArgumentException("clientHandshakeTrafficSecret");
        if (transcriptHash.HashBytes.IsEmpty)
            throw new ArgumentException("transcriptHash");
        if (clientVerifyData.IsEmpty)
            throw new ArgumentException("clientVerifyData");
        // Recomputed from the same inputs the peer should have used. The received data must have
        // exactly expected.Length bytes, all of which must match.
        DataBuffer<byte> expected = ComputeFinished(clientHandshakeTrafficSecret, transcriptHash, algorithm);
        // The length check runs first, so AreEqual only ever compares expected.Length bytes on
        // both sides. For example, a 32-byte expected value against 31 received bytes returns
        // false without reading either array.
        return clientVerifyData.Length == expected.Length && BufferUtil.AreEqual(expected.ToArray(), 0, clientVerifyData.ToArray(), 0, expected.Length);
    }

    /// <summary>
    /// This takes the same path as ComputeClientFinished. The caller decides which side's base key
    /// to supply.
    /// </summary>
    public DataBuffer<byte> ComputeServerFinished(Secret baseKey, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
    {
        ThrowIfDisposed();
        if (!baseKey.IsValid || baseKey.SecretBytes.IsEmpty)
            throw new ArgumentException("baseKey");
        if (transcriptHash.HashBytes.IsEmpty)
            throw new ArgumentException("transcriptHash");
        return ComputeFinished(baseKey, transcriptHash, algorithm);
    }

    /// <summary>
    /// Mirrors VerifyClientFinished: it validates the inputs, recomputes from the same secret and
    /// transcript, and then applies the same length-then-content comparison.
    /// </summary>
    public bool VerifyServerFinished(Secret baseKey, TranscriptHash transcriptHash, DataBuffer<byte> serverVerifyData, HashingAlgorithmId algorithm)
    {
        ThrowIfDisposed();
        if (!baseKey.IsValid || baseKey.SecretBytes.IsEmpty)
            throw new ArgumentException("baseKey");
        if (transcriptHash.HashBytes.IsEmpty)
            throw new ArgumentException("transcriptHash");
        if (serverVerifyData.IsEmpty)
            throw new ArgumentException("serverVerifyData");
        DataBuffer<byte> expected = ComputeFinished(baseKey, transcriptHash, algorithm);
        return serverVerifyData.Length == expected.Length && BufferUtil.AreEqual(expected.ToArray(), 0, serverVerifyData.ToArray(), 0, expected.Length);
    }

    /// <summary>
    /// Only sets the flag, so a second call does nothing and every later compute or verify call
    /// throws through ThrowIfDisposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
    }

    /// <summary>
    /// Every public compute and verify method calls this first, so no derivation runs on a disposed
    /// verifier.
    /// </summary>
    protected virtual void ThrowIfDisposed()
    {
        if (disposed)
            ExceptionHelper.ThrowDisposed(GetType());
    }

    protected void DisposeCore(bool disposing)
    {
    }

    /// <summary>
    /// All four public methods end here. Verification just recomputes the value and compares it to
    /// the received one.
    /// </summary>
    private DataBuffer<byte> ComputeFinished(Secret secret, TranscriptHash transcriptHash, HashingAlgorithmId algorithm)
        => KeyDerivationFunction.DeriveKeyMaterial(hashServiceProvider, deriver, secret, transcriptHash, algorithm);
}

/// <summary>
/// Adapts the Deriver role to static helpers. The two secret methods hand the fields of
/// KeyDerivationInput to SecretDerivation, and Expand hands ExpandParameters to Hkdf.Extract with
/// an HMAC callback.
/// </summary>
internal class KeyDeriver : Deriver, IDisposable
{
    private bool disposed;

    public KeyDeriver()
    {
        disposed = false;
    }

    /// <summary>
    /// Uses the transcript-based path. The Info and Length of the input are not read here.
    /// </summary>
    public Secret DeriveSecret(KeyDerivationInput input)
    {
        ThrowIfDisposed();
        return SecretDerivation.DeriveSecret(input.Secret, input.Label, input.Transcript, input.Prf);
    }

    /// <summary>
    /// Uses Info and Length in place of the transcript, so it suits inputs built with the first
    /// KeyDerivationInput constructor.
    /// </summary>
    public Secret DeriveExpandedSecret(KeyDerivationInput input)
    {
        ThrowIfDisposed();
        return SecretDerivation.DeriveSecretCore(input.Secret, input.Label, input.Info, input.Length, input.Prf);
    }

    /// <summary>
    /// Passes the input secret as the keying material, the salt as given, and the algorithm cast to
    /// int. Hkdf.Extract then calls the lambda whenever it needs an HMAC of some data under some
    /// key.
    /// </summary>
    public PseudoRandomKey Expand(ExpandParameters parameters)
    {
        ThrowIfDisposed();
        return Hkdf.Extract(
            (DataBuffer<byte>)parameters.Input,
            parameters.Salt,
            (int)parameters.Algorithm,
            (key, data) =>
            {
                // The HashProvider comes from the parameters and is reconfigured on every
                // callback: its mode is set first, then the key is replaced. Anyone else holding
                // the same provider will find it keyed with the last key used here.
                HashProvider hmac = parameters.Hmac;
                hmac.Mode = SignatureMode.Encoded2;
                hmac.SetKey(key.ToArray());
                return (DataBuffer<byte>)hmac.ComputeHash(data.ToArray());
            });
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
    }

    protected void DisposeCore(bool disposing)
    {
    }

    protected virtual void ThrowIfDisposed()
    {
        if (disposed)
            ExceptionHelper.ThrowDisposed(GetType());
    }
}

/// <summary>
/// Carries one derivation request. The constructor with explicit info and length serves
/// DeriveExpandedSecret; the transcript constructor serves DeriveSecret.
/// </summary>
internal class KeyDerivationInput
{
    [Persisted]
    private TranscriptHash transcript;
    [Persisted]
    private Secret secret;
    [Persisted]
    private HkdfLabel label;
    [Persisted]
    private HandshakeContext info;
    /// <summary>
    /// Unlike the four fields above, length and prf have no Persisted attribute.
    /// </summary>
    private int length;
    private HashProvider prf;

    public KeyDerivationInput(Secret secret, HkdfLabel label, HandshakeContext info, int length, HashProvider prf)
    {
        // Negative lengths are refused, while zero is allowed; the transcript constructor relies
        // on this, because it always passes 0.
        if (length < 0)
            throw new ArgumentOutOfRangeException("length");
        this.secret = secret;
        this.label = label;
        this.info = info;
        Length = length;
        Prf = prf;
    }

    /// <summary>
    /// The chained constructor runs first, so info already holds the transcript cast to
    /// HandshakeContext and length is 0. EnsureValid runs only after that, and if it throws, no
    /// instance is returned.
    /// </summary>
    public KeyDerivationInput(Secret secret, HkdfLabel label, TranscriptHash transcript, HashProvider prf)
        : this(secret, label, (HandshakeContext)transcript, 0, prf)
    {
        transcript.EnsureValid();
        this.transcript = transcript;
    }

    public Secret Secret
    {
        get => secret;
    }

    public HkdfLabel Label
    {
        get => label;
    }

    public HandshakeContext Info
    {
        get => info;
    }

    public int Length
    {
        get => length;
        private set => length = value;
    }

    public HashProvider Prf
    {
        get => prf;
        private set => prf = value;
    }

    public TranscriptHash Transcript
    {
        get => transcript;
    }
}

/// <summary>
/// An immutable bundle for KeyDeriver.Expand. The private setters are assigned only in the
/// constructor, and no argument is checked for null.
/// </summary>
internal class ExpandParameters
{
    public ExpandParameters(PreBaseSecret input, InputKeyingMaterial salt, HashDescriptor algorithm, HashProvider hmac)
    {
        Input = input;
        Salt = salt;
        Algorithm = algorithm;
        Hmac = hmac;
    }

    public PreBaseSecret Input { get; private set; }

    public InputKeyingMaterial Salt { get; private set; }

    public HashDescriptor Algorithm { get; private set; }

    public HashProvider Hmac { get; private set; }
}

/// <summary>
/// Holds the primary client and server transforms, their backups, the handshake secrets and a
/// record counter. The ownership flags start true; the Detach methods clear them so that Dispose
/// leaves the matching primary transform alone.
/// </summary>
internal sealed class HandshakeState : HandshakeStateBase
{
    private readonly Tls13CipherSuite cipher;
    private readonly Optional<AeadTransform> serverSecret;
    private readonly Optional<HmacTransform> clientSecret;
    private readonly ReadPhase channel;
    private readonly HashingAlgorithmId hashAlgorithm;
    private readonly Optional<AeadTransform> serverSecretBackup;
    private readonly Optional<HmacTransform> clientSecretBackup;
    private readonly RecordCounter buffer;
    private readonly KeyScheduleStage role;
    private readonly HandshakeSecrets secrets;
    private readonly Optional<HandshakeStateBase> chained;
    private bool ownsClientSecret;
    private bool ownsServerSecret;

    public HandshakeState(ReadPhase channel, KeyScheduleStage role, Optional<HmacTransform> clientSecret, Optional<AeadTransform> serverSecret, HandshakeSecrets secrets, HashingAlgorithmId hashAlgorithm, Tls13CipherSuite cipher, RecordCounter buffer = null)
        : this(channel, role, clientSecret, serverSecret, Optional<HmacTransform>.None, Optional<AeadTransform>.None, secrets, hashAlgorithm, cipher, null, buffer)
    {
    }

    /// <summary>
    /// Secrets must not be null, and the role must not be KeyScheduleStage.None. A null chained
    /// state becomes Optional.None, and a null counter is replaced by a new RecordCounter that this
    /// state then disposes.
    /// </summary>
    public HandshakeState(ReadPhase channel, KeyScheduleStage role, Optional<HmacTransform> clientSecret, Optional<AeadTransform> serverSecret, Optional<HmacTransform> clientSecretBackup, Optional<AeadTransform> serverSecretBackup, HandshakeSecrets secrets, HashingAlgorithmId hashAlgorithm, Tls13CipherSuite cipher, Optional<HandshakeStateBase> chained = null, RecordCounter buffer = null)
    {
        if (secrets == null)
            throw new ArgumentNullException("secrets");
        if (role == KeyScheduleStage.None)
            throw new ArgumentException("type");
        this.channel = channel;
        this.role = role;
        this.clientSecret = clientSecret;
        this.clientSecretBackup = clientSecretBackup;
        this.serverSecret = serverSecret;
        this.serverSecretBackup = serverSecretBackup;
        this.secrets = secrets;
        this.hashAlgorithm = hashAlgorithm;
        this.cipher = cipher;
        this.chained = chained ?? Optional<HandshakeStateBase>.None;
        this.buffer = buffer ?? new RecordCounter();
        IsDisposed = false;
        // Both primary transforms start out owned. Only DetachClientHandlers and
        // DetachServerHandlers clear these flags.
        ownsClientSecret = ownsServerSecret = true;
    }

    /// <summary>
    /// This accessor and every other public accessor check disposal first, so reading any member of
    /// a disposed state throws rather than handing out released objects.
    /// </summary>
    public override Optional<HmacTransform> ClientSecret
    {
        get
        {
            ThrowIfDisposed();
            return clientSecret;
        }
    }

    public override Optional<AeadTransform> ServerSecret
    {
        get
        {
            ThrowIfDisposed();
            return serverSecret;
        }
    }

    public override Optional<HmacTransform> ClientSecretBackup
    {
        get
        {
            ThrowIfDisposed();
            return clientSecretBackup;
        }
    }

    public override Optional<AeadTransform> ServerSecretBackup
    {
        get
        {
            ThrowIfDisposed();
            return serverSecretBackup;
        }
    }

    public override bool HasClientSecret
    {
        get
        {
            ThrowIfDisposed();
            return ClientSecret.HasValue;
        }
    }

    public override bool HasServerSecret
    {
        get
        {
            ThrowIfDisposed();
            return ServerSecret.HasValue;
        }
    }

    public override KeyScheduleStage Role
    {
        get
        {
            ThrowIfDisposed();
            return role;
        }
    }

    public override HashingAlgorithmId HashAlgorithm
    {
        get
        {
            ThrowIfDisposed();
            return hashAlgorithm;
        }
    }

    public override Tls13CipherSuite Cipher
    {
        get
        {
            ThrowIfDisposed();
            return cipher;
        }
    }

    public override RecordCounter Buffer
    {
        get
        {
            ThrowIfDisposed();
            return buffer;
        }
    }

    public override HandshakeSecrets Secrets
    {
        get
        {
            ThrowIfDisposed();
            return secrets;
        }
    }

    public override ReadPhase Channel
    {
        get
        {
            ThrowIfDisposed();
            return channel;
        }
    }

    public override Optional<HandshakeStateBase> Chained
    {
        get
        {
            ThrowIfDisposed();
            return chained;
        }
    }

    /// <summary>
    /// A second call returns early. IsDisposed is set only after DisposeCore finishes, so if a
    /// nested Dispose throws, the state is still reported as not disposed.
    /// </summary>
    public override void Dispose()
    {
        if (IsDisposed)
            return;
        DisposeCore(true);
        IsDisposed = true;
    }

    /// <summary>
    /// Returns this same instance, so every holder shares one disposal. Disposing through any of
    /// those references releases the state for all of them.
    /// </summary>
    public override HandshakeStateBase Share() => this;

    /// <summary>
    /// Once detached, Dispose skips this transform, leaving its disposal to whoever took it over.
    /// </summary>
    public override void DetachServerHandlers() => ownsServerSecret = false;

    public override void DetachClientHandlers() => ownsClientSecret = false;

    private void ThrowIfDisposed()
    {
        if (IsDisposed)
            ExceptionHelper.ThrowDisposed(GetType());
    }

    private void DisposeCore(bool disposing)
    {
        if (!disposing)
            return;
        // Match with an empty second branch means a missing transform is simply skipped.
        if (ownsClientSecret)
            clientSecret.Match(s => s.Dispose(), () => { });
        if (ownsServerSecret)
            serverSecret.Match(s => s.Dispose(), () => { });
        // The backups, the secrets and the counter are disposed whatever the ownership flags say.
        clientSecretBackup.Match(s => s.Dispose(), () => { });
        serverSecretBackup.Match(s => s.Dispose(), () => { });
        secrets.Dispose();
        buffer.Dispose();
    }

    /// <summary>
    /// Hands out a view that reads through to this state but cannot dispose it.
    /// </summary>
    internal HandshakeStateBase CreateWrapper() => new ForwardingHandshakeState(this);

    /// <summary>
    /// Every property forwards to inner, so reads throw once inner is disposed. The wrapper's own
    /// IsDisposed is never set and stays false.
    /// </summary>
    private class ForwardingHandshakeState : HandshakeStateBase
    {
        private readonly HandshakeStateBase inner;

        public ForwardingHandshakeState(HandshakeStateBase inner)
        {
            this.inner = inner;
        }

        public override Optional<HmacTransform> ClientSecret
        {
            get => inner.ClientSecret;
        }

        public override Optional<AeadTransform> ServerSecret
        {
            get => inner.ServerSecret;
        }

        public override Optional<HmacTransform> ClientSecretBackup
        {
            get => inner.ClientSecretBackup;
        }

        public override Optional<AeadTransform> ServerSecretBackup
        {
            get => inner.ServerSecretBackup;
        }

        public override bool HasClientSecret
        {
            get => inner.HasClientSecret;
        }

        public override bool HasServerSecret
        {
            get => inner.HasServerSecret;
        }

        public override KeyScheduleStage Role
        {
            get => inner.Role;
        }

        public override HashingAlgorithmId HashAlgorithm
        {
            get => inner.HashAlgorithm;
        }

        public override Tls13CipherSuite Cipher
        {
            get => inner.Cipher;
        }

        public override RecordCounter Buffer
        {
            get => inner.Buffer;
        }

        public override HandshakeSecrets Secrets
        {
            get => inner.Secrets;
        }

        public override ReadPhase Channel
        {
            get => inner.Channel;
        }

        public override Optional<HandshakeStateBase> Chained
        {
            get => inner.Chained;
        }

        /// <summary>
        /// Does nothing on purpose, so that a holder of the wrapper cannot release the inner
        /// state's transforms or secrets.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Share returns the inner state, not the wrapper. Whoever receives it gets the real,
        /// disposable object.
        /// </summary>
        public override HandshakeStateBase Share() => inner;

        /// <summary>
        /// Detaching through the wrapper changes the ownership flags of the inner state.
        /// </summary>
        public override void DetachServerHandlers() => inner.DetachServerHandlers();

        public override void DetachClientHandlers() => inner.DetachClientHandlers();
    }
}

/// <summary>
/// A common shape for the real state and its forwarding view. Subclasses decide what Dispose
/// releases, and only they can set IsDisposed.
/// </summary>
internal abstract class HandshakeStateBase : IDisposable
{
    private bool isDisposed;

    protected HandshakeStateBase()
    {
    }

    public abstract Optional<HmacTransform> ClientSecret { get; }

    public abstract Optional<AeadTransform> ServerSecret { get; }

    public abstract Optional<HmacTransform> ClientSecretBackup { get; }

    public abstract Optional<AeadTransform> ServerSecretBackup { get; }

    public abstract bool HasClientSecret { get; }

    public abstract bool HasServerSecret { get; }

    public abstract KeyScheduleStage Role { get; }

    public abstract HashingAlgorithmId HashAlgorithm { get; }

    public abstract Tls13CipherSuite Cipher { get; }

    public abstract RecordCounter Buffer { get; }

    public abstract HandshakeSecrets Secrets { get; }

    public abstract ReadPhase Channel { get; }

    public abstract Optional<HandshakeStateBase> Chained { get; }

    public abstract void Dispose();

    public abstract HandshakeStateBase Share();

    public abstract void DetachServerHandlers();

    public abstract void DetachClientHandlers();

    public bool IsDisposed
    {
        get => isDisposed;
        protected set => isDisposed = value;
    }
}

/// <summary>
/// Groups the secrets of one handshake. Only the base and client secrets must be valid when
/// constructed; the server, handshake traffic and exporter secrets are stored without any check.
/// </summary>
internal sealed class HandshakeSecrets : IDisposable
{
    private BinderSecret handshakeTrafficSecret;
    private ResumptionSecret exporterSecret;
    private bool disposed;
    private BaseSecret baseSecret;
    private ClientSecret clientSecret;
    private ServerSecret serverSecret;

    public HandshakeSecrets(BaseSecret baseSecret, ClientSecret clientSecret, ServerSecret serverSecret, BinderSecret handshakeTrafficSecret, ResumptionSecret exporterSecret)
    {
        if (!baseSecret.IsValid)
            throw new ArgumentException("baseSecret");
        if (!clientSecret.IsValid)
            throw new ArgumentException("clientSecret");
        this.baseSecret = baseSecret;
        this.clientSecret = clientSecret;
        this.serverSecret = serverSecret;
        this.handshakeTrafficSecret = handshakeTrafficSecret;
        this.exporterSecret = exporterSecret;
    }

    public BaseSecret BaseSecret
    {
        get
        {
            ThrowIfDisposed();
            return baseSecret;
        }
    }

    public ClientSecret ClientSecret
    {
        get
        {
            ThrowIfDisposed();
            return clientSecret;
        }
    }

    public ServerSecret ServerSecret
    {
        get
        {
            ThrowIfDisposed();
            return serverSecret;
        }
    }

    public BinderSecret HandshakeTrafficSecret
    {
        get
        {
            ThrowIfDisposed();
            return handshakeTrafficSecret;
        }
    }

    public ResumptionSecret ExporterSecret
    {
        get
        {
            ThrowIfDisposed();
            return exporterSecret;
        }
    }

    /// <summary>
    /// Resets each secret field to its type's default value before setting the flag, so the getters
    /// throw from then on and the object no longer holds the old values.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        baseSecret = default(BaseSecret);
        clientSecret = default(ClientSecret);
        serverSecret = default(ServerSecret);
        handshakeTrafficSecret = default(BinderSecret);
        exporterSecret = default(ResumptionSecret);
        disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
            ExceptionHelper.ThrowDisposed(GetType());
    }
}
