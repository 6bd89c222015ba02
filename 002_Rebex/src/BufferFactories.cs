/*
 * Supplies flow delegates: one yields an empty byte buffer for any pending buffer, and one returns
 * results unchanged. A predicate accepts successful buffers that are awaiting data with no
 * requested length or a requested length of zero.
 */
using System;

internal static class BufferFactories
{
	public static Func<PendingMessageBuffer, TlsResult<DataBuffer<byte>>> GetBufferFactory()
	{
		return buffer => DataBuffer<byte>.Empty;
	}

	public static Func<TlsResult<PendingMessageBuffer>, TlsResult<PendingMessageBuffer>> GetIdentityFactory()
	{
		return result => result;
	}

	public static bool HasZeroEpoch(TlsResult<PendingMessageBuffer> result, IFlowContext context)
	{
		if (result.IsError)
		{
			return false;
		}

		if (!result.Value.IsAwaitingData)
		{
			return false;
		}

		if (!result.Value.RequestedLength.HasValue)
		{
			return true;
		}

		return result.Value.RequestedLength == 0;
	}
}
