/// <summary>
/// This class represents a session ticket generated during handshake phase.
/// </summary>
internal class NewSessionTicket
{

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="NewSessionTicket"/> class.
    /// </summary>
    /// <param name="ticketLifetime">Ticket lifetime.</param>
    /// <param name="ticketAgeAdd">Ticket age add.</param>
    /// <param name="ticketNonce">Ticket nonce.</param>
    /// <param name="ticketBytes">Ticket bytes.</param>
    public NewSessionTicket(uint ticketLifetime, uint ticketAgeAdd, DataBuffer<byte> ticketNonce, DataBuffer<byte> ticketBytes)
    {
        // An empty ticket is refused, while an empty nonce is accepted. The ticket bytes become
        // part of the ticket ID and are parsed as a Guid on lookup.
        if (ticketBytes.Length == 0) throw new System.ArgumentException("ticket");

        // The lifetime is kept as given. Any cap on it is applied by PskSessionTicket, not here.
        Lifetime = ticketLifetime;
        AgeAddition = ticketAgeAdd;
        Nonce = ticketNonce;
        TicketData = ticketBytes;
    }
    #endregion

    /// <summary>
    /// Gets the lifetime of the ticket (in seconds).
    /// </summary>
    public uint Lifetime { get; private set; }

    /// <summary>
    /// Gets a randomly generated number which is added to the ticket age to obscure it.
    /// </summary>
    public uint AgeAddition { get; private set; }

    /// <summary>
    /// Gets the ticket nonce.
    /// Per-ticket value assigned by server.
    /// </summary>
    public DataBuffer<byte> Nonce { get; private set; }

    /// <summary>
    /// Gets the ticket.
    /// The value of this field represents either a pointer to a server-side data or a session ticket (encrypted state of the server).
    /// </summary>
    public DataBuffer<byte> TicketData { get; private set; }
}
