using System;
using Rebex.Security.Cryptography;

/// <summary>
/// This class represents a given session ticket and its key schedule derivation.
/// </summary>
internal sealed class PskTicketWithKeySchedule
{

    #region Constructor
    /// <summary>
    /// Initializes an instance of <see cref="PskTicketWithKeySchedule"/> class.
    /// </summary>
    /// <param name="sessionTicket">Session tikcet.</param>
    /// <param name="keyScheduleResult">The key schedule result.</param>
    public PskTicketWithKeySchedule(PskSessionTicket sessionTicket, HandshakeStateBase keyScheduleResult)
    {
        if (sessionTicket == null) throw new ArgumentNullException("sessionTicket");
        if (keyScheduleResult == null) throw new ArgumentNullException("keyScheduleResult");

        // Only a schedule at the early-secret stage is accepted, so binder and early keys come
        // from a fresh PSK schedule.
        if (keyScheduleResult.Role != KeyScheduleStage.EarlySecret)
            throw new ArgumentException("keyScheduleResult");

        SessionTicket = sessionTicket;
        KeySchedule = keyScheduleResult;
    }
    #endregion

    /// <summary>
    /// Gets a session ticket associated with this instance.
    /// </summary>
    public PskSessionTicket SessionTicket { get; private set; }

    /// <summary>
    /// Gets the required hashing algorithm ID.
    /// </summary>
    public HashingAlgorithmId RequiredHashAlgorithmId
    {
        // This reads through to the original session and is not stored on the instance.
        get { return SessionTicket.OriginalSessionData.HashAlgorithmId; }
    }

    /// <summary>
    /// Gets a result of TLS key schedule.
    /// </summary>
    public HandshakeStateBase KeySchedule { get; private set; }

    /// <summary>
    /// Releases the key material of the underlying <see cref="HandshakeStateBase"/> instance.
    /// </summary>
    public void ReleaseKeyMaterial()
    {
        // Clear whole key schedule result.
        KeySchedule.Share().Dispose();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return StringFormatter.Format("PskTicketWithKeySchedule: RequiredHashAlgorithmId: {0}, SessionTicket: {1}",
            RequiredHashAlgorithmId, SessionTicket);
    }
}
