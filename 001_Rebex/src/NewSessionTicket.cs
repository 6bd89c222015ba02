/*
 * Holds the lifetime, age offset, nonce and ticket bytes of a session ticket, and rejects an empty
 * ticket segment at construction.
 */
using System;

internal class NewSessionTicket
{
    public uint Lifetime { get; private set; }
    public uint AgeAdd { get; private set; }
    public Segment<byte> Nonce { get; private set; }
    public Segment<byte> Ticket { get; private set; }

    public NewSessionTicket(uint lifetime, uint ageAdd, Segment<byte> nonce, Segment<byte> ticket)
    {
        if (ticket.IsEmpty)
            throw new ArgumentException("ticket");
        this.Lifetime = lifetime;
        this.AgeAdd = ageAdd;
        this.Nonce = nonce;
        this.Ticket = ticket;
    }
}
