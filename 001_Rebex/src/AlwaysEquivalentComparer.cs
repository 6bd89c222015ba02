/// <summary>
/// Comparer that accepts everything: both AreEquivalent overloads and IsValidTransition return true
/// without reading any of their arguments.
/// </summary>
internal class AlwaysEquivalentComparer : ExtensionComparerBase
{
    public bool AreEquivalent(ConnectionInfo first, ConnectionInfo second, HandshakeType handshakeType) => true;

    public bool AreEquivalent(ConnectionState first, ConnectionState second, HandshakeType handshakeType) => true;

    public bool IsValidTransition(ConnectionState first, ConnectionState second, HandshakeMessage message) => true;
}
