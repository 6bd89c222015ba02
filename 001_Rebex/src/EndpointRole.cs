/// <summary>
/// Which end of the connection raised an alert. The default value is no role and is rejected by
/// Alert.
/// </summary>
internal enum EndpointRole
{
	None = 0,
	Local = 1,
	Remote = 2,
}
