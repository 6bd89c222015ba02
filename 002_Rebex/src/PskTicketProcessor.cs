/*
 * Builds resumption tickets and, later, the early-secret key schedules used to resume from them.
 * ReadSessionTicket derives a resumption secret from a finished handshake's secrets and the ticket
 * nonce. It wraps that secret as the ticket's pre-shared key and stamps the ticket with the
 * injected clock. CreatePskTicketsWithKeySchedule derives an early-secret schedule for each
 * earlier ticket from its stored key, under the hash algorithm of the session that issued it. Both
 * methods throw once Dispose has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

/// <inheritdoc cref="FourteenthResource" />
internal class PskTicketProcessor : FourteenthResource, IDisposable
{
    #region Fields
    private readonly Deriver _scheduleDeriver;
    private readonly HashServiceProvider _hashServiceProvider;
    private readonly KeyScheduleService _keyScheduleService;
    /// <summary>
    /// Handed to every ticket this class creates, so ticket age and expiry are measured against
    /// this clock.
    /// </summary>
    private readonly Func<DateTime> _getDateTimeFunc;
    private bool _isDisposed;
    #endregion

    /// <summary>
    /// Initializes an instance of <see cref="PskTicketProcessor"/> class.
    /// </summary>
    public PskTicketProcessor(Deriver scheduleDeriver, HashServiceProvider hashServiceProvider, KeyScheduleService keyScheduleService, Func<DateTime> getDateTimeFunc)
    {
        if (scheduleDeriver == null) throw new ArgumentNullException("scheduleDeriver");
        if (hashServiceProvider == null) throw new ArgumentNullException("hashServiceProvider");
        if (keyScheduleService == null) throw new ArgumentNullException("keyScheduleService");
        if (scheduleDeriver == null) throw new ArgumentNullException("scheduleDeriver");
        if (getDateTimeFunc == null) throw new ArgumentNullException("getDateTimeFunc");

        _scheduleDeriver = scheduleDeriver;
        _hashServiceProvider = hashServiceProvider;
        _getDateTimeFunc = getDateTimeFunc;
        _keyScheduleService = keyScheduleService;
        _isDisposed = false;
    }

    /// <inheritdoc />
    public PskSessionTicket ReadSessionTicket(NewSessionTicket newSessionTicket, HandshakeStateBase keySchedule, ServerSessionData originalSessionData)
    {
        ValidateDisposeState();

        // Validate input.
        if (newSessionTicket == null) throw new ArgumentNullException("newSessionTicket");
        if (keySchedule == null) throw new ArgumentNullException("keySchedule");
        if (originalSessionData == null) throw new ArgumentNullException("originalSessionData");

        PreSharedKey2 cumulativeClientPsk;
        PskSessionTicket targetResult;

        HandshakeSecrets initialKey = keySchedule.Secrets;

        using (HashProvider creationTranscriptStream = new HashProvider(keySchedule.HashAlgorithm))
        {
            // The derivation combines the handshake's exporter secret, the resumption label and
            // the ticket's nonce as context, with the output length taken from the hash provider's
            // descriptor.
            Secret createdPskBaseKey = _scheduleDeriver.DeriveResumptionMasterSecret(
                new KeyDerivationInput((Secret) initialKey.ExporterSecret, Tls13Labels.ResumptionSecret, 
                    new HandshakeContext(newSessionTicket.Nonce), 
                    (int) creationTranscriptStream.ToDescriptor(), creationTranscriptStream));
    
            // PreSharedKey2 throws ArgumentException if the derived secret has no bytes, so an
            // empty derivation never yields a ticket.
            cumulativeClientPsk = new PreSharedKey2(createdPskBaseKey.SecretBytes);

            // The ticket sets ValidTo to the earlier of creation plus Lifetime and creation plus
            // seven days; a 3600-second lifetime gives one hour.
            targetResult = new PskSessionTicket(newSessionTicket, 
                originalSessionData, cumulativeClientPsk, _getDateTimeFunc);
        }

        return targetResult;
    }

    /// <inheritdoc />
    public IEnumerable<PskTicketWithKeySchedule> CreatePskTicketsWithKeySchedule(
        IEnumerable<PskSessionTicket> previousSessionTickets, DataBuffer<byte> rawTranscript,
        RecordCounter curveManipulator)
    {
        ValidateDisposeState();

        // ToArray runs every derivation now, while each hashing service is still inside its using
        // block. An empty input gives an empty array, and a null input makes Select throw
        // ArgumentNullException.
        PskTicketWithKeySchedule[] result = previousSessionTickets.Select(session =>
        {
            // Each ticket is resumed under the hash algorithm recorded for its original session,
            // so tickets from different sessions may use different algorithms.
            HashingAlgorithmId hashingAlthorithmId = session.OriginalSessionData.HashAlgorithmId;
            using (IHashService hashingService = _hashServiceProvider.GetHashingServiceOfIndicatedType(hashingAlthorithmId))
            {
                hashingService.ComputeHash(rawTranscript);

                // Finish TLS key schedule derivation.
                HandshakeStateBase keyScheduleResult = _keyScheduleService.DerivePskEarlySecrets(ReadPhase.Header, 
                    (InputKeyingMaterial) session.PreSharedKey, hashingService, curveManipulator.Copy());

                // Create PSK schedule result for the session.
                var ticketWithKeySchedule = new PskTicketWithKeySchedule(session, keyScheduleResult);
                // The wrapper's constructor throws unless the derived schedule's Role is
                // EarlySecret.
                return ticketWithKeySchedule;
            }
        }).ToArray();

        return result;
    }

    /// <inheritdoc cref="System.IDisposable.Dispose" />
    public void Dispose()
    {
        // Only marks the instance; the injected deriver, hash provider and key schedule service
        // are not disposed here.
        _isDisposed = true;
    }

    /// <summary>
    /// Validates dispose state of the instance.
    /// </summary>
    /// <exception cref="ObjectDisposedException">In the case the instance has been disposed.</exception>
    private void ValidateDisposeState()
    {
        if (_isDisposed)
        {
            ExceptionHelper.ThrowDisposed(GetType());
        }
    }
}
