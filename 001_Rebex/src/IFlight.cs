/// <summary>
/// Records received as one flight: the request they came with, their content type, the buffered
/// flight that owns them, whether the flight is complete, and the last record's payload.
/// </summary>
internal interface IFlight
{
	DataRequest Flight { get; }

	ContentType RecordType { get; }

	BufferedFlight Owner { get; }

	bool IsComplete { get; }

	Segment<byte> LastPayload { get; }
}
