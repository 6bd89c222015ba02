/*
 * Immutable bundle of the bytes to send as one record, their content type, optional extensions and
 * an early-data flag; the shorter constructors default to no extensions and not early data.
 */
using System;

internal class RecordPayload
{
	public RecordPayload(ArraySegment<byte> payload, ContentType contentType)
		: this((Segment<byte>)payload, contentType, Optional<object>.None, false)
	{
	}

	public RecordPayload(Segment<byte> payload, ContentType contentType, Optional<object> extensions)
		: this(payload, contentType, extensions, false)
	{
	}

	public RecordPayload(Segment<byte> payload, ContentType contentType, Optional<object> extensions, bool isEarlyData)
	{
		Payload = payload;
		ContentType = contentType;
		// A null Optional is replaced by an empty one, so Extensions is never null.
		Extensions = extensions ?? MaybeFactory.Empty<object>();
		IsEarlyData = isEarlyData;
	}

	public bool IsEarlyData { get; private set; }

	public Segment<byte> Payload { get; private set; }

	public ContentType ContentType { get; private set; }

	public Optional<object> Extensions { get; private set; }
}
