/// <summary>
/// The settings the TLS data flow builds its nodes with. Every node of the TLS flow processes its
/// items in order: records, handshake messages and channel requests must keep their sequence.
/// </summary>
internal static class Defaults2
{
	private static readonly NodeSettings ordered = new NodeSettings(true);

	/// <summary>Transforming nodes.</summary>
	public static NodeSettings Standard => ordered;

	/// <summary>Nodes that end a path (error handlers, the handshake controller).</summary>
	public static NodeSettings Sink => ordered;

	public static NodeSettings NodeOptions => ordered;

	/// <summary>The TLS channel's actor, which runs the channel's requests one by one.</summary>
	public static NodeSettings ActorNodeSettings => ordered;

	/// <summary>The record and message processors.</summary>
	public static NodeSettings ProcessorSettings => ordered;
}
