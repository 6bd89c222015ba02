/// <summary>
/// Which certificates of the local chain are sent in the Certificate message.
/// </summary>
internal enum CertificateChainMode
{
	WithoutRoot = 0,
	LeafOnly = 1,
	CurrentChain = 2,
	WithRoot = 3,
}
