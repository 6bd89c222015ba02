/*
 * Describes a resumable session: creation time, local certificate chain, server names, hash
 * algorithm and an optional ticket. The constructor validates the endpoint role but does not store
 * it. Equality and hashing rest only on Id, which is formatted from a fixed version label and
 * CreatedAt. Two instances with the same creation time therefore compare equal, whatever their
 * other fields hold.
 */
using System;
using Rebex.Security.Cryptography;

internal class SessionId : IEquatable<SessionId>
{
	public const string IdFormat = "##{0}-{1}##";
	private string id;
	private long createdAt;
	private ChainHolder certificatePair;
	private Segment<ServerName2> peerCertificates;
	private HashingAlgorithmId hashAlgorithm;
	private Optional<SessionTicket> tickets;

	public SessionId(long createdAt, AlertLevel endPointRole, ChainHolder certificatePair, Segment<ServerName2> originalSessionServerNames, HashingAlgorithmId hashAlgorithm, Optional<SessionTicket> tickets)
	{
		if (certificatePair == null)
		{
			throw new ArgumentNullException("certificatePair");
		}

		// Every server name must carry a host name; an empty segment passes.
		if (originalSessionServerNames.Any(name => !name.HasHostName))
		{
			throw new ArgumentException("originalSessionServerNames");
		}

		// The default AlertLevel value is rejected as an unset role.
		if (endPointRole == default(AlertLevel))
		{
			throw new ArgumentException("endPointRole");
		}

		// Only the server role needs a non-empty chain; other roles may pass an empty one.
		if (endPointRole == AlertLevel.Server && certificatePair.Chain.IsEmpty)
		{
			throw new ArgumentException("certificatePair");
		}

		CreatedAt = createdAt;
		// With CreatedAt 5 and placeholders filled in order, Id becomes ##TLS 1.3-5##.
		Id = StringFormatter.Format(IdFormat, "TLS 1.3", CreatedAt);
		CertificatePair = certificatePair;
		PeerCertificates = originalSessionServerNames;
		HashAlgorithm = hashAlgorithm;
		// A null Optional is replaced with None, so Tickets is not null after construction.
		Tickets = tickets ?? Optional<SessionTicket>.None;
	}

	public string Id
	{
		get => this.id;
		private set => this.id = value;
	}

	public long CreatedAt
	{
		get => this.createdAt;
		private set => this.createdAt = value;
	}

	public ChainHolder CertificatePair
	{
		get => this.certificatePair;
		private set => this.certificatePair = value;
	}

	public Segment<ServerName2> PeerCertificates
	{
		get => this.peerCertificates;
		private set => this.peerCertificates = value;
	}

	public HashingAlgorithmId HashAlgorithm
	{
		get => this.hashAlgorithm;
		private set => this.hashAlgorithm = value;
	}

	public Optional<SessionTicket> Tickets
	{
		get => this.tickets;
		private set => this.tickets = value;
	}

	public bool Equals(SessionId other)
	{
		if (other == null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		return string.Equals(Id, other.Id);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		// An exact type match is required, so through this overload a derived instance never
		// equals a base instance, even with the same Id.
		if (obj.GetType() != GetType())
		{
			return false;
		}

		return Equals((SessionId)obj);
	}

	/// <summary>
	/// Hashes Id alone, consistent with Equals, so equal instances land in the same bucket.
	/// </summary>
	public override int GetHashCode() => Id.GetHashCode();

	public override string ToString() => StringFormatter.Format("SessionId: {0}", Id);
}
