/*
 * Declares the record protection contracts. The four factories KeyInfoFactory2, HmacKeyFactory,
 * AeadFactory and HmacFactory share the IFileAccessor queries on a cipher suite. Each opens a
 * builder from the suite, key material and optional connection endpoints. The builders extend
 * AeadTransform or HmacTransform, which in turn extend ITransferTarget for configuration,
 * beginning a handshake and buffer processing.
 */
using System;

internal interface KeyInfoBuilder : AeadTransform, ITransferTarget, IDisposable
{
	void Write(ExpandKeyInfo info);
}

internal interface KeyInfoFactory2 : IFileAccessor, IDisposable
{
	KeyInfoBuilder OpenStream(Tls13CipherSuite suite, AeadKeyContext context, ConnectionEndpoints endpoints);

	KeyInfoBuilder OpenStream(Tls13CipherSuite suite, AeadKeyContext context);
}

internal interface HmacKeyInfoBuilder : HmacTransform, ITransferTarget, IDisposable
{
	void Write(ExpandKeyInfo info);
}

internal interface HmacKeyFactory : IFileAccessor, IDisposable
{
	HmacKeyInfoBuilder OpenStream(Tls13CipherSuite suite, AeadKeyContext context, ConnectionEndpoints endpoints);

	HmacKeyInfoBuilder OpenStream(Tls13CipherSuite suite, AeadKeyContext context);
}

internal interface AeadTransform : ITransferTarget, IDisposable
{
	void WriteCommand(AuthenticationTag tag);

	void WriteData(ISequenced sequenced);
}

internal interface HmacTransform : ITransferTarget, IDisposable
{
	void SetMode(AuthenticationTag tag);

	AuthenticationTag GetMode();

	void WriteData(IEpochSequenced sequenced);
}

/// <summary>
/// Every query takes a Tls13CipherSuite, and EnumerateNames lists the suites as a DataBuffer.
/// </summary>
internal interface IFileAccessor : IDisposable
{
	DhParameters OpenFile(Tls13CipherSuite suite);

	bool Exists(Tls13CipherSuite suite);

	KeyDescriptor GetInfo(Tls13CipherSuite suite);

	KeyLength ListEntries(Tls13CipherSuite suite);

	TagLength CreateDirectory(Tls13CipherSuite suite);

	DataBuffer<Tls13CipherSuite> EnumerateNames();
}

internal interface AeadTransformBuilder : AeadTransform, ITransferTarget, IDisposable
{
	void Write(EcKeyMaterial material);
}

/// <summary>
/// Differs from KeyInfoFactory2 in what it opens from: DhKeyMaterial instead of AeadKeyContext,
/// with builders written from EcKeyMaterial.
/// </summary>
internal interface AeadFactory : IFileAccessor, IDisposable
{
	AeadTransformBuilder OpenStream(Tls13CipherSuite suite, DhKeyMaterial material, ConnectionEndpoints endpoints);

	AeadTransformBuilder OpenStream(Tls13CipherSuite suite, DhKeyMaterial material);
}

internal interface HmacBuilder : HmacTransform, ITransferTarget, IDisposable
{
	void Write(EcKeyMaterial material);
}

internal interface HmacFactory : IFileAccessor, IDisposable
{
	HmacBuilder OpenStream(Tls13CipherSuite suite, DhKeyMaterial material, ConnectionEndpoints endpoints);

	HmacBuilder OpenStream(Tls13CipherSuite suite, DhKeyMaterial material);
}

internal interface ITransferTarget : IDisposable
{
	TagLength Connection { get; }

	void Configure(AeadAdditionalData2 additionalData);

	PacketWriter BeginHandshake();

	/// <summary>
	/// Takes an input and an output buffer and returns an int. The contract does not say what the
	/// int counts.
	/// </summary>
	int Receive(DataBuffer<byte> input, DataBuffer<byte> output);
}
