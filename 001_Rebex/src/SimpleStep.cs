/// <summary>
/// Handles a certificate message. The message is recorded through ProcessHandshakeMessage, and then
/// the step moves to a new state created with ConnectionInfo.xib. PreSharedKeyStep derives from it
/// and passes xhz instead of the default xia.
/// </summary>
class SimpleStep : HandshakeConnectionStateBase
{
	public SimpleStep(
		ConnectionContext super,
		HandshakeConnectionStateBase next,
		CipherSuiteRegistry outputQueue,
		ConnectionInfo bitFlags = ConnectionInfo.xia
	) : base(
		super,
		outputQueue, next, bitFlags
	)
	{
	}

	protected override AsyncResult<StateTransition> ProcessMessage(
		CertificateMessage message
	)
	{
		return DeferredExtensions.Select(
			DeferredExtensions.Select(
				ProcessHandshakeMessage(message),
				received => new WaitForCertificateVerifyStatePair<HandshakeMessage, ConnectionState>(
					received, StateFactory.Create(this, ConnectionInfo.xib, MessageFlags))
			),
			b => new StateTransition(b.WaitForCertificateVerifyState));
	}
}
