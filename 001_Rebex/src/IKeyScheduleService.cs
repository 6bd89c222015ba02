using System;

/// <summary>
/// The TLS 1.3 key schedule (RFC 8446 section 7.1) over channel states: the early secret from a
/// PSK, the handshake and application traffic secrets with their record protection, key updates
/// (section 4.6.3) and the resumption secret. The callers' other names for these steps are mapped
/// below.
/// </summary>
internal interface IKeyScheduleService : IDisposable
{
	ChannelStateBase DeriveHandshakeSecrets(AlertLevel role, InputKeyingMaterial psk, HandshakeContext2 hashService, RecordCounter2 recordCounter = null);

	ChannelStateBase DeriveTrafficSecrets(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService);

	ChannelStateBase DeriveClientSecrets(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService, Optional<KeyMaterial2> keyMaterial, NamedGroup? namedGroup, CipherSuite cipherSuite);

	ChannelStateBase DeriveServerSecrets(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService, Optional<KeyMaterial2> keyMaterial, NamedGroup? namedGroup, CipherSuite cipherSuite);

	ChannelStateBase MergeSecrets(ChannelStateBase handshakeSecrets, ChannelStateBase appSecrets);

	ChannelStateBase UpdateTrafficKeys(ChannelStateBase lastKeyScheduleResult);

	ChannelStateBase DeriveEarlySecrets(ChannelStateBase lastKeyScheduleResult, HandshakeContext2 hashService);

	ChannelStateBase DeriveFinalSecrets(ChannelStateBase lastKeyScheduleResult);

	ChannelStateBase DeriveExporterSecrets(ChannelStateBase lastKeyScheduleResult);

	ChannelStateBase DeriveResumptionSecrets(ChannelStateBase lastKeyScheduleResult);

	ChannelStateBase ResolveAppSecrets(ChannelStateBase handshakeSecretsWithAppSecretsEncryptor);

	/// <summary>
	/// The early secret of a PSK (or of none).
	/// </summary>
	ChannelStateBase CreateKeySchedule(AlertLevel role, InputKeyingMaterial psk, HandshakeContext2 hashService, RecordCounter2 recordCounter)
		=> DeriveHandshakeSecrets(role, psk, hashService, recordCounter);

	ChannelStateBase CreateEarlySecret(AlertLevel role, InputKeyingMaterial psk, HandshakeContext2 hashService, RecordCounter2 recordCounter)
		=> DeriveHandshakeSecrets(role, psk, hashService, recordCounter);

	/// <summary>
	/// The client's handshake traffic secrets after the ServerHello; its write keys wait until its
	/// second flight.
	/// </summary>
	ChannelStateBase DeriveHandshakeSecrets(ChannelStateBase earlySecrets, HandshakeContext2 hashService, Optional<KeyMaterial2> keyMaterial, NamedGroup? namedGroup, CipherSuite cipherSuite)
		=> DeriveClientSecrets(earlySecrets, hashService, keyMaterial, namedGroup, cipherSuite);

	/// <summary>
	/// The application traffic secrets after the server's Finished.
	/// </summary>
	ChannelStateBase DeriveApplicationSecrets(ChannelStateBase handshakeSecrets, HandshakeContext2 hashService)
		=> DeriveEarlySecrets(handshakeSecrets, hashService);

	/// <summary>
	/// An own key update: new write keys.
	/// </summary>
	ChannelStateBase DeriveForUpdate(ChannelStateBase current) => DeriveResumptionSecrets(current);

	/// <summary>
	/// The peer's key update: new read keys.
	/// </summary>
	ChannelStateBase DeriveForPeerUpdate(ChannelStateBase current) => DeriveExporterSecrets(current);

	/// <summary>
	/// Both directions move to the next generation of traffic secrets.
	/// </summary>
	ChannelStateBase DeriveNext(ChannelStateBase current) => DeriveFinalSecrets(current);
}
