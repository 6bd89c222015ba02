/// <summary>
/// Runs the server side of SSH user authentication for one connection, taking each user-auth
/// request or keyboard-interactive info response and answering with failure, success,
/// public-key-OK, banner or info-request packets through the channel. ProcessAuthRequest picks the
/// handler for the user and service, sends any banner once, then routes by method name to the
/// password, public-key, keyboard-interactive or "none" paths. Those paths share remainingMethods,
/// remainingAttempts and prompt, and each success path stores authToken and returns false.
/// CreateState can only be called after that, because it needs authToken to create the service.
/// Failures that count against the attempt budget go through RegisterFailedAttempt, which ends the
/// session once the budget runs out.
/// </summary>
internal class UserAuthHandler : AuthHandlerBase
{
    private const string AuthNone = "none";
    private const string AuthPassword = "password";
    private const string AuthKeyboardInteractive = "keyboard-interactive";
    private const string AuthPublicKey = "publickey";

    private readonly DirectTcpipChannel channel;
    private readonly ConnectionProvider connectionProvider;
    private readonly AuthRequestBuilder requestBuilder;
    
    /// <summary>
    /// Created by the connection provider for the current user and service pair, and replaced
    /// whenever either of them changes.
    /// </summary>
    private IAuthHandler authHandler;
    
    private string userName;
    private string serviceName;
    /// <summary>
    /// Methods still offered in failure replies; a method is removed after it succeeds, so it is
    /// not offered again as an extra step.
    /// </summary>
    private System.Collections.Generic.List<string> remainingMethods;

    /// <summary>
    /// Set only on full success; CreateState refuses to run while it is null.
    /// </summary>
    private AuthToken authToken;
    /// <summary>
    /// Non-null only while a keyboard-interactive exchange is active; info responses that arrive
    /// when it is null are rejected as protocol errors.
    /// </summary>
    private IAuthPrompt prompt;

    /// <summary>
    /// Each counted failure decrements this, and reaching zero disconnects the client.
    /// </summary>
    private int remainingAttempts;
    private bool bannerSent;
    private string banner;

    /// <summary>
    /// Removes carriage returns and surrounding whitespace, then ends the text with one newline;
    /// for example "Welcome\r\n" becomes "Welcome\n", while null or "  \r\n" clears the banner so
    /// none is sent.
    /// </summary>
    public void SetBanner(string text)
    {
        if (text != null)
        {
            text = text.Replace("\r", "").Trim();
        }
        
        if (string.IsNullOrEmpty(text))
        {
            banner = null;
        }
        else
        {
            banner = text + "\n";
        }
    }

    /// <summary>
    /// Throws a disconnecting exception unless a success path has stored authToken, then passes the
    /// token to the channel to create the requested service.
    /// </summary>
    public override KeyExchangeMethod CreateState()
    {
        if (authToken == null)
            throw new SshException(
                true, DisconnectReason.NoMoreAuthMethodsAvailable, "Not authenticated yet.");

        return channel.CreateService(serviceName, authToken);
    }

    public override string MethodName => userName;

    public UserAuthHandler(DirectTcpipChannel channel, ConnectionProvider connectionProvider, AuthRequestBuilder requestBuilder)
    {
        this.channel = channel;
        this.connectionProvider = connectionProvider;
        this.requestBuilder = requestBuilder;

        remainingAttempts = channel.ChannelId;
        if (remainingAttempts <= 0)
        {
            remainingAttempts = 32767;
        }
    }

    /// <summary>
    /// Returns true while authentication goes on and false once a success packet has been sent; any
    /// other packet type ends the session with a protocol error.
    /// </summary>
    public override bool HandlePacket(
        Rebex.Net.Protocols.Ssh.Packets.SshPacketType packetType, 
        BigEndianWriter packet)
    {
        switch (packetType)
        {
            case Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_USERAUTH_REQUEST:
                UserAuthRequest request = new UserAuthRequest(packet);
                return ProcessAuthRequest(request);
            case Rebex.Net.Protocols.Ssh.Packets.SshPacketType
                .SSH_MSG_USERAUTH_INFO_RESPONSE:
                if (prompt != null)
                {
                    var response = new KeyboardInteractiveInfoResponse(packet);
                    return ProcessInfoResponse(response);
                }

                // An info response with no active prompt falls through to the protocol error
                // below.
                break;
        }

        throw new SshException(
            true, DisconnectReason.ProtocolError, "Unexpected packet.");
    }

