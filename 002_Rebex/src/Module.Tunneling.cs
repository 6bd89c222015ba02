/// <summary>
/// Tunneling service module whose CreateSubsystem always returns null with no error message.
/// </summary>
internal class TunnelingModule : ServiceModule
{
	public TunnelingModule()
		: base("Tunneling", "tunneling", ModuleKind.Scp)
	{ }

	internal override ChannelResult CreateSubsystem(ILogger2 request, out string errorMessage)
	{
		errorMessage = null;
		return null;
	}
}
