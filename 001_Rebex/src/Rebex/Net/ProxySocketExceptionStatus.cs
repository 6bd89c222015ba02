namespace Rebex.Net
{
	/// <summary>
	/// Why a connection through the socket factory failed.
	/// </summary>
	public enum ProxySocketExceptionStatus
	{
		NameResolutionFailure = 1,
	}
}
