/*
 * Handles the server's Finished message on the client side of a TLS 1.3 handshake and builds the
 * transition to the next handshake state. The server's verify data is checked against the
 * transcript hash before anything else. Then, in order, an EndOfEarlyData message is queued if the
 * server accepted early data, the key schedule is upgraded, application secrets are derived, any
 * client certificate request is answered, and the resumption secret is derived. The key-schedule
 * state in Payload is replaced step by step, so each derivation builds on the one before it.
 * Outgoing messages collect in one list that becomes the transition's message array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Security.Certificates;

internal class ClientFinishedState : HandshakeConnectionState
{
	private const string PeerFinishedVerificationError = "Bad server FinishedMessage.VerifyData.";
	private readonly KeyScheduleService keyScheduleService;
	private readonly TenthResource clientVerifyFinishedDataService;
	private readonly ICertificateHandler certificateService;
	private readonly IConnectionSettings tlsConnectionInfo;

	/// <summary>
	/// Passes NewSessionTicket to the base as this state's message type.
	/// </summary>
	public ClientFinishedState(IHandshakeFactory factory, HandshakeConnectionState previousState, IMessageSerializer serializer, KeyScheduleService keyScheduleService, TenthResource clientVerifyFinishedDataService, ICertificateHandler certificateService, IConnectionSettings tlsConnectionInfo)
		: base(factory, serializer, previousState, HandshakeMessageType.NewSessionTicket)
	{
		if (clientVerifyFinishedDataService is null)
			throw new ArgumentNullException(nameof(clientVerifyFinishedDataService));
		if (certificateService is null)
			throw new ArgumentNullException(nameof(certificateService));
		if (tlsConnectionInfo is null)
			throw new ArgumentNullException(nameof(tlsConnectionInfo));
		this.keyScheduleService = keyScheduleService;
		this.clientVerifyFinishedDataService = clientVerifyFinishedDataService;
		this.certificateService = certificateService;
		this.tlsConnectionInfo = tlsConnectionInfo;
	}

	protected override TlsResult<StateTransition> DispatchMessage(FinishedMessage message)
	{
		// Each step's result or carried values are threaded into the next selector through
		// anonymous objects. The order matters because the EndOfEarlyData send reads the
		// early-traffic stage, and the certificate step reads the handshake-traffic secrets,
		// before the later key derivations replace Payload.
		return ValidateRenegotiation()
			.SelectManyWithResult(earlyRelease => CheckServerFinished(message), (earlyRelease, finishedChecked) => earlyRelease)
			.Select(earlyRelease => new { EarlyRelease = earlyRelease, Messages = new List<HandshakeContext2>() })
			.SelectManyWithResult(step => ProcessMessage(message), (step, processed) => step)
			.SelectManyWithResult(step => GetServerEarlyData(), (step, serverEarlyData) => new { step.EarlyRelease, step.Messages, ServerEarlyData = serverEarlyData })
			.SelectManyWithResult(step => SendEndOfEarlyData(step.Messages, step.ServerEarlyData, step.EarlyRelease), (step, sent) => new { step.EarlyRelease, step.Messages })
			.SelectManyWithResult(step => UpgradeKeySchedule(), (step, upgraded) => step)
			.Select(step => new { step.EarlyRelease, step.Messages, CertificateRequest = GetSingleMessageOfType<CertificateRequestMessage2>() })
			.Select(step => new { step.EarlyRelease, step.Messages, step.CertificateRequest, HandshakeSecrets = ReadAsync(KeyScheduleStage.ClientHandshakeTraffic).GetValue() })
			.SelectManyWithResult(step => DeriveApplicationKeys(), (step, derived) => step)
			.Select(step => new { step.EarlyRelease, step.Messages, step.CertificateRequest, step.HandshakeSecrets, HashService = this.HashService.GetValue() })
			.SelectManyWithResult(
				step => ClientAuthMessages.ProcessClientCertificateRequest(
					step.CertificateRequest,
					DataBuffer<CertificateChain>.Empty,
					step.HandshakeSecrets,
					step.EarlyRelease,
					step.Messages,
					this.certificateService,
					step.HashService,
					this,
					SignatureSchemeLists.AnyAlgorithms,
					SignatureSchemeLists.AnyAlgorithms,
					Logger),
				(step, clientCertificate) => new { step.EarlyRelease, step.Messages, step.HandshakeSecrets, step.HashService, ClientCertificate = clientCertificate })
			.SelectManyWithResult(
				step => ClientAuthMessages.BuildCertificateEntries(
					step.Messages,
					step.EarlyRelease,
					this.clientVerifyFinishedDataService.ComputeFinishedData,
					step.HandshakeSecrets,
					true,
					step.HashService,
					this),
				(step, entries) => step)
			.SelectManyWithResult(step => StoreLocalCertificate(step.ClientCertificate), (step, stored) => step)
			.SelectManyWithResult(step => DeriveResumptionMasterSecret(), (step, derived) => step)
			.SelectManyWithResult(step => RestorePeerCertificate(), (step, restored) => step)
			.SelectManyWithResult(step => ValidateHandshake(), (step, validated) => step)
			.Select(step => new { step.Messages, ConnectedState = HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.Certificate, ProtocolSettings) })
			.Select(step => new StateTransition(step.ConnectedState, step.Messages.ToArray()));
	}

	/// <summary>
	/// An empty option leaves both LocalCertificateChain and the connection options untouched.
	/// Otherwise the local chain is stored as a copy, and the options pair is rebuilt from a
	/// further copy of it plus whatever peer chain the options already held.
	/// </summary>
	private TlsResult<Unit> StoreLocalCertificate(Optional<CertificateChain> clientCertificate)
	{
		if (clientCertificate.IsEmpty)
			return Unit.Default;
		var chain = clientCertificate.GetValue();
		LocalCertificateChain = chain.Copy();
		var connectionInfo = this.tlsConnectionInfo;
		var localChain = LocalCertificateChain.Select(c => c.Copy());
		var peerChain = this.tlsConnectionInfo.Options.Select(o => o.PeerChain).Flatten();
		connectionInfo.Options = new CertificatePair(localChain, peerChain);
		return Unit.Default;
	}

	private TlsResult<Unit> DeriveResumptionMasterSecret()
	{
		// Combines the current key-schedule state with the hash service and replaces Payload with
		// the state that includes the resumption secret.
		Payload = Payload.SelectMany(state => HashService, (state, hashService) => this.keyScheduleService.DeriveResumptionSecret(state, hashService));
		return Unit.Default;
	}

	private TlsResult<Unit> RestorePeerCertificate()
	{
		// A peer chain that is already set is kept as it is. Otherwise it is taken from the
		// session ticket's certificate pair, which applies when the handshake sent no server
		// certificate.
		if (PeerCertificateChain.HasValue)
			return Unit.Default;
		var sessionChain = SessionInfo.SelectMany(ticket => ticket.CertificatePair.PeerChain, (ticket, chain) => chain);
		PeerCertificateChain = sessionChain.Select(chain => chain.Copy());
		var connectionInfo = this.tlsConnectionInfo;
		var localChain = this.tlsConnectionInfo.Options.Select(o => o.LocalChain).Flatten();
		// The options pair keeps its existing local chain and gets its own copy of the restored
		// peer chain, so the two holders do not share one chain instance.
		connectionInfo.Options = new CertificatePair(localChain, PeerCertificateChain.Select(chain => chain.Copy()));
		return Unit.Default;
	}

	private TlsResult<Unit> UpgradeKeySchedule()
	{
		// Waits for the handshake-traffic stage of the key schedule, then stores the upgraded
		// state in Payload for the application-key derivation that follows.
		var state = ReadAsync(KeyScheduleStage.HandshakeTraffic).GetValue();
		var upgraded = this.keyScheduleService.Upgrade(state);
		Payload = upgraded;
		return Unit.Default;
	}

	private TlsResult<Unit> CheckServerFinished(FinishedMessage message)
	{
		var verifyData = message.VerifyData;
		var hashService = HashService.GetValue();
		var transcriptHash = hashService.TranscriptHash;
		// The expected verify data is keyed by the server handshake traffic secret and covers the
		// transcript hash taken before this Finished message.
		var state = Read(KeyScheduleStage.HandshakeTraffic).GetValue();
		// A mismatch ends the handshake with a decrypt_error alert.
		if (!this.clientVerifyFinishedDataService.VerifyFinishedData(state.Secrets.ServerHandshakeTrafficSecret, transcriptHash, verifyData, hashService.Algorithm))
			return TlsAlert.DecryptErrorAlert("ClientWaitForFinishedState/checkServerFinished - Bad server FinishedMessage.VerifyData.");
		return Unit.Default;
	}

	private TlsResult<Unit> DeriveApplicationKeys()
	{
		Payload = Payload.SelectMany(state => HashService, (state, hashService) => this.keyScheduleService.DeriveApplicationSecrets(state, hashService));
		return Unit.Default;
	}

	private TlsResult<List<HandshakeContext2>> SendEndOfEarlyData(List<HandshakeContext2> messages, EarlyDataIndication serverEarlyData, bool earlyRelease)
	{
		var earlyState = ReadAsync(KeyScheduleStage.EarlyTraffic).GetValue();
		// Without the early-data indication, the shared early-traffic state is disposed at once
		// and no message is added.
		if (!serverEarlyData.IsPresent)
		{
			earlyState.Share().Dispose();
			return messages;
		}
		var endOfEarlyData = new EndOfEarlyDataMessage();
		// The EndOfEarlyData message is still sent under the early-traffic keys, which is why that
		// state is attached to its context.
		var context = new HandshakeContext2(endOfEarlyData, earlyState, true, earlyRelease);
		messages.Add(context);
		// Serializes the new message and runs it through ProcessMessage, then returns the same
		// list that now holds its context.
		return SerializeMessage(endOfEarlyData).SelectManyWithResult(serialized => ProcessMessage(serialized), (serialized, processed) => messages);
	}

	private TlsResult<EarlyDataIndication> GetServerEarlyData()
	{
		// SingleOrDefault yields null when the server sent no early_data extension and throws if
		// it sent more than one.
		var extension = GetSingleMessageOfType<EncryptedExtensionsMessage>().GetValue().FindExtensions(ExtensionType.EarlyData).SingleOrDefault();
		EarlyDataIndication earlyData;
		if (extension != null)
			earlyData = extension.As<EarlyDataIndication>();
		else
			earlyData = default(EarlyDataIndication);
		return earlyData;
	}
}
