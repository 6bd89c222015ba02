using System;

/// <summary>
/// Associates a SessionTicket with a key schedule.
/// </summary>
internal sealed class PskTicketWithKeySchedule
{
    private SessionTicket _pskSessionTicket;
    public SessionTicket SessionTicket
    {
        get { return this._pskSessionTicket; }
        private set { this._pskSessionTicket = value; }
    }

    /// <summary>
    /// Gets the required cryptographic hash algorithm of the session ticket.
    /// </summary>
    public Rebex.Security.Cryptography.HashingAlgorithmId RequiredHashAlgorithmId
    {
        get { return this.SessionTicket.SessionData.HashAlgorithm; }
    }

    private ChannelStateBase _earlySecrets;
    public ChannelStateBase KeyScheduleResult
    {
        get { return this._earlySecrets; }
        private set { this._earlySecrets = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PskTicketWithKeySchedule"/> class.
    /// </summary>
    /// <param name="sessionTicket">Specifies a SessionTicket object.</param>
    /// <param name="keyScheduleResult">
    /// Specifies the key schedule corresponding to the specified session ticket.
    /// </param>
    public PskTicketWithKeySchedule(
        SessionTicket sessionTicket,
        ChannelStateBase keyScheduleResult)
    {
        if (sessionTicket == null)
            throw new ArgumentNullException(nameof(sessionTicket));
        if (keyScheduleResult == null)
            throw new ArgumentNullException(nameof(keyScheduleResult));
        // Only schedules that have reached the post-ClientHello transcript stage are accepted
        // here.
        if (keyScheduleResult.HandshakeState != HandshakeContext3.PostClientHelloTranscriptHashing)
            throw new ArgumentException(nameof(keyScheduleResult));

        this.SessionTicket = sessionTicket;
        this.KeyScheduleResult = keyScheduleResult;
    }

    /// <summary>
    /// Disposes the key schedule.
    /// </summary>
    public void DisposeKeySchedule()
    {
        // The schedule is retained before it is disposed, and this instance keeps its reference
        // afterwards.
        this.KeyScheduleResult.Retain().Dispose();
    }

    public override string ToString()
    {
        return StringFormatter.Format("PskTicketWithKeySchedule: RequiredHashAlgorithmId: {0}, SessionTicket: {1}",
            new object[] { this.RequiredHashAlgorithmId, this.SessionTicket });
    }
}
