/// <summary>
/// Provides the messages used by channels.
/// </summary>
internal abstract class ChannelMessages
{
    /// <summary>
    /// Composite format string with one {0} placeholder, so a formatting call must supply one
    /// argument.
    /// </summary>
    public const string ChannelNameFormat = "Network channel: {0} #";
    public const string ShutdownError = "Cannot run operation after shutdown.";
    public const string UnexpectedCall = "Unexpected method call.";
    public const string ReadInProgress = "Another read operation is in progress.";
    public const string WriteInProgress = "Another write operation is in progress.";

    /// <summary>
    /// Protected on an abstract class, so only derived types can construct it; the constants are
    /// read through the type name.
    /// </summary>
    protected ChannelMessages()
    {
    }
}
