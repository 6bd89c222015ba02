/// <summary>
/// Passes context, queue and next step to the base, tagged ConnectionInfo.xid; adds no behaviour.
/// </summary>
class HelloRetryRequestStep : HandshakeConnectionStateBase
{
	public HelloRetryRequestStep(
		ConnectionContext super,
		HandshakeConnectionStateBase next, CipherSuiteRegistry outputQueue
	) : base(
		super,
		outputQueue, next, ConnectionInfo.xid
	)
	{
	}
}
