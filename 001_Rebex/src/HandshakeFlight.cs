/*
 * Represents a handshake data request as an IFlight whose record type is always Handshake, with no
 * owning buffered flight, never complete and with an empty last payload. The second constructor
 * also takes a result source and cancellation token and passes -1 as the result code.
 */
using System.Threading;
using System.Threading.Tasks;

internal class HandshakeFlight : DataRequest, IFlight, IVisitable
{
	public HandshakeFlight(
		Segment<byte> buffer,
		int id,
		long timeout,
		CancellationTokenSource cancellationSource)
		: base(DataRequestKind.Handshake, buffer, id, timeout, cancellationSource)
	{
	}

	public HandshakeFlight(
		Segment<byte> buffer,
		ResultSource<int> completion,
		int id,
		int timeout,
		CancellationToken cancellationToken,
		CancellationTokenSource cancellationSource)
		: base(DataRequestKind.Handshake, buffer, completion, id, timeout, cancellationToken, cancellationSource, -1)
	{
	}

	Task IVisitable.AcceptVisitor(IVisitor visitor)
	{
		return visitor.AcceptVisitor((IFlight)this);
	}

	DataRequest IFlight.Flight
	{
		get { return this; }
	}

	ContentType IFlight.RecordType
	{
		get { return ContentType.Handshake; }
	}

	BufferedFlight IFlight.Owner
	{
		get { return null; }
	}

	bool IFlight.IsComplete
	{
		get { return false; }
	}

	Segment<byte> IFlight.LastPayload
	{
		get { return Segment<byte>.Empty; }
	}
}
