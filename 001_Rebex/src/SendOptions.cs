/*
 * Carries the payload, result source, cancellation token and timeout for one send, all fixed at
 * construction.
 */
using System;
using System.Threading;

internal class SendOptions
{
	public SendOptions(
		Segment<byte> payload,
		ResultSource<int> counter,
		CancellationToken token,
		TimeSpan timeout)
	{
		this.Payload = payload;
		this.Counter = counter;
		this.Token = token;
		this.Timeout = timeout;
	}

	public Segment<byte> Payload { get; private set; }

	public ResultSource<int> Counter { get; private set; }

	public CancellationToken Token { get; private set; }

	public TimeSpan Timeout { get; private set; }
}
