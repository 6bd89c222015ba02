/// <summary>
/// Implements IHandshakeValidator by accepting everything: all three IsCompatible overloads return
/// true whatever their arguments.
/// </summary>
internal class CompatibilityChecker : IHandshakeValidator
{
    public bool IsCompatible(HandshakeMessageType a, HandshakeMessageType b, AlertDescription2 context) => true;
    public bool IsCompatible(IHandshakeMessage a, IHandshakeMessage b, AlertDescription2 context) => true;
    public bool IsCompatible(IHandshakeMessage a, IHandshakeMessage b, HandshakeMessage2 c) => true;
}
