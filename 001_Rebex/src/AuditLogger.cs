/*
 * Writes an audit trail of server activity to Serilog. The constructor attaches five handlers to
 * FileServer events. Each handler reduces its event arguments to a session id, user name, remote
 * IP, event label and extra arguments, then passes them to the shared LogEvent method. Dispose
 * detaches the same five handlers.
 */
using System;
using System.Net;
using Serilog;

public class AuditLogger : IDisposable
{
    public const string RedactedPlaceholder = "#####";

    private readonly FileServer _server;
    private readonly ILogger _auditLogger;

    public AuditLogger(FileServer server)
    {
        if (server == null)
        {
            throw new ArgumentNullException("server");
        }
        _server = server;

        // Each subscription here is matched by a removal in Dispose. Without that, the server
        // keeps this instance reachable and entries keep being written after disposal.
        _server.SessionStarted += OnDownload;
        _server.SessionEnded += OnUpload;
        _server.Authorizing += OnFileOperation;
        _server.Authenticating += OnLogin;
        _server.SessionDisconnected += OnLogout;
        _auditLogger = Log.ForContext("AuditLog", null);
    }

    private void OnLogout(object eo, ConnectEventArgs ep)
    {
        LogEvent(ep.Connection, "logout");
    }
    
    private void OnLogin(object eq, CredentialEventArgs er)
    {
        // Login arguments carry the session id, user name and address directly rather than a
        // session object, so this handler calls the four-field overload.
        LogEvent(er.Connection.SessionId, er.Username, er.RemoteAddress, "login");
    }
    
    private void OnFileOperation(object es, FileOperationEventArgs et)
    {
        LogEvent(et.Connection, "access", et.TargetPath, et.Operation.ToString());
    }

    private void OnUpload(object eu, FileTransferEventArgs ev)
    {
        LogEvent(ev.Connection, "upload", ev.TargetPath, ev.ByteCount);
    }

    private void OnDownload(object ew, FileTransferEventArgs ex)
    {
        LogEvent(ex.Connection, "download", ex.TargetPath, ex.ByteCount);
    }
    
    /// <summary>
    /// Takes the identity fields from the session and forwards them, so both entry points produce
    /// identically shaped entries.
    /// </summary>
    private void LogEvent(ClientSession session, string eventType, params object[] args)
    {
        LogEvent(session.SessionId, session.UserName, session.RemoteAddress, eventType, args);
    }

    private void LogEvent(int sessionId, string eventUsername, IPAddress eventSession, string eventType, params object[] args)
    {
        // The ":l" format writes the IP address as a literal without quotes. The whole args array
        // is logged as the single Args property.
        _auditLogger.Information("Session {Session} user {User} IP [{IPAddress:l}] performing {Event}: {Args}", sessionId, eventUsername, eventSession, eventType, args);
    }

    public void Dispose()
    {
        _server.SessionStarted -= OnDownload;
        _server.SessionEnded -= OnUpload;
        _server.Authorizing -= OnFileOperation;
        _server.Authenticating -= OnLogin;
        _server.SessionDisconnected -= OnLogout;
    }
}
