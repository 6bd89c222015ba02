using System;

/// <summary>
/// Pairs a ticket with the binder and the identity index selected for it in the ClientHello.
/// </summary>
internal class PskBinderContext
{

    #region Fields
    [Persisted]
    private PskBinder _binderValue;

    [Persisted]
    private KeyExchangeModesExtension _transcript;
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="PskBinderContext"/> class.
    /// </summary>
    /// <param name="pskSessionTicket">Session ticket.</param>
    /// <param name="binderValue">Binder value.</param>
    /// <param name="clientIdentityIndex">Client identity index (the index of the PSK identity in the "identities" field).</param>
    /// <param name="clientHelloExtensionsCache">Client extensions cache.</param>
    public PskBinderContext(PskSessionTicket pskSessionTicket, PskBinder binderValue, int clientIdentityIndex, KeyExchangeModesExtension clientHelloExtensionsCache)
    {
        if (pskSessionTicket == null) throw new ArgumentNullException("pskSessionTicket");
        // An invalid binder is refused. The extensions cache is not checked and may be null.
        if (binderValue.IsValid == false) throw new ArgumentException("binderValue");
        // Index 0 is allowed, because it is the first identity in the list.
        if (clientIdentityIndex < 0) throw new ArgumentOutOfRangeException("clientIdentityIndex");

        SessionTicket = pskSessionTicket;
        _binderValue = binderValue;
        ClientIdentityIndex = clientIdentityIndex;
        _transcript = clientHelloExtensionsCache;
    }
    #endregion

    /// <summary>
    /// Gets a session ticket that corresponds to this preparation state.
    /// </summary>
    public PskSessionTicket SessionTicket { get; private set; }

    /// <summary>
    /// Gets an index of ClientIdentity in ClientHello.Extensions list.
    /// </summary>
    public int ClientIdentityIndex { get; private set; }

    /// <summary>
    /// Gets the Client Hello extensions cache.
    /// </summary>
    public KeyExchangeModesExtension Transcript
    {
        get { return _transcript; }
    }

    /// <summary>
    /// Gets a value specifying the binder value.
    /// </summary>
    public PskBinder BinderValue
    {
        get { return _binderValue; }
    }
}
