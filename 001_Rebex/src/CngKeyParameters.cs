/// <summary>
/// Where a private key is stored in the CNG key store: the key's name and whether it is the
/// machine's store rather than the user's.
/// </summary>
internal class CngKeyParameters
{
	public string KeyContainerName { get; set; }

	public bool UseMachineKeyStore { get; set; }
}
