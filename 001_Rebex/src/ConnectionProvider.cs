using System.Net;

/// <summary>
/// What a server session asks its host for: the algorithms, and the authentication of each user.
/// </summary>
internal interface ConnectionProvider
{
	IAuthHandler CreateAuthHandler(SessionCore transport, EndPoint endPoint, string serviceName, string userName);

	AlgorithmProvider GetAlgorithmProvider();
}
