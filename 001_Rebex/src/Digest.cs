/// <summary>
/// Is told of each ClientHello a server receives (ExtensionHandlerBase is one). A ResourceSet
/// slot (Verifier).
/// </summary>
internal interface Digest
{
	void HandleExtension(ConnectionSettings settings);
}
