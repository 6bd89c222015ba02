/// <summary>
/// The host key of a key exchange: its public blob and its signatures.
/// </summary>
internal interface AsymmetricKeyProvider
{
	byte[] ExportKey();

	byte[] SignData(byte[] data);
}
