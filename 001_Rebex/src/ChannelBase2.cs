/// <summary>
/// A channel that secures another (the TLS channel a TLS socket sends and receives through once
/// the handshake is done).
/// </summary>
internal interface ChannelBase2 : ChannelBase
{
}
