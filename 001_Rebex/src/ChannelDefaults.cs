/// <summary>
/// The side of the connection a session plays.
/// </summary>
internal enum ChannelDefaults
{
	Client = 1,
	Server = 2,
	// Server-side defaults.
	Options = Server,
}
