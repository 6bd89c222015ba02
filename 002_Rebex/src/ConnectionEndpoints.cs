/// <summary>
/// Pairs a channel tag length with a session key length; only Channel can be reassigned from
/// outside.
/// </summary>
internal class ConnectionEndpoints
{
    public ConnectionEndpoints(TagLength channel, KeyLength session)
    {
        Channel = channel;
        Session = session;
    }

    public KeyLength Session { get; private set; }

    public TagLength Channel { get; set; }
}
