/// <summary>
/// Creates the protection of the records the client sends.
/// </summary>
internal interface IClientEncryptorFactory
{
	ClientEncryptor CreateEncryptor(CipherSuite cipherSuite, ClientWriteKey key);
}
