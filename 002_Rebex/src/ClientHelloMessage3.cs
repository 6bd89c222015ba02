/*
 * Holds a session ticket message made of a lifetime, an age offset, a nonce, the opaque ticket
 * bytes and a list of extensions, all fixed at construction. Extension lookups go through a
 * collection built once from that list, and every public member checks disposal before it reads
 * state. The message converts to and from a NewSessionTicket descriptor, reports its body length
 * to the base class, and dispatches itself to a handler through the handler's HandleMessage
 * overload.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ClientHelloMessage3 : HandshakeMessage2, IExtensionCollection
{
	public const string MessageName = "NewSessionTicket";

	private readonly uint ticketLifetime;

	private readonly uint ticketAgeAdd;

	[Persisted]
	private DataBuffer<byte> ticketNonce;

	[Persisted]
	private DataBuffer<byte> ticket;

	[Persisted]
	private DataBuffer<Extension> extensions;

	/// <summary>
	/// Built once in the constructor from the extensions buffer. FindExtensions, Count and Contains
	/// delegate to it, so it must stay in step with extensions.
	/// </summary>
	private IExtensionCollection extensionCollection;

	public ClientHelloMessage3(MessageHeader header, uint ticketLifetime, uint ticketAgeAdd, DataBuffer<byte> ticketNonce, DataBuffer<byte> ticket, DataBuffer<Extension> extensions)
		: base(header)
	{
		// A null header marks a locally built message. A parsed header must carry the same type
		// that GetMessageType returns, or the constructor rejects it. An empty ticket is rejected
		// too, while an empty nonce is accepted.
		if (header != null && header.MessageType != AlertDescription2.DecryptionFailed)
			throw new ArgumentException("header");
		if (!ticket.IsNotEmpty) throw new ArgumentException("ticket");

		this.ticketLifetime = ticketLifetime;
		this.ticketAgeAdd = ticketAgeAdd;
		this.ticketNonce = ticketNonce;
		this.ticket = ticket;
		this.extensions = extensions;

		this.extensionCollection = ExtensionList.Create(this.extensions);
	}

	public ClientHelloMessage3(uint ticketLifetime, uint ticketAgeAdd, DataBuffer<byte> ticketNonce, DataBuffer<byte> ticket, DataBuffer<Extension> extensions)
		: this(
			header: null,
			ticketLifetime: ticketLifetime,
			ticketAgeAdd: ticketAgeAdd,
			ticketNonce: ticketNonce,
			ticket: ticket,
			extensions: extensions)
	{
	}

	/// <summary>
	/// Extensions are set to empty here, and ToPskDescriptor copies back only the lifetime, age
	/// offset, nonce and ticket, so extensions never survive a round trip through the descriptor.
	/// </summary>
	public ClientHelloMessage3(NewSessionTicket descriptor)
		: this(
			ticketLifetime: descriptor.Lifetime,
			ticketAgeAdd: descriptor.AgeAddition,
			ticketNonce: descriptor.Nonce,
			ticket: descriptor.TicketData,
			extensions: DataBuffer<Extension>.Empty)
	{
	}

	public uint TicketLifetime
	{
		get
		{
			this.ThrowIfDisposed();
			return this.ticketLifetime;
		}
	}

	public uint TicketAgeAdd
	{
		get
		{
			this.ThrowIfDisposed();
			return this.ticketAgeAdd;
		}
	}

	public DataBuffer<byte> TicketNonce
	{
		get
		{
			this.ThrowIfDisposed();
			return this.ticketNonce;
		}
	}

	public DataBuffer<byte> Ticket
	{
		get
		{
			this.ThrowIfDisposed();
			return this.ticket;
		}
	}

	public NewSessionTicket ToPskDescriptor()
	{
		this.ThrowIfDisposed();
		return new NewSessionTicket(this.TicketLifetime, this.TicketAgeAdd, this.TicketNonce, this.Ticket);
	}

	public override string GetName()
	{
		this.ThrowIfDisposed();
		return ClientHelloMessage3.MessageName;
	}

	public DataBuffer<Extension> Extensions
	{
		get
		{
			this.ThrowIfDisposed();
			return this.extensions;
		}
	}

	public IEnumerable<Extension> FindExtensions(ExtensionType type)
	{
		this.ThrowIfDisposed();
		return this.extensionCollection.FindExtensions(type);
	}

	public int Count()
	{
		this.ThrowIfDisposed();
		return this.extensionCollection.Count();
	}

	public bool Contains(ExtensionType type)
	{
		this.ThrowIfDisposed();
		return this.extensionCollection.Contains(type);
	}

	public override string ToString()
	{
		this.ThrowIfDisposed();
		return HandshakeMessages.WriteNewSessionTicket(this, new CodeWriter()).ToString();
	}

	/// <summary>
	/// For example, a nonce with VectorLength 8, a ticket with VectorLength 100 and a Count() of 0
	/// give 9 + 8 + 2 + 100 + 2 + 0 = 121. The leading 9 covers the two 4-byte fields plus the
	/// nonce length byte.
	/// </summary>
	protected override int GetBodyLength()
		// 4 bytes         for TicketLifetime
		// 4 bytes         for TicketAgeAdd
		// 1 byte          for TicketNonceLength
		// $(n) bytes      for TicketNonce
		// 2 bytes         for TicketLength
		// $(n) bytes      for Ticket
		// 2 bytes         for ExtensionsLength
		// $(n) bytes      for Extensions
		=> 9 + this.TicketNonce.VectorLength + 2 + this.Ticket.VectorLength + 2 + this.Count();

	protected override AlertDescription2 GetMessageType() => AlertDescription2.DecryptionFailed;

	protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
		=> handler.HandleMessage(this);
}