    /// <summary>
    /// Returns true to keep waiting for client packets and false only after UserAuthSuccess has
    /// been sent.
    /// </summary>
    private bool ProcessAuthRequest(UserAuthRequest request)
    {
        System.Net.EndPoint remoteEndPoint = channel.Transport.RemoteEndPoint;

        // If the client switches user or service, a new handler and method list are built and any
        // active prompt is reset. Repeated requests for the same pair keep the trimmed method
        // list.
        if (userName != request.UserName || serviceName != request.ServiceName)
        {
            authHandler = connectionProvider.CreateAuthHandler(
                channel, remoteEndPoint, request.ServiceName, request.UserName);
            if (authHandler == null)
                throw new SshException(
                    true, DisconnectReason.NoMoreAuthMethodsAvailable, 
                    "Authentication is not possible.");

            userName = request.UserName;
            serviceName = request.ServiceName;

            if (prompt != null)
            {
                prompt.Reset();
                prompt = null;
            }

            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Starting authentication as '{0}' for '{1}'.", userName, serviceName);

            remainingMethods = new System.Collections.Generic.List<string>(
                authHandler.GetAuthenticationMethods());
        }

        if (!authHandler.SupportsService())
            throw new SshException(
                true, DisconnectReason.ServiceNotAvailable, "Unsupported service.");

        // The banner goes out at most once, before the reply to the first request, whether or not
        // one was configured.
        if (!bannerSent)
        {
            if (banner != null)
            {
                var bannerPacket = new UserAuthBanner(banner);
                channel.SendPacket(bannerPacket, null);
            }

            bannerSent = true;
        }

        // A method that is not offered becomes "", so it matches none of the branches below and
        // gets a plain failure that costs no attempt.
        string methodName = request.MethodName;
        if (methodName != null && !remainingMethods.Contains(methodName))
        {
            methodName = "";
        }

        if (methodName == AuthPassword)
        {
            return AuthenticateByPassword(request);
        }

        if (methodName == AuthKeyboardInteractive)
        {
            prompt = authHandler.GetKeyboardInteractivePrompt();
            if (prompt == null)
            {
                prompt = new UserAuthHandler.KeyboardInteractiveHandler(authHandler, serviceName, userName);
            }

            SendInfoRequest();
            return true;
        }

        if (methodName == AuthPublicKey)
        {
            return AuthenticateByPublicKey(request);
        }

        // Sends success at once if the handler authenticates with no credentials; otherwise the
        // client gets the method list without an attempt being counted.
        if (methodName == AuthNone)
        {
            authToken = authHandler.Authenticate();
            if (authToken == null)
            {
                SendFailure();
                return true;
            }

            channel.SendPacket(new UserAuthSuccess(), null);
            return false;
        }

        // A request with no method name is counted as a failed attempt.
        if (methodName == null)
        {
            RegisterFailedAttempt();
            return true;
        }

        SendFailure();
        return true;
    }

    /// <summary>
    /// When the request also carries a new password, the old password must pass ChangePassword
    /// first, and then the new one is used to authenticate.
    /// </summary>
    private bool AuthenticateByPassword(UserAuthRequest request)
    {
        string password = request.Password;

        if (request.NewPassword != null)
        {
            string newPassword = request.NewPassword;
            if (!authHandler.ChangePassword(password, newPassword))
            {
                RegisterFailedAttempt();
                return true;
            }

            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Password changed for '{0}'.", userName);
            password = newPassword;
        }

        AuthenticationOptions options = authHandler.Authenticate(password);
        if (options == null)
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Invalid password for '{0}'.", userName);
            RegisterFailedAttempt();
            return true;
        }

        // On partial success the failure packet sets the partial flag and lists the handler's
        // extra methods, while remainingMethods only loses "password".
        remainingMethods.Remove(AuthPassword);

