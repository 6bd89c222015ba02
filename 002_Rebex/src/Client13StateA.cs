/*
 * Implements two client states for the server's authentication messages. CertificateVerifyBuilder
 * checks a CertificateRequest in three steps: an empty request context, the signature algorithms
 * extension and the certificate authorities. Only then does it process the request and move to a
 * state created with HelloRetryRequest as its type. ExtensionsBuilder, its base, processes a
 * Certificate message without extra checks and moves to a state created with EncryptedExtensions
 * as its type.
 */
using System.Linq;

/// <summary>
/// Passes EndOfEarlyData as its message type instead of the base class default.
/// </summary>
internal class CertificateVerifyBuilder : ExtensionsBuilder
{
    public CertificateVerifyBuilder(
        IHandshakeFactory factory,
        IMessageSerializer serializer,
        HandshakeConnectionState previous)
        : base(factory, previous, serializer, HandshakeMessageType.EndOfEarlyData)
    {
    }

    /// <summary>
    /// The three checks run in order before ProcessMessage, and the resulting transition carries no
    /// outgoing bytes.
    /// </summary>
    protected override TlsResult<StateTransition> DispatchMessage(CertificateRequestMessage2 message)
    {
        return ClientAuthMessages.CheckIsEmptyCertificateRequestContext(message)
            .SelectManyWithResult(
                contextChecked => ClientAuthMessages.CheckSignatureAlgorithmsExtension(message),
                (contextChecked, algorithmsChecked) => new { contextChecked, algorithmsChecked })
            .SelectManyWithResult(
                checkedRequest => ClientAuthMessages.CheckCertificateAuthorities(message),
                (checkedRequest, authoritiesChecked) => new { checkedRequest, authoritiesChecked })
            .SelectManyWithResult(
                checkedAuthorities => ProcessMessage(message),
                (checkedAuthorities, processedMessage) => new { checkedAuthorities, processedMessage })
            .Select(processed => new
            {
                processed,
                waitForCertificateState = HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.HelloRetryRequest, ProtocolSettings)
            })
            .Select(result => new StateTransition(result.waitForCertificateState));
    }
}

internal class ExtensionsBuilder : HandshakeConnectionState
{
    /// <summary>
    /// Defaults the message type to HelloRetryRequest unless a subclass passes another.
    /// </summary>
    public ExtensionsBuilder(
        IHandshakeFactory factory,
        HandshakeConnectionState previous,
        IMessageSerializer serializer,
        HandshakeMessageType messageType = HandshakeMessageType.HelloRetryRequest)
        : base(factory, serializer, previous, messageType)
    {
    }

    protected override TlsResult<StateTransition> DispatchMessage(CertificateMessage message)
    {
        return ProcessMessage(message)
            .Select(processedMessage => new
            {
                processedMessage,
                waitForCertificateVerifyState = HandshakeConnectionStateFactory.Create(this, HandshakeMessageType.EncryptedExtensions, ProtocolSettings)
            })
            .Select(result => new StateTransition(result.waitForCertificateVerifyState));
    }
}
