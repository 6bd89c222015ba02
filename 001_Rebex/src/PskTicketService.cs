using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

/// <summary>
/// Creates PSK session tickets and the key schedules of offered session tickets.
/// </summary>
internal class PskTicketService : AeadCipher, IDisposable
{
    private readonly Clock scheduleDeriver;
    private readonly IHashServiceProvider hashServiceProvider;
    private readonly IKeyScheduleService keyScheduleService;
    private readonly Func<DateTime> getDateTimeFunc;

    // Indicates whether this instance was disposed.
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="PskTicketService"/> class.
    /// </summary>
    /// <param name="deriver">The key deriver that the new <see cref="PskTicketService"/> instance should
    /// use.</param>
    /// <param name="hashServiceProvider">
    /// The cryptographic hash functions to use during a TLS handshake.
    /// </param>
    /// <param name="keyScheduleService">
    /// The key schedule service to use during a TLS handshake. 
    /// </param>
    /// <param name="getDateTimeFunc">Specifies a function that retrieves the current date.</param>
    public PskTicketService(Clock deriver, IHashServiceProvider hashServiceProvider,
        IKeyScheduleService keyScheduleService, Func<DateTime> getDateTimeFunc)
    {
        if (deriver == null)
            throw new ArgumentNullException(nameof(scheduleDeriver));
        if (hashServiceProvider == null)
            throw new ArgumentNullException(nameof(hashServiceProvider));
        if (keyScheduleService == null)
            throw new ArgumentNullException(nameof(keyScheduleService));
        if (getDateTimeFunc == null)
            throw new ArgumentNullException(nameof(getDateTimeFunc));

        this.scheduleDeriver = deriver;
        this.hashServiceProvider = hashServiceProvider;
        this.keyScheduleService = keyScheduleService;
        this.getDateTimeFunc = getDateTimeFunc;
        this.disposed = false;
    }

    public SessionTicket CreateSession(
        NewSessionTicket newSessionTicket,
        ChannelStateBase keySchedule,
        SessionId originalSessionData)
    {
        CheckIsDisposed();

        if (newSessionTicket == null)
            throw new ArgumentNullException(nameof(newSessionTicket));
        if (keySchedule == null)
            throw new ArgumentNullException(nameof(keySchedule));
        if (originalSessionData == null)
            throw new ArgumentNullException(nameof(originalSessionData));

        PreSharedKey2 psk;
        SessionTicket pskSessionTicket;
        // The resumption secret is derived from the schedule keys with the ticket nonce, so each
        // ticket nonce yields a different PSK.
        var keys = keySchedule.Keys;

        using (var hashProvider = new HashProvider(keySchedule.HashAlgorithm))
        {
            var serverSecret = scheduleDeriver.Derive(new CipherParameters3(
                (Secret) keys.PublicKey,
                Tls13Constants.ResumptionLabel,
                new ValidatedBytes(newSessionTicket.Nonce),
                (int) HashingAlgorithmExtensions.ToHashingSettings(hashProvider),
                hashProvider));
            psk = new PreSharedKey2(serverSecret.Bytes);
            pskSessionTicket = new SessionTicket(
                newSessionTicket,
                originalSessionData,
                psk,
                getDateTimeFunc);
        }

        return pskSessionTicket;
    }

    public IEnumerable<PskTicketWithKeySchedule> BuildKeySchedules(
        IEnumerable<SessionTicket> tickets,
        Segment<byte> transcriptRawData,
        RecordCounter2 requestContext)
    {
        CheckIsDisposed();

        // Each ticket hashes the transcript with the algorithm of its own original session, since
        // the key schedule has to match that hash.
        Func<SessionTicket, PskTicketWithKeySchedule> mapTicket = ticket =>
        {
            var hashingAlgorithmId = ticket.SessionData.HashAlgorithm;
            using (var hashService = hashServiceProvider.GetHashService(hashingAlgorithmId))
            {
                hashService.ComputeHash(transcriptRawData);

                var keyScheduleResult = keyScheduleService.CreateKeySchedule(
                    AlertLevel.Fatal,
                    (InputKeyingMaterial) ticket.Psk,
                    hashService,
                    requestContext.Clone());

                return new PskTicketWithKeySchedule(ticket, keyScheduleResult);
            }
        };

        // ToArray runs the mapping at once, so the disposed check and any errors happen inside
        // this call and not at enumeration.
        return tickets.Select(mapTicket).ToArray();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        disposed = true;
    }

    // Throws if this instance was disposed.
    private void CheckIsDisposed()
    {
        if (disposed)
            ThrowHelper.ThrowObjectDisposed(GetType());
    }
}
