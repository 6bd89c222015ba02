using System;

/// <summary>
/// Protects the records the client sends under the client write key (RFC 8446 section 5.2).
/// </summary>
internal sealed class ClientEncryptor : CipherParameters2
{
	private readonly RecordAead aead;
	private readonly byte[] tag;

	public ClientEncryptor(CipherSuite cipherSuite, ClientWriteKey key)
	{
		aead = new RecordAead(cipherSuite, key);
		tag = new byte[aead.TagLength];
	}

	public override SequenceNumber TagLength => new SequenceNumber(aead.TagLength);

	public override void Transform(Segment<byte> input, Segment<byte> output) => aead.Seal(Nonce, AdditionalData, input, output, tag);

	public override void WriteTag(AuthenticationTag authenticationTag) => tag.AsSpan().CopyTo(authenticationTag.Data.ToArraySegment());

	public override void Dispose() => aead.Dispose();
}
