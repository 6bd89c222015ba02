/// <summary>
/// Creates the protection of the records the client sent, for their receiver.
/// </summary>
internal interface IClientDecryptorFactory
{
	ClientDecryptor CreateDecryptor(CipherSuite cipherSuite, ClientWriteKey key);
}
