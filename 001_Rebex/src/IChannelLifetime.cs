using System.Threading.Tasks;

/// <summary>
/// Ends a channel's sending side; what the peer still sends can be read.
/// </summary>
internal interface IChannelLifetime
{
	Task ShutdownAsync();
}
