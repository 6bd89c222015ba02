/*
 * Tracks, per endpoint role, handshake messages that have been fed in and, once a message carrying
 * supported versions is held, turns them into an alert result that has no alert value but carries
 * a Tls13DowngradeException. Callers feed each message to ProcessMessage, check HasPendingOutput,
 * and call Advance when it becomes true. The client variant takes versions from its local message
 * but also reads the peer message when building the result; the server variant uses the peer
 * message alone, with versions normalized. A Finished-typed message clears whatever is held.
 */
using System;
using System.Linq;

internal abstract class CertificateStateBase
{
	protected CertificateStateBase(ReadPhase endPointRole)
	{
		// None is rejected; any other role is accepted here, though CreateForRole maps only Header
		// to the client variant.
		if (endPointRole == ReadPhase.None) throw new ArgumentException(nameof(endPointRole));
		EndPointRole = endPointRole;
		ResetMessages();
	}

	public abstract Optional<ProtocolVersion> PendingOutput
	{
		get;
	}

	public ReadPhase EndPointRole { get; private set; }

	/// <summary>
	/// Stays false after Advance, because IsFinished is set only there and never cleared.
	/// </summary>
	public bool HasPendingOutput => !IsFinished && PendingOutput.HasValue;

	public bool IsFinished { get; private set; }

	public Optional<HandshakeMessage2> PeerMessage { get; set; }

	public Optional<HandshakeMessage2> LocalMessage { get; set; }

	public void ResetMessages()
	{
		PeerMessage = Optional<HandshakeMessage2>.None;
		LocalMessage = Optional<HandshakeMessage2>.None;
	}

	public abstract void ProcessMessage(HandshakeMessage2 message);

	/// <summary>
	/// The result is built while the held messages are still present, then the state is marked
	/// finished and cleared; clearing first would leave CreateResult with nothing to read.
	/// </summary>
	public TlsAlert Advance(PendingMessageBuffer buffer)
	{
		var result = CreateResult(buffer);
		IsFinished = true;
		ResetMessages();
		return result;
	}

	protected abstract TlsAlert CreateResult(PendingMessageBuffer buffer);

	public static CertificateStateBase CreateForRole(ReadPhase role)
	{
		switch (role)
		{
			// Header selects the client state; every other role, Body included, gets the server
			// state.
			case ReadPhase.Header:
				return new ClientCertificateState();
			default:
				return new ServerCertificateState();
		}
	}
}

internal class ClientCertificateState : CertificateStateBase
{
	public ClientCertificateState() : base(ReadPhase.Header)
	{
	}

	public override Optional<ProtocolVersion> PendingOutput
	{
		get
		{
			if (LocalMessage.HasValue == false) return Optional<ProtocolVersion>.None;
			else
			{
				return LocalMessage.GetValue().GetSupportedVersions();
			}
		}
	}

	public override void ProcessMessage(HandshakeMessage2 message)
	{
		AlertDescription2 messageType = message.Header.MessageType;
		if (messageType == AlertDescription2.Finished)
		{
			this.ResetMessages();
		}

		if (message.Header.MessageType == AlertDescription2.UnexpectedMessage)
		{
			// Only the first such message is kept; later ones are ignored until a Finished message
			// resets the state.
			if (PeerMessage.IsNone == true)
			{
				PeerMessage = (Optional<HandshakeMessage2>)(message);
			}

			return;
		}

		if (message.Header.MessageType == AlertDescription2.BadRecordMac && LocalMessage.HasValue == false)
		{
			LocalMessage = (Optional<HandshakeMessage2>)(message);
		}
	}

	protected override TlsAlert CreateResult(PendingMessageBuffer buffer)
	{
		var lastRecord = buffer.Messages.Last();
		// The exception carries the header and fragment start of the last buffered record, joined
		// into one byte array.
		var recordData = BufferUtil2.Concat(lastRecord.Header, lastRecord.FragmentStart);
		var recordBytes = recordData.ToArray();
		var localMessage = LocalMessage.GetValue();
		var payload = PeerMessage.GetValue().Payload;
		var result = new TlsAlert(Optional<TlsAlert2>.None, (Optional<Exception>)new Tls13DowngradeException(EndPointRole, PendingOutput.GetValue(), payload, (DataBuffer<byte>)recordBytes), true);
		// Disposed only after its versions were read through PendingOutput when the exception was
		// created.
		localMessage.Dispose();
		return result;
	}
}

internal class ServerCertificateState : CertificateStateBase
{
	public ServerCertificateState() : base(ReadPhase.Body)
	{
	}

	public override Optional<ProtocolVersion> PendingOutput
	{
		get
		{
			if (PeerMessage.HasValue)
			{
				return PeerMessage.GetValue().GetSupportedVersions().Map(version =>
				{
					return TlsMappingExtensions.NormalizeVersion(version);
				});
			}

			else
			{
				return Optional<ProtocolVersion>.None;
			}
		}
	}

	public override void ProcessMessage(HandshakeMessage2 message)
	{
		AlertDescription2 messageType = message.Header.MessageType;
		if (messageType == AlertDescription2.Finished)
		{
			this.ResetMessages();
		}

		if (message.Header.MessageType != AlertDescription2.UnexpectedMessage) return;
		if (PeerMessage.IsNone == true)
		{
			PeerMessage = (Optional<HandshakeMessage2>)(message);
		}
	}

	protected override TlsAlert CreateResult(PendingMessageBuffer buffer)
	{
		var lastRecord = buffer.Messages.Last();
		var payload = PeerMessage.GetValue().Payload;
		var recordData = BufferUtil2.Concat(lastRecord.Header, lastRecord.FragmentStart);
		var recordBytes = recordData.ToArray();
		var result = new TlsAlert(Optional<TlsAlert2>.None, (Optional<Exception>)new Tls13DowngradeException(EndPointRole, PendingOutput.GetValue(), payload, (DataBuffer<byte>)recordBytes), true);
		// Disposed last, after both its payload and its versions were read.
		PeerMessage.GetValue().Dispose();
		return result;
	}
}
