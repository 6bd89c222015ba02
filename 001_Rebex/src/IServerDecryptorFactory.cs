/// <summary>
/// Creates the protection of the records the server sent, for their receiver.
/// </summary>
internal interface IServerDecryptorFactory
{
	ServerDecryptor CreateDecryptor(CipherSuite cipherSuite, MacKey key);
}
