using System;

/// <summary>
/// Represents data associated with a client PSK.
/// </summary>
internal class OfferedPsk
{
    [Sensitive]
    private readonly BinderResult _binders;

    [Sensitive]
    private readonly PskKeyExchangeModesExtension _binderData;

    /// <summary>
    /// Gets the session ticket associated with a client PSK.
    /// </summary>
    public SessionTicket SessionTicket { get; private set; }

    /// <summary>
    /// Gets the index indicating where the client identity PskIdentity was found in the 
    /// PreSharedKey extension as well the respective binder value (PskBinderEntry).
    /// </summary>
    public int IdentityIndex { get; private set; }

    public PskKeyExchangeModesExtension BinderData => this._binderData;

    public BinderResult BinderResult => this._binders;

    /// <summary>
    /// Initializes a new instance of the <see cref="OfferedPsk"/> class.
    /// </summary>
    /// <param name="pskSessionTicket"> Specifies the session ticket. </param>
    /// <param name="binders">Specifies the binder value.</param>
    /// <param name="clientIdentityIndex">Specifies the index of the PSK identity.</param>
    /// <param name="binderData">Specifies the data associated with the binder value.</param>
    public OfferedPsk(
        SessionTicket pskSessionTicket,
        BinderResult binders,
        int clientIdentityIndex,
        PskKeyExchangeModesExtension binderData)
    {
        if (pskSessionTicket == null)
            throw new ArgumentNullException("pskSessionTicket");
        // An uninitialized binder is rejected so that every offered PSK carries a computed binder
        // value.
        if (!binders.IsInitialized)
            throw new ArgumentException("binderValue");
        // The index must not be negative because it points at both the identity and its binder
        // entry.
        if (clientIdentityIndex < 0)
            throw new ArgumentOutOfRangeException("clientIdentityIndex");

        this.SessionTicket = pskSessionTicket;
        this.IdentityIndex = clientIdentityIndex;
        this._binderData = binderData;
        this._binders = binders;
    }
}
