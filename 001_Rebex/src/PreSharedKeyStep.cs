/// <summary>
/// Handles a certificate request message. ValidateEmptyRequestContext runs first, then the
/// signature algorithms and the certificate authorities are checked, each check starting only after
/// the previous one completes. The message is then recorded through ProcessHandshakeMessage, and a
/// new state built with ConnectionInfo.xia and the current MessageFlags becomes the transition
/// target. The constructor passes ConnectionInfo.xhz to SimpleStep in place of its default.
/// </summary>
class PreSharedKeyStep : SimpleStep
{
	public PreSharedKeyStep(
		ConnectionContext super,
		CipherSuiteRegistry outputQueue, HandshakeConnectionStateBase next
	) : base(
		super,
		next, outputQueue, ConnectionInfo.xhz
	)
	{
	}

	protected override AsyncResult<StateTransition> ProcessMessage(
		CertificateRequestMessage message
	)
	{
		var validated = DeferredExtensions.SelectMany(
			CertificateAuthLogic.ValidateEmptyRequestContext(message),
			_ => CertificateAuthLogic.ValidateSignatureAlgorithms(message),
			(context, algorithms) => new SignatureAlgorithmsCheckedPair<Unit, Unit>(context, algorithms));

		var authorized = DeferredExtensions.SelectMany(
			validated,
			_ => CertificateAuthLogic.ValidateCertificateAuthorities(message),
			(pair, authorities) => new AuthoritiesCheckedPair<SignatureAlgorithmsCheckedPair<Unit, Unit>, Unit>(pair, authorities));

		var processed = DeferredExtensions.SelectMany(
			authorized,
			_ => ProcessHandshakeMessage(message),
			(triple, received) => new StoreMessageResultPair<AuthoritiesCheckedPair<SignatureAlgorithmsCheckedPair<Unit, Unit>, Unit>, HandshakeMessage>(triple, received));

		var withState = DeferredExtensions.Select(
			processed,
			quad => new WaitForCertificateStatePair<StoreMessageResultPair<AuthoritiesCheckedPair<SignatureAlgorithmsCheckedPair<Unit, Unit>, Unit>, HandshakeMessage>, ConnectionState>(
				quad, StateFactory.Create(this, ConnectionInfo.xia, MessageFlags)));

		// The transition carries only the new state; the validation results are discarded.
		return DeferredExtensions.Select(
			withState,
			b => new StateTransition(b.WaitForCertificateState));
	}
}
