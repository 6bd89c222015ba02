/*
 * Carries the handshake options into the handler pipeline as a pseudo message with an empty body.
 * Its two policy checks read the kind of the state held in the options' session cache, and both
 * answer false when that cache has no value.
 */
using System;

internal class ServerHandshakeStartMessage : HandshakeMessage2
{
	private const string MessageName = "ServerHandshakeStart";

	private readonly HandshakeOptions handshakeSettings;

	public ServerHandshakeStartMessage(HandshakeOptions handshakeSettings)
	{
		this.handshakeSettings = handshakeSettings ?? throw new ArgumentNullException(nameof(handshakeSettings));
	}

	public HandshakeOptions HandshakeSettings
	{
		get
		{
			this.ThrowIfDisposed();
			return this.handshakeSettings;
		}
	}

	public override string GetName()
	{
		this.ThrowIfDisposed();
		return ServerHandshakeStartMessage.MessageName;
	}

	public override bool IsPseudoMessage
	{
		get
		{
			this.ThrowIfDisposed();
			return true;
		}
	}

	/// <summary>
	/// Both the First and Second kinds require verification here, while RenegotiationAlwaysResend
	/// accepts only Second. With no cached state, the fallback delegate yields false.
	/// </summary>
	public virtual bool ClientCertificateVerificationRequired()
	{
		this.ThrowIfDisposed();
		return
			this.HandshakeSettings.SessionCache.MapOr(
				x => x.Kind == StateKind.First ||
					x.Kind == StateKind.Second, () => false);
	}

	public virtual bool RenegotiationAlwaysResend()
	{
		this.ThrowIfDisposed();
		return
			this.HandshakeSettings.SessionCache.MapOr(
				x => x.Kind == StateKind.Second, () => false);
	}

	protected override int GetBodyLength() => 0;

	protected override AlertDescription2 GetMessageType() => AlertDescription2.ServerHandshakeStart;

	protected override TlsResult<StateTransition> AcceptCore(IHandshakeMessage handler)
		=> handler.HandleMessage(this);

	protected override void Dispose(bool disposing)
	{
	}
}
