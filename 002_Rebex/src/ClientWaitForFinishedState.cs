/*
 * Handles the client's Finished message: it advances the key schedule, checks the message's verify
 * data, records the message, folds it into the transcript and stores any client certificate chain
 * before moving to the next state. The steps are chained through TlsResult values, and
 * CheckClientFinished returns a decrypt-error alert when the verify data does not match. Payload
 * holds the key schedule state that AdvanceKeySchedule and ApplyTranscriptHash both replace, so
 * later steps see the earlier steps' updates.
 */
using Rebex.Security.Certificates;

internal class ClientWaitForFinishedState : HandshakeConnectionState
{
    /// <summary>
    /// Also appended to the alert description that CheckClientFinished builds, after the class and
    /// method name.
    /// </summary>
    public const string FinishedVerifyErrorMessage = "Bad client FinishedMessage.VerifyData.";
    private readonly ServerVerifyFinishedDataService serverVerifyFinishedDataService;
    private readonly KeyScheduleService keyScheduleService;
    private readonly IConnectionSettings tlsConnectionInfo;

    public ClientWaitForFinishedState(
        IHandshakeFactory handshakeFactory,
        IMessageSerializer messageSerializer,
        HandshakeConnectionState previousState,
        ServerVerifyFinishedDataService serverVerifyFinishedDataService,
        KeyScheduleService keyScheduleService,
        IConnectionSettings tlsConnectionInfo)
        : base(handshakeFactory, messageSerializer, previousState, HandshakeMessageType.CertificateUrl)
    {
        // All three dependencies are required, so a null argument fails at construction rather
        // than during the handshake.
        if (serverVerifyFinishedDataService is null) throw new System.ArgumentNullException(nameof(serverVerifyFinishedDataService));
        if (keyScheduleService is null) throw new System.ArgumentNullException(nameof(keyScheduleService));
        if (tlsConnectionInfo is null) throw new System.ArgumentNullException(nameof(tlsConnectionInfo));

        this.serverVerifyFinishedDataService = serverVerifyFinishedDataService;
        this.keyScheduleService = keyScheduleService;
        this.tlsConnectionInfo = tlsConnectionInfo;
    }

    protected override TlsResult<StateTransition> DispatchMessage(FinishedMessage message)
    {
        // The order matters: the key schedule is advanced before the check, and ProcessMessage and
        // the transcript update come after it, so the verify data is compared against the
        // transcript without this Finished message.
        return this.AdvanceKeySchedule()
            .SelectManyWithResult(_ => this.CheckClientFinished(message), (state, verified) => new { state, verified })
            .SelectManyWithResult(_ => this.ProcessMessage(message), (previous, received) => new { previous, received })
            .SelectManyWithResult(_ => this.ApplyTranscriptHash(), (previous, updatedState) => new { previous, updatedState })
            .SelectManyWithResult(_ => this.StoreClientCertificates(), (previous, stored) => new { previous, stored })
            .Select(previous => new
            {
                previous,
                nextState = this.HandshakeConnectionStateFactory.rwu(this, HandshakeMessageType.KeyUpdate, this.ProtocolSettings),
            })
            .Select(result => new StateTransition(result.nextState));
    }

    /// <summary>
    /// Follows the single xya message through its members to a certificate chain, falling back to
    /// CertificatePair.ahx when the lookups give nothing.
    /// </summary>
    private TlsResult<Unit> StoreClientCertificates()
    {
        var certificates = this.GetSingleMessageOfType<xya>()
            .awp(message => message.lri)
            .aws(message => message.lrh)
            .aws(context => context.SessionTicket.ucb.ahv)
            .awo(chain => new CertificatePair(chain.guk(), Optional<CertificateChain>.nen))
            .ibp(CertificatePair.ahx);

        // When the result's ahv part has sxz set, the chain becomes the local chain, and Options
        // keeps its previous ahw part alongside the new chain.
        if (certificates.ahv.sxz)
        {
            var chain = certificates.ahv.ibl();
            this.LocalCertificateChain = chain.guk();

            this.tlsConnectionInfo.Options = new CertificatePair(
                chain.guk(),
                this.tlsConnectionInfo.Options.awo(pair => pair.ahw).awq());
        }

        // Returns success in every case, including when no chain was found.
        return Unit.kgd;
    }

    /// <summary>
    /// Passes the current Payload to vug and stores the result back into Payload, so
    /// CheckClientFinished reads the advanced state.
    /// </summary>
    private TlsResult<HandshakeStateBase> AdvanceKeySchedule()
    {
        var currentState = this.Payload.ibl();
        var nextState = this.keyScheduleService.vug(currentState);

        this.Payload = nextState;

        return nextState;
    }

    private TlsResult<Unit> CheckClientFinished(FinishedMessage message)
    {
        var verifyData = message.VerifyData;
        var hashService = this.HashService.ibl();
        var transcriptHash = hashService.qxq;
        // The secret is read from the state at stage obv, not from the Payload just replaced.
        var currentState = this.Read(KeyScheduleStage.obv).ibl();

        // ykq gets the secret, the transcript hash, the received verify data and the hash
        // service's qxr; a false result rejects the message.
        if (!this.serverVerifyFinishedDataService.ykq(
                (Secret)currentState.Secrets.now,
                transcriptHash,
                verifyData,
                hashService.qxr))
        {
            return TlsAlert.DecryptErrorAlert(
                nameof(ClientWaitForFinishedState)
                + "/checkClientFinished"
                + " - " + FinishedVerifyErrorMessage);
        }

        return Unit.kgd;
    }

    private TlsResult<HandshakeStateBase> ApplyTranscriptHash()
    {
        // Payload is replaced by the result of awt, given the hash lookup and DeriveNextState, and
        // then read back with ibl.
        this.Payload = this.Payload.awt(
            this.GetHashService, this.DeriveNextState);

        return this.Payload.ibl();
    }

    /// <summary>
    /// Ignores the state argument and returns the current HashService.
    /// </summary>
    private Optional<IHashService> GetHashService(
        HandshakeStateBase state
    ) => this.HashService;

    /// <summary>
    /// Passes the state and hash service to vtn for the next key schedule state.
    /// </summary>
    private HandshakeStateBase DeriveNextState(
        HandshakeStateBase state,
        IHashService hashService
    ) => this.keyScheduleService.vtn(state, hashService);
}
