/// <summary>
/// Creates the protection of the records the server sends.
/// </summary>
internal interface IServerEncryptorFactory
{
	ServerEncryptor CreateEncryptor(CipherSuite cipherSuite, MacKey key);
}