        if (options.UseAdditionalMethods)
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Partially authenticated '{0}'.", 
                userName);
            channel.SendPacket(
                new UserAuthFailure(true, options.AdditionalAuthenticationMethods), null);
            return true;
        }

        authToken = options.Provider;
        channel.SendPacket(new UserAuthSuccess(), null);
        return false;
    }

    /// <summary>
    /// Follows the two-step public-key flow: a request without a signature only asks whether the
    /// key is acceptable and gets a PK-OK reply, and a signed request is verified and then
    /// authenticated.
    /// </summary>
    private bool AuthenticateByPublicKey(UserAuthRequest request)
    {
        Rebex.Net.SshHostKeyAlgorithm algorithm = 
            Rebex.Net.SshPublicKey.ParseAlgorithm(request.PublicKeyAlgorithm);

        bool supported;
        // RSA, DSS and certificate keys are always accepted here; Ed25519 and the NIST ECDSA
        // curves depend on what the crypto provider reports it supports.
        switch (algorithm)
        {
            case Rebex.Net.SshHostKeyAlgorithm.RSA:
            case Rebex.Net.SshHostKeyAlgorithm.DSS:
            case Rebex.Net.SshHostKeyAlgorithm.Certificate:
                supported = true;
                break;
            case Rebex.Net.SshHostKeyAlgorithm.ED25519:
                supported = CryptoProvider.IsAlgorithmSupported(
                    Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.EdDsa, 
                    "1.3.101.112", 0);
                break;
            case Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP256:
                supported = CryptoProvider.IsAlgorithmSupported(
                    Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, 
                    "1.2.840.10045.3.1.7", 0);
                break;
            case Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP384:
                supported = CryptoProvider.IsAlgorithmSupported(
                    Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, 
                    "1.3.132.0.34", 0);
                break;
            case Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP521:
                supported = CryptoProvider.IsAlgorithmSupported(
                    Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, 
                    "1.3.132.0.35", 0);
                break;
            default:
                supported = false;
                break;
        }

        // An unsupported algorithm gets a plain failure and costs no attempt.
        if (!supported)
        {
            SendFailure();
            return true;
        }

        byte[] keyData = request.PublicKey;
        Rebex.Net.SshPublicKey publicKey;

        // For certificates, the certificate's key algorithm must match the one implied by the SSH
        // algorithm name; for plain keys, the parsed key must match the requested algorithm. A
        // mismatch disconnects the client.
        if (algorithm == Rebex.Net.SshHostKeyAlgorithm.Certificate)
        {
            var certificate = new Rebex.Security.Certificates.Certificate(keyData);
            publicKey = new Rebex.Net.SshPublicKey(certificate);
            if (certificate.KeyAlgorithm != GetCertificateKeyAlgorithm(request.PublicKeyAlgorithm))
            {
                throw new SshException(
                    true, DisconnectReason.ProtocolError, 
                    "Unexpected key algorithm.");
            }
        }
        else
        {
            publicKey = new Rebex.Net.SshPublicKey(keyData);
            if (publicKey.KeyAlgorithm != algorithm)
            {
                throw new SshException(
                    true, DisconnectReason.ProtocolError, 
                    "Unexpected key algorithm.");
            }
        }

        byte[] signature = request.Signature;

        // Probing an unaccepted key without a signature costs nothing, but presenting a signature
        // for such a key counts as a failed attempt.
        if (!authHandler.IsKeyAccepted(publicKey))
        {
            if (signature != null)
            {
                RegisterFailedAttempt();
                return true;
            }

            SendFailure();
            return true;
        }

        if (signature == null)
        {
            channel.SendPacket(new UserAuthPkOk(request.PublicKeyAlgorithm, keyData), null);
            return true;
        }

        // Builds the signed data from the session identifier followed by the request fields in
        // this fixed order. Any change to the order or encoding would break verification of every
        // client signature.
        var writer = new BigEndianWriter();
        writer.WriteBinary(channel.SessionIdentifier);
        writer.WriteByte(50);
        writer.WriteString(userName);
        writer.WriteString(serviceName);
        writer.WriteString(request.MethodName);
        writer.WriteBoolean(true);
        writer.WriteString(request.PublicKeyAlgorithm);
        writer.WriteBinary(keyData);
        byte[] signedData = writer.ToArray();

        // The algorithm name is passed through, so the verification scheme follows the name the
        // client used.
        if (!publicKey.VerifySignature(signedData, signature, request.PublicKeyAlgorithm))
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Invalid signature of '{0}'.", userName);
            RegisterFailedAttempt();
            return true;
        }

        AuthenticationOptions options = authHandler.Authenticate(publicKey);
        if (options == null)
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Unable to authenticate '{0}' using a private key.", 
                userName);
            RegisterFailedAttempt();
            return true;
        }

        // As on the password path, a partial success sends the extra methods with the partial flag
        // and does not set authToken.
        remainingMethods.Remove(AuthPublicKey);

        if (options.UseAdditionalMethods)
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Partially authenticated '{0}'.", 
                userName);
            channel.SendPacket(
                new UserAuthFailure(true, options.AdditionalAuthenticationMethods), null);
            return true;
        }

        authToken = options.Provider;
        channel.SendPacket(new UserAuthSuccess(), null);
        return false;
    }

    /// <summary>
    /// Maps an x509v3 SSH algorithm name to a certificate key algorithm; unknown names give
    /// Unsupported, which then fails the match in AuthenticateByPublicKey.
    /// </summary>
    private Rebex.Security.Certificates.KeyAlgorithm GetCertificateKeyAlgorithm(string algorithmName)
    {
        if (algorithmName == "x509v3-sign-dss")
        {
            return Rebex.Security.Certificates.KeyAlgorithm.DSA;
        }

        if (algorithmName == "x509v3-sign-rsa" 
            || algorithmName == "x509v3-sign-rsa-sha256@ssh.com")
        {
            return Rebex.Security.Certificates.KeyAlgorithm.RSA;
        }

        return Rebex.Security.Certificates.KeyAlgorithm.Unsupported;
    }

    /// <summary>
    /// Sends a non-partial failure that lists the methods still offered.
    /// </summary>
    private void SendFailure()
    {
        channel.SendPacket(
            new UserAuthFailure(false, remainingMethods.ToArray()), null);
    }

    /// <summary>
    /// With a budget of 3, the first two counted failures send ordinary failure replies and the
    /// third throws a disconnecting exception instead of replying.
    /// </summary>
    private void RegisterFailedAttempt()
    {
        remainingAttempts = remainingAttempts - 1;
        if (remainingAttempts <= 0)
            throw new SshException(
                true, true, DisconnectReason.NoMoreAuthMethodsAvailable, 
                "Too many authentication attempts.");

        SendFailure();
    }

    /// <summary>
    /// A rejected response costs an attempt. An accepted response with no result yet means the
    /// prompt wants another round, so a new info request is sent.
    /// </summary>
    private bool ProcessInfoResponse(KeyboardInteractiveInfoResponse response)
    {
        bool accepted = prompt.ProcessResponses(response.Responses);

        if (!accepted)
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, "Response from '{0}' not accepted.", 
                userName);
            RegisterFailedAttempt();
            return true;
        }

        AuthenticationOptions options = prompt.GetResult();
        if (options == null)
        {
            SendInfoRequest();
            return true;
        }

        remainingMethods.Remove(AuthKeyboardInteractive);

        if (options.UseAdditionalMethods)
        {
            channel.LogFormat(
                Rebex.LogLevel.Debug, 
                "Partially authenticated '{0}'.", 
                userName);
            channel.SendPacket(
                new UserAuthFailure(true, options.AdditionalAuthenticationMethods), null);
            return true;
        }

        authToken = options.Provider;
        channel.SendPacket(new UserAuthSuccess(), null);
        return false;
    }

    /// <summary>
    /// Asks the current prompt for its next round of questions and sends them as one info request.
    /// </summary>
    private void SendInfoRequest()
    {
        string name;
        string instruction;
        string[] prompts;
        bool[] echo;
        prompt.GetPrompt(out name, out instruction, out prompts, out echo);
        channel.SendPacket(
            new KeyboardInteractiveInfoRequest(name, instruction, prompts, echo), null);
    }

    /// <summary>
    /// Default keyboard-interactive prompt used when the handler has none: it asks once for a
    /// password and authenticates it through the handler's password check.
    /// </summary>
    private class KeyboardInteractiveHandler : IAuthPrompt
    {
        private readonly IAuthHandler authHandler;
        private readonly string serviceName;
        private readonly string userName;

        private bool promptSent;
        private AuthenticationOptions result;

        public KeyboardInteractiveHandler(IAuthHandler authHandler, string serviceName, string userName)
        {
            this.authHandler = authHandler;
            this.serviceName = serviceName;
            this.userName = userName;
        }

        /// <summary>
        /// Only the first call yields a question; later calls return all nulls.
        /// </summary>
        void IAuthPrompt.GetPrompt(
            out string name, 
            out string instruction, 
            out string[] prompts, 
            out bool[] echo)
        {
            if (promptSent)
            {
                name = null;
                instruction = null;
                prompts = null;
                echo = null;
                return;
            }

            promptSent = true;
            name = "";
            instruction = "";
            prompts = new string[] { "Password: " };
            // A new bool array holds false, so the typed password is not echoed.
            echo = new bool[1];
        }

        AuthenticationOptions IAuthPrompt.GetResult() => result;

        /// <summary>
        /// Accepts exactly one answer and only while no result is held, and reports whether the
        /// handler accepted the password.
        /// </summary>
        bool IAuthPrompt.ProcessResponses(string[] responses)
        {
            if (responses.Length != 1)
            {
                return false;
            }

            if (result != null)
            {
                return false;
            }

            string password = responses[0];
            result = authHandler.Authenticate(password);
            return result != null;
        }

        /// <summary>
        /// Clears only the stored result; promptSent is left set.
        /// </summary>
        void IAuthPrompt.Reset()
        {
            result = null;
        }
    }
}
