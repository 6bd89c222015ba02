using System;

/// <summary>
/// Opens the records the client sent, under the client write key (RFC 8446 section 5.2).
/// </summary>
internal sealed class ClientDecryptor : RecordCipherContext
{
	private readonly RecordAead aead;

	public ClientDecryptor(CipherSuite cipherSuite, ClientWriteKey key)
	{
		aead = new RecordAead(cipherSuite, key);
	}

	public override SequenceNumber TagLength => new SequenceNumber(aead.TagLength);

	public override void Transform(Segment<byte> input, Segment<byte> output) => aead.Open(Nonce, AdditionalData, input, Tag.Data, output);

	public override void Dispose() => aead.Dispose();
}
