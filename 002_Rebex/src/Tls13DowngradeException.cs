using System;
using System.Runtime.Serialization;

/// <summary>
/// Raised when a TLS 1.3 handshake has to be downgraded to an earlier protocol version.
/// </summary>
internal class Tls13DowngradeException : TlsProtocolException
{
    /// <summary>
    /// The exception message.
    /// </summary>
    public const string DowngradeMessage = "TLS 1.3 - downgrade required.";
    /// <summary>
    /// </summary>
    private DataBuffer<byte> clientHello;

    /// <summary>
    /// </summary>
    private ReadPhase role;

    /// <summary>
    /// </summary>
    private ProtocolVersion handshakeVersion;

    /// <summary>
    /// </summary>
    private DataBuffer<byte> replayData;

    /// <summary>
    /// </summary>
    /// <param name="endPointRole">
    /// Role of the end point.
    /// </param>
    /// <param name="handshake">
    /// The handshake protocol version.
    /// </param>
    /// <param name="clientHelloRawData">
    /// Raw data of the ClientHello message.
    /// </param>
    /// <param name="replayReceivedData">
    /// Received data to replay.
    /// </param>
    public Tls13DowngradeException(ReadPhase endPointRole,
        ProtocolVersion handshake,
        DataBuffer<byte> clientHelloRawData,
        DataBuffer<byte> replayReceivedData) : base("TLS 1.3 - downgrade required.")
    {
        // The role must be an explicit, non-default value. The handshake version is not checked.
        if (endPointRole == default(ReadPhase))
            throw new ArgumentException("endPointRole");
        // Both buffers must hold data. The ClientHello and the bytes already received are what let
        // the connection continue on an older protocol version.
        if (clientHelloRawData.IsEmpty)
            throw new ArgumentException("clientHelloRawData");
        if (replayReceivedData.IsEmpty)
            throw new ArgumentException("replayReceivedData");

        // Values are set through the private setters, so they cannot change after construction.
        EndPointRole = endPointRole;
        Handshake = handshake;
        ClientHelloRawData = clientHelloRawData;
        // This is the data already taken from the connection during the TLS 1.3 attempt. It must
        // be replayed, or the older-version handshake would lose those bytes.
        ReplayReceivedData = replayReceivedData;
    }

    /// <summary>
    /// </summary>
    /// <param name="info">
    /// Serialized object data.
    /// </param>
    /// <param name="context">
    /// Source or destination context.
    /// </param>
    protected Tls13DowngradeException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    /// Gets the raw data of the ClientHello message.
    /// </summary>
    public DataBuffer<byte> ClientHelloRawData
    {
        get { return clientHello; }
        private set { clientHello = value; }
    }

    /// <summary>
    /// Gets the error category.
    /// </summary>
    public override MessageState ErrorCategory
    {
        // This is always reported as Done. Callers treat it as a distinct outcome that leads to
        // the downgrade, not as a failed read.
        get { return MessageState.Done; }
    }

    /// <summary>
    /// Gets the role of the end point.
    /// </summary>
    public ReadPhase EndPointRole
    {
        get { return role; }
        private set { role = value; }
    }

    /// <summary>
    /// Gets the handshake protocol version.
    /// </summary>
    public ProtocolVersion Handshake
    {
        get { return handshakeVersion; }
        private set { handshakeVersion = value; }
    }

    /// <summary>
    /// Gets the received data to replay.
    /// </summary>
    public DataBuffer<byte> ReplayReceivedData
    {
        get { return replayData; }
        private set { replayData = value; }
    }
}
