/*
 * Declares the key-schedule services of the TLS 1.3 code: secret derivers, hash services tied to
 * cipher suites, key exchange, random bytes, PSK binders and session tickets, and the computing
 * and checking of Finished data. KeyScheduleService moves a HandshakeStateBase from one state to
 * the next through calls such as Encrypt, Rekey, Wrap, Seal and Finish. Each interface is
 * IDisposable. Methods return their secrets, states and hashes rather than using out parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Rebex.Security.Cryptography;

internal interface SecretDeriver : IDisposable
{
	Secret Compute(DataBuffer<byte> data, HmacRequest request);
}

internal interface HandshakeSecretDeriverProvider : IDisposable
{
	SecretDeriver CreateDecryptor(ExtensionKind kind, KeyAgreement agreement);

	bool IsSupported(ExtensionKind kind);
}

/// <summary>
/// Reset returns an IHashService rather than void, so calls can be chained. The contract does not
/// say whether that is the same instance.
/// </summary>
internal interface IHashService : IDisposable
{
	TranscriptHash Digest { get; }

	HashingAlgorithmId AlgorithmId { get; }

	HashDescriptor Output { get; }

	TranscriptHash Update(DataBuffer<byte> data);

	TranscriptHash Final { get; }

	IHashService Reset();
}

internal interface HashServiceProvider : IDisposable
{
	IHashService Create(Tls13CipherSuite suite);

	IHashService Create(HashingAlgorithmId algorithm);

	bool IsSupported(Tls13CipherSuite suite);

	HashProvider GetOutputSize(HashingAlgorithmId algorithm);

	HashingAlgorithmId GetAlgorithmId(Tls13CipherSuite suite);
}

internal interface KeyExchangeFactoryBase : IDisposable
{
	KeyExchangeContext Start(ExtensionKind kind);
}

/// <summary>
/// NextValue has an overload bounded by a uint maxValue. The contract does not fix whether the
/// bound is inclusive.
/// </summary>
internal interface IRandomBytesGenerator : IDisposable
{
	DataBuffer<byte> NextBytes(int count);

	uint NextValue();

	uint NextValue(uint maxValue);
}

internal interface PskBinderDeriverBase : IDisposable
{
	PskBinder Verify(Secret secret, DataBuffer<byte> data, HashingAlgorithmId algorithm);
}

internal interface FourteenthResource : IDisposable
{
	PskSessionTicket CreateKey(NewSessionTicket ticket, HandshakeStateBase state, ServerSessionData session);

	IEnumerable<PskTicketWithKeySchedule> ComputeAll(IEnumerable<PskSessionTicket> tickets, DataBuffer<byte> data, RecordCounter counter);
}

internal interface IServerPskService : FourteenthResource, IDisposable
{
	PskSessionTicket Find(ServerSessionData session, HandshakeStateBase state);

	Optional<PskSessionTicket> GetAll(DataBuffer<byte> identity);

	Optional<PskSessionTicket> GetAllByHash(DataBuffer<byte> hash);
}

/// <summary>
/// Adds the ticket store itself, a ConcurrentDictionary keyed by Guid, so threads can add and look
/// up tickets without an outside lock.
/// </summary>
internal interface CacheOwner : IServerPskService, FourteenthResource, IDisposable
{
	ConcurrentDictionary<Guid, PskSessionTicket> Keys { get; }
}

internal interface TenthResource : IDisposable
{
	bool Verify(Secret secret, TranscriptHash hash, DataBuffer<byte> data, HashingAlgorithmId algorithm);

	DataBuffer<byte> Compute(Secret secret, TranscriptHash hash, HashingAlgorithmId algorithm);
}

/// <summary>
/// This interface declares the same Verify and Compute signatures as TenthResource but is a
/// separate type. An implementation of one cannot be passed where the other is required unless it
/// implements both.
/// </summary>
internal interface ServerVerifyFinishedDataService : IDisposable
{
	bool Verify(Secret secret, TranscriptHash hash, DataBuffer<byte> data, HashingAlgorithmId algorithm);

	DataBuffer<byte> Compute(Secret secret, TranscriptHash hash, HashingAlgorithmId algorithm);
}

internal interface Deriver : IDisposable
{
	Secret ToAlgorithm(KeyDerivationInput input);

	Secret ToPublic(KeyDerivationInput input);

	PseudoRandomKey ToKey(ExpandParameters parameters);
}

internal interface KeyScheduleService : IDisposable
{
	/// <summary>
	/// RecordCounter defaults to null, so callers may omit it. The other transitions start from an
	/// existing HandshakeStateBase instead of a phase and keying material.
	/// </summary>
	HandshakeStateBase Encrypt(ReadPhase phase, InputKeyingMaterial material, IHashService hash, RecordCounter counter = null);

	HandshakeStateBase Decrypt(HandshakeStateBase state, IHashService hash);

	HandshakeStateBase Rekey(HandshakeStateBase state, IHashService hash);

	HandshakeStateBase Wrap(HandshakeStateBase state, IHashService hash, Optional<EncodedPublicKey> publicKey, ExtensionKind? kind, Tls13CipherSuite suite);

	HandshakeStateBase Unwrap(HandshakeStateBase state, IHashService hash, Optional<EncodedPublicKey> publicKey, ExtensionKind? kind, Tls13CipherSuite suite);

	HandshakeStateBase Combine(HandshakeStateBase first, HandshakeStateBase second);

	HandshakeStateBase Pad(HandshakeStateBase state);

	HandshakeStateBase Unpad(HandshakeStateBase state);

	HandshakeStateBase Seal(HandshakeStateBase state);

	HandshakeStateBase Open(HandshakeStateBase state);

	HandshakeStateBase Finish(HandshakeStateBase state);
}

/// <summary>
/// Six stages numbered 0 to 5, so a default KeyScheduleStage is Stage0.
/// </summary>
internal enum KeyScheduleStage : int
{
	Stage0 = 0,
	Stage1 = 1,
	Stage2 = 2,
	Stage3 = 3,
	Stage4 = 4,
	Stage5 = 5,
}
