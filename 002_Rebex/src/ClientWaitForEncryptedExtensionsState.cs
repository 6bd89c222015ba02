/*
 * Validates the server's EncryptedExtensions on the client side and picks the next handshake
 * state. DispatchMessage runs a chain of ResultMonadExtensions calls: it processes the message,
 * looks up the latest ClientHello and ServerHello, checks the received extensions, checks early
 * data against the pre-shared key, and checks the ALPN choice. It then builds the next state. Each
 * check returns its failure as a TlsResult holding an illegal_parameter alert rather than
 * throwing.
 */
using System;
using System.Linq;

internal class ClientWaitForEncryptedExtensionsState : HandshakeConnectionState
{
  /// <summary>
  /// Written by GetSelectedApplicationProtocol, which stores the accepted ALPN protocol in its
  /// HostName property.
  /// </summary>
  private readonly IConnectionSettings tlsConnectionInfo;

  private const string SelectedIdentityNotZero = "ServerHello PresharedKeyExtension.SelectedIdentity is not 0, but server sends early_data extension.";
  private const string EarlyDataWithoutPreSharedKey = "Server sends EarlyDataIndication extension, but ServerHello does not contain PresharedKeyExtension.";
  private const string ProtocolNotAdvertised = "Server selected application protocol not advertised by the client in the ALPN extension.";

  public ClientWaitForEncryptedExtensionsState(IHandshakeFactory factory, HandshakeConnectionState previousState, IMessageSerializer serializer, IConnectionSettings tlsConnectionInfo) : base(factory, serializer, previousState, HandshakeMessageType.HelloVerifyRequest)
  {
    // Rejected here because GetSelectedApplicationProtocol later writes to this object without a
    // null check.
    if (tlsConnectionInfo == null)
      throw new ArgumentNullException(nameof (tlsConnectionInfo));
    this.tlsConnectionInfo = tlsConnectionInfo;
  }

  protected override TlsResult<StateTransition> DispatchMessage(EncryptedExtensionsMessage message)
  {
    // Last() takes the most recently recorded hello of each type and throws if none has been
    // recorded.
    var hellos = ResultMonadExtensions.Select(
      ResultMonadExtensions.Select(
        this.ProcessMessage(message),
        key => new { Key = key, ClientHello = this.GetMessagesOfType<ClientHelloMessage2>().Last() }),
      keyAndClientHello => new { Outer = keyAndClientHello, ServerHello = this.GetMessagesOfType<ServerHelloMessage>().Last() });

    // Passes the ClientHello's extensions and the received extensions to the base-class check.
    var extensionsChecked = ResultMonadExtensions.SelectManyWithResult(
      hellos,
      x => this.CheckMessageExtensions(x.Outer.ClientHello.Extensions, message.Extensions),
      (x, result) => new { Outer = x, ExtensionsResult = result });

    var earlyDataChecked = ResultMonadExtensions.SelectManyWithResult(
      extensionsChecked,
      x => CheckPskEarlyData(message, x.Outer.ServerHello),
      (x, result) => new { Outer = x, EarlyDataResult = result });

    var alpnChecked = ResultMonadExtensions.SelectManyWithResult(
      earlyDataChecked,
      x => this.GetSelectedApplicationProtocol(message, x.Outer.Outer.Outer.ClientHello),
      (x, result) => new { Outer = x, AlpnResult = result });

    var withNewState = ResultMonadExtensions.Select(
      alpnChecked,
      x => new { Outer = x, NewState = this.CreateNextState(x.Outer.Outer.Outer.ServerHello) });

    return ResultMonadExtensions.Select(withNewState, x => new StateTransition(x.NewState));
  }

  private TlsResult<Unit> GetSelectedApplicationProtocol(EncryptedExtensionsMessage encryptedExtensions, ClientHelloMessage2 clientHello)
  {
    // If the server sent no ALPN extension, there is nothing to validate.
    if (!encryptedExtensions.Contains(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation))
      return Unit.Value;
    // Single() throws unless exactly one ALPN extension is present, both here and in the
    // ClientHello.
    AlpnExtension alpnExtension = encryptedExtensions.FindExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation).Single().As<AlpnExtension>();
    string selectedProtocol = alpnExtension.SelectedProtocol;
    alpnExtension = clientHello.FindExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation).Single().As<AlpnExtension>();
    DataBuffer<string> protocolNames = alpnExtension.ProtocolNames;
    // If the client offered "h2" and "http/1.1", a selection of "h2" passes, while "spdy" returns
    // an illegal_parameter alert.
    if (!protocolNames.Contains(selectedProtocol))
      return TlsAlert.IllegalParameterAlert("ClientWaitForEncryptedExtensionsState/getSelectedApplicationProtocol - " + ProtocolNotAdvertised);
    this.tlsConnectionInfo.HostName = selectedProtocol;
    return Unit.Value;
  }

  private static TlsResult<Unit> CheckPskEarlyData(EncryptedExtensionsMessage encryptedExtensions, ServerHelloMessage serverHello)
  {
    // Early data is accepted only when the ServerHello carries a pre-shared key extension with
    // SelectedIdentity 0.
    if (!encryptedExtensions.Contains(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData))
      return Unit.Value;
    if (!serverHello.ContainsPreSharedKeyExtension)
      return TlsAlert.IllegalParameterAlert("ClientWaitForEncryptedExtensionsState/checkPskEarlyData - " + EarlyDataWithoutPreSharedKey);
    PreSharedKeyExtension preSharedKeyExtension = serverHello.FindExtensions(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey).Single().As<PreSharedKeyExtension>();
    // For example, SelectedIdentity 1 together with early_data returns an illegal_parameter alert.
    if (preSharedKeyExtension.SelectedIdentity != 0)
      return TlsAlert.IllegalParameterAlert("ClientWaitForEncryptedExtensionsState/checkPskEarlyData - " + SelectedIdentityNotZero);
    return Unit.Value;
  }

  /// <summary>
  /// A pre-shared key in the ServerHello moves the handshake to ServerFinished. Otherwise the next
  /// expected message is ServerCertificate.
  /// </summary>
  private IHandshakeMessage CreateNextState(ServerHelloMessage serverHello) => this.HandshakeConnectionStateFactory.Create(this, HasPreSharedKey(serverHello) ? HandshakeMessageType.ServerFinished : HandshakeMessageType.ServerCertificate, this.ProtocolSettings);

  private static bool HasPreSharedKey(ServerHelloMessage serverHello) => serverHello.ContainsPreSharedKeyExtension;
}
