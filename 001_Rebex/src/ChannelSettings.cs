/// <summary>
/// What a TLS channel is opened with: the end of the connection it plays, its timeouts, the
/// protocol versions it may negotiate and the resources of its handshake.
/// </summary>
internal class ChannelSettings
{
	public ChannelSettings(AlertLevel side, TimeoutOptions timeouts, Segment<ProtocolVersion> allowedProtocolVersions, ResourceSet options)
	{
		if (timeouts == null) throw new System.ArgumentNullException(nameof(timeouts));
		if (options == null) throw new System.ArgumentNullException(nameof(options));

		Side = side;
		Timeouts = timeouts;
		AllowedProtocolVersions = allowedProtocolVersions;
		Options = options;
	}

	public AlertLevel Side { get; }

	public TimeoutOptions Timeouts { get; }

	public Segment<ProtocolVersion> AllowedProtocolVersions { get; }

	public ResourceSet Options { get; }
}
