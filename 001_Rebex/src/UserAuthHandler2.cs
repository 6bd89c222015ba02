/*
 * Answers the authentication exchange for one user and one requested service, and grants nothing
 * unless the service is "ssh-connection". At construction it raises the server's connecting
 * callback once to learn the permitted methods, narrows them by the session host's capabilities,
 * and caches the list. Each later method or key attempt raises the authenticating callback. A
 * returned credential becomes an AuthAttempt token, while a failed attempt may offer the other
 * method family as a follow-up.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Rebex;
using Rebex.Net;

internal class UserAuthHandler2 : IAuthHandler
{
    private readonly SshServer _credentialsDataSource;
    private readonly SubsystemBase _settings;
    private readonly ClientSession _sshTransport;
    private readonly EndPoint _remoteEndpoint;
    private readonly string _serviceName;
    private readonly string _userName;
    private readonly bool _isSshConnectionService;
    private readonly string[] _availableAuthMethods;
    private readonly ServerUser _fallbackCredential;
    /// <summary>
    /// Once an attempt has offered a follow-up method, this flag stays true and seeds the terminate
    /// flag passed to later callbacks.
    /// </summary>
    private bool _afterCallback;

    private const string mnone = "none";
    private const string mpassword = "password";
    private const string mkeyboard = "keyboard-interactive";
    private const string mpublickey = "publickey";

    public UserAuthHandler2(SshServer ap, SubsystemBase settings, ClientSession transport, EndPoint remoteEndPoint, string serviceName, string username)
    {
        _credentialsDataSource = ap;
        _serviceName = serviceName;
        _sshTransport = transport;
        _remoteEndpoint = remoteEndPoint;
        _userName = username;
        _settings = settings;
        // The helper reads the field, not the argument, so it must follow the _serviceName
        // assignment. It must also precede the method-list call, which returns an empty list
        // unless this flag is set.
        _isSshConnectionService = IsSshConnectionService(_serviceName);
        _availableAuthMethods = canIGetPasswordOrPublicKeyAvailability(out _fallbackCredential);
    }

    private bool IsSshConnectionService(string serviceName)
    {
        return (_serviceName == "ssh-connection");
    }

    private string[] canIGetPasswordOrPublicKeyAvailability(out ServerUser firstPublicKey)
    {
        ServerUser cred = firstPublicKey = null;
        if (!_isSshConnectionService)
            return new string[0];

        // The credential output is kept only in the none case below.
        AuthenticationMethods methods = _credentialsDataSource.RaiseConnecting(_sshTransport, _userName, out cred);
        AuthCapabilities detials;
        {
            // Every capability is allowed unless the settings object is a ServerSessionHost, whose
            // options then restrict the methods.
            detials = AuthCapabilities.Any;
            var sessionHost = (object)_settings as ServerSessionHost;
            if (sessionHost != null)
                detials = sessionHost.ServerOptions.AllowedMethods;
        }

        // The none flag overrides all other flags; it is the only case that keeps the credential
        // for Authenticate.
        if ((methods & AuthenticationMethods.NoneAuthentication) == AuthenticationMethods.NoneAuthentication)
        {
            firstPublicKey = cred;
            return new string[] {
                mnone,
            };
        }

        // Password permission can yield both password and keyboard-interactive, each gated by its
        // capability, while publickey needs both its permission and its capability. For example,
        // password and public key permitted with only the password capability gives ["password"].
        List<string> methodsList = new List<string>();
        {
            if ((methods & AuthenticationMethods.PasswordAuthentication) == AuthenticationMethods.PasswordAuthentication)
            {
                if ((detials & AuthCapabilities.Password) != 0)
                    methodsList.Add(mpassword);
                if ((detials & AuthCapabilities.Interactive) != 0)
                    methodsList.Add(mkeyboard);
            }
            if ((methods & AuthenticationMethods.PublicKey) == AuthenticationMethods.PublicKey
                && (detials & AuthCapabilities.PublicKey) != 0)
                methodsList.Add(mpublickey);
        }

        return methodsList.ToArray();
    }

    bool IAuthHandler.SupportsService() => _isSshConnectionService;
    string[] IAuthHandler.GetAuthenticationMethods() => _availableAuthMethods;

    AuthToken IAuthHandler.Authenticate()
    {
        if (!_isSshConnectionService)
            return null;
        // Only the none case stores a fallback credential, so for any other method list this
        // returns null.
        ServerUser fallback = _fallbackCredential;
        if (fallback != null)
            return new AuthAttempt(_settings, _sshTransport, fallback);

        return null;
    }

    IAuthPrompt IAuthHandler.GetKeyboardInteractivePrompt()
    {
        return null;
    }

    bool IAuthHandler.ChangePassword(string authMethod, string partialSuccessResult)
    {
        return false;
    }

    AuthenticationOptions IAuthHandler.Authenticate(string authMethod)
    {
        if (!_isSshConnectionService)
            return null;

        // The callback may switch this flag on to ask for a follow-up method; the flag starts from
        // the state left by earlier attempts.
        bool terminateAfterCalback = _afterCallback;

        var cred = _credentialsDataSource.RaiseAuthenticating(_sshTransport, _userName, authMethod, null, ref terminateAfterCalback);

        if (cred != null)
            return new AuthenticationOptions(new AuthAttempt(_settings, _sshTransport, cred));

        if (!terminateAfterCalback)
            return null;

        // A follow-up is offered only when publickey is in the cached list; otherwise the attempt
        // fails.
        if (Array.IndexOf(_availableAuthMethods, mpublickey) < 0)
            return null;

        _afterCallback = true;
        return new AuthenticationOptions(new string[] { mpublickey });
    }

    bool IAuthHandler.IsKeyAccepted(SshPublicKey key)
    {
        if (!_isSshConnectionService)
            return false;
        // Any key is accepted here for ssh-connection; whether it yields a credential is decided
        // by the key overload of Authenticate.
        return true;
    }

    AuthenticationOptions IAuthHandler.Authenticate(SshPublicKey key)
    {
        if (!_isSshConnectionService)
            return null;

        List<string> list = null;

        bool terminateAfterCalback = _afterCallback;

        var cred = _credentialsDataSource.RaiseAuthenticating(_sshTransport, _userName, null, key, ref terminateAfterCalback);

        if (cred != null)
            return new AuthenticationOptions(new AuthAttempt(_settings, _sshTransport, cred));

        if (!terminateAfterCalback)
            return null;

        // After a failed key attempt, the follow-up offers password then keyboard-interactive,
        // keeping only those in the cached list. It fails when neither is there.
        if (Array.IndexOf(_availableAuthMethods, mpassword) >= 0)
        {
            list = new List<string>();
            list.Add(mpassword);
        }
        if (Array.IndexOf(_availableAuthMethods, mkeyboard) >= 0)
        {
            if (list == null) list = new List<string>();
            list.Add(mkeyboard);
        }

        if (list == null || list.Count == 0)
            return null;

        _afterCallback = true;
        return new AuthenticationOptions(list.ToArray());
    }

    #region AuthAttempt

    /// <summary>
    /// Binds a credential to its session and settings, forwards channel requests to the settings
    /// object with that credential, and hands the credential back as provider state.
    /// </summary>
    internal class AuthAttempt : AuthToken
    {
        private readonly SubsystemBase _settings;
        private readonly ClientSession _sshTransport;
        private readonly ServerUser _sshCredential;

        public AuthAttempt(SubsystemBase settings, ClientSession transport, ServerUser cred)
        {
            _settings = settings;
            _sshTransport = transport;
            _sshCredential = cred;
        }

        Subsystem AuthToken.OpenStream(string algorithm, string sessionIdentifier, out string result)
        {
            return _settings.OpenChannel(_sshCredential, _sshTransport, algorithm, out result);
        }

        bool AuthToken.Listen(string algorithm, int signatureIndex, Action<Subsystem> callback)
        {
            return _settings.TryOpenChannel(_sshCredential, _sshTransport, algorithm, signatureIndex, callback);
        }

        object AuthToken.GetProviderState()
        {
            return _sshCredential;
        }
    }

    #endregion
}
