using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;

using Castle.MicroKernel;
using Castle.Windsor;

using DasMulli.Win32.ServiceUtils;

using LiteDB;

using Microsoft.Win32;

using Rebex.Net;

using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

using Serilog;
using Serilog.Events;

/// <summary>
/// Runs a command's entry point on the client's channel, writes any failure to the output and
/// always ends with Exit, so the client gets an exit code even when the entry point throws.
/// </summary>
class ProcessRunner : CommandBase
{
  private readonly IAuthRequest request;
  private readonly string name;
  private readonly string[] arguments;
  private readonly ILogger2 logger;
  private readonly string contextId;
  private readonly IFileSystem fileSystem;

  private string error;
  private int exitCode;
  private VirtualFileContext context;
  private Func<string[], VirtualFileContext, int> entryPoint;

  public ProcessRunner(IAuthRequest request, string name, string[] arguments,
      Func<string[], VirtualFileContext, int> entryPoint) : base(request)
  {
    this.request = request;
    fileSystem = request.FileSystem;
    logger = request.Logger;
    this.name = name;
    this.arguments = arguments;
    contextId = request.ContextId;
    // The context is built once here, so every Execute call on this instance shares the same
    // VirtualFileContext.
    context = new VirtualFileContext(this, logger, request.Settings, contextId);
    this.entryPoint = entryPoint;
  }

  protected override void Execute()
  {
    try
    {
      exitCode = entryPoint(arguments, context);
    }
    catch (Exception e)
    {
      // Trailing spaces, newlines and periods are trimmed so the message does not end in ".:" or a
      // blank line once it is wrapped. For example, "Not found.\n" becomes "error in `ls': Not
      // found".
      error = $"error in `{name}': {e.Message.TrimEnd(' ', '\n', '.')}";
      exitCode = 127;
    }

    // Error is only set in the catch block, so this branch runs only after an exception. The
    // exitCode check keeps a failure from ever reporting 0.
    if (error != null)
    {
      // The name shows up twice in the line, once here and once inside the error text.
      this.WriteLine("{0}: {1}", name, error);
      if (exitCode == 0)
        exitCode = 127;
    }
    Exit(exitCode);
    return;
  }

  public Stream StandardOutput => OutputStream;
  public Stream StandardError => ErrorStream;
  public Stream StandardInput => InputStream;
}

/// <summary>
/// Represents the information associated with a request event that occurs when
/// primary server action is performed.
/// </summary>
public abstract class SessionEventArgs : EventArgs
{
  private readonly ClientSession connection;
  private readonly string username;
  private readonly EndPoint remoteEndPoint;
  private readonly string target;
  private readonly ServerUserCollection users;

  /// <summary>
  /// Returns context of the requesting client.
  /// </summary>
  /// <value>
  /// A read-only value that represents the client that triggered the request
  /// event.
  /// </value>
  public ClientSession Connection { get => connection; }

  /// <summary>
  /// Returns the name of the user the client is trying to authenticate as.
  /// </summary>
  /// <value>
  /// A read-only string that holds the username of the authenticating user.
  /// </value>
  public string Username { get => username; }

  /// <summary>
  /// Returns the client's network address.
  /// </summary>
  /// <value>
  /// A read-only value of type <see cref="System.Net.EndPoint"/> that holds
  /// the network endpoint of the client the request originated from.
  /// </value>
  public EndPoint RemoteEndPoint { get => remoteEndPoint; }

  /// <summary>
  /// Provides access to the client's IP address as an
  /// <see cref="System.Net.IPAddress"/> object.
  /// </summary>
  /// <remarks>
  /// Use <see cref="RemoteEndPoint"/> instead to get the IP address together with the
  /// port number as an <see cref="System.Net.IPEndPoint"/> object.
  /// </remarks>
  /// <value>
  /// A read-only property that holds the network address of the client the
  /// request originated from or <c>null</c> if the client is not connected
  /// through an IP socket.
  /// </value>
  public IPAddress RemoteAddress
  {
    // Null for any endpoint that is not IP. ConnectEventArgs and RemoteEndPointEventArgs return
    // IPAddress.None in the same case, so callers must handle both.
    get => (RemoteEndPoint is IPEndPoint src) ? src.Address : null;
  }

  /// <summary>
  /// Returns the session key of the requesting client.
  /// </summary>
  /// <value>
  /// A read-only string that holds the session key.
  /// </value>
  public string Target { get => target; }

  /// <summary>
  /// Returns the user collection of the server that reported the event.
  /// </summary>
  /// <value>
  /// A read-only object being an instance of <see cref="ServerUserCollection"/>.
  /// </value>
  public ServerUserCollection AuthInfo { get => users; }

  internal SessionEventArgs(string username, ClientSession connection, ServerUserCollection users)
  {
    this.username = username;
    this.connection = connection;
    // The endpoint and session key are read once here and keep those values even if the connection
    // changes later. A null connection throws NullReferenceException.
    remoteEndPoint = connection.RemoteEndPoint;
    target = connection.SessionKey;
    this.users = users;
  }
}

/// <summary>
/// Provides data for the authentication event.
/// </summary>
public class AuthenticationEventArgs : SessionEventArgs
{
  private AuthenticationMethods allowedMethods;
  private AuthenticationMethods currentMethods;
  private ServerUser response;
  private object state;

  internal ServerUser Response { get => response; private set => response = value; }
  internal object State { get => state; private set => state = value; }

  /// <summary>
  /// Returns supported authentication methods.
  /// </summary>
  /// <remarks>
  /// This returns exactly the set of methods passed to
  /// <see cref="AuthenticationEventArgs"/> when this instance was created.
  /// </remarks>
  /// <value>
  /// A read-only value that represents set of authentication methods that the
  /// user can use to authenticate.
  /// </value>
  public AuthenticationMethods AllowedMethods { get => allowedMethods; }

  /// <summary>
  /// Returns the authentication methods allowed for the user.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This value is used to tell the client which authentication methods it
  /// can use with a given user.
  /// </para>
  /// <para>
  /// Returning <see cref="AuthenticationMethods.Failed"/> denies the client
  /// to authenticate with any methods, so it will not be able to
  /// authenticate by any means.
  /// </para>
  /// </remarks>
  /// <value>
  /// A read-only value that represents set of authentication methods that the
  /// user can use to authenticate.
  /// </value>
  public AuthenticationMethods CurrentMethods { get => currentMethods; }

  /// <summary>
  /// Disallows all authentication methods for the client.
  /// </summary>
  public void ResetMethods() => currentMethods = AuthenticationMethods.Failed;

  /// <summary>
  /// Allows the client to authenticate only with methods specified.
  /// </summary>
  /// <param name="methods">
  /// Authentication methods that the client can use for authentication.
  /// </param>
  public void RestrictTo(AuthenticationMethods methods) => currentMethods = allowedMethods & methods;

  /// <summary>
  /// Allows the client to authenticate only with methods specified while
  /// setting the reason why other methods are not allowed.
  /// </summary>
  /// <param name="methods">
  /// Authentication methods that the client can use for authentication.
  /// </param>
  /// <param name="comment">
  /// Reason why other authentication methods are not allowed.
  /// </param>
  public void RestrictTo(AuthenticationMethods methods, object comment)
  {
    RestrictTo(methods);
    State = comment;
  }

  /// <summary>
  /// Allows the client to authenticate only with methods specified.
  /// </summary>
  /// <param name="methods">
  /// Authentication methods that the client can use for authentication.
  /// </param>
  public void RestrictTo(params AuthenticationMethods[] methods)
  {
    if (methods == null) throw new ArgumentNullException("methods");

    // Starting from Failed means an empty array gives Failed, which refuses every method. This
    // assumes Failed is the empty flag value.
    AuthenticationMethods tmp = AuthenticationMethods.Failed;
    foreach (AuthenticationMethods m in methods)
      tmp |= m;
    RestrictTo(tmp);
  }

  /// <summary>
  /// Allows the client to authenticate only by public key as the
  /// specified <paramref name="user"/>.
  /// </summary>
  /// <param name="user">
  /// The user the client is authenticated as.
  /// </param>
  public void Complete(ServerUser user) => Complete(user, null);

  /// <summary>
  /// Allows the client to authenticate only by public key as the
  /// specified <paramref name="user"/>.
  /// </summary>
  /// <param name="user">
  /// The user the client is authenticated as.
  /// </param>
  /// <param name="comment">
  /// Reason why other authentication methods are not allowed.
  /// </param>
  public void Complete(ServerUser user, object comment)
  {
    // Replaces the whole method set with PublicKey and does not mask it with AllowedMethods,
    // unlike RestrictTo.
    currentMethods = AuthenticationMethods.PublicKey;
    Response = user;
    State = comment;
  }

  /// <summary>
  /// Starts with every method refused. A handler has to call RestrictTo or Complete, or the client
  /// cannot sign in.
  /// </summary>
  internal AuthenticationEventArgs(string username, ClientSession connection, ServerUserCollection users,
      AuthenticationMethods methods) : base(username, connection, users)
  {
    allowedMethods = methods;
    ResetMethods();
  }
}

/// <summary>
/// Provides data for the credential check event.
/// </summary>
public class CredentialEventArgs : SessionEventArgs
{
  private string password;
  private SshPublicKey publicKey;
  private ServerUser response;
  private object state;
  private bool isPartial;
  private bool isKeyAccepted;

  public string Password { get => password; private set => password = value; }
  public SshPublicKey PublicKey { get => publicKey; private set => publicKey = value; }
  internal ServerUser Response { get => response; private set => response = value; }
  internal object State { get => state; private set => state = value; }
  public bool IsPartial { get => isPartial; private set => isPartial = value; }
  internal bool IsKeyAccepted { get => isKeyAccepted; private set => isKeyAccepted = value; }

  /// <summary>
  /// Accepts the credentials and sets the user the client is
  /// authenticated as.
  /// </summary>
  /// <param name="user">
  /// The user the client is authenticated as.
  /// </param>
  public void SetResponse(ServerUser user)
  {
    // Accepting a user clears any earlier key acceptance, so only one of Response and
    // IsKeyAccepted is ever set by these methods.
    Response = user;
    State = null;
    IsKeyAccepted = false;
  }

  /// <summary>
  /// Accepts the credentials and sets the user the client is
  /// authenticated as.
  /// </summary>
  /// <param name="user">
  /// The user the client is authenticated as.
  /// </param>
  /// <param name="comment">
  /// Additional information attached to the response.
  /// </param>
  public void SetResponse(ServerUser user, object comment)
  {
    // The comment is set after the inner call, because SetResponse(user) clears State.
    SetResponse(user);
    State = comment;
  }

  /// <summary>
  /// Accepts the submitted public key.
  /// </summary>
  /// <exception cref="System.InvalidOperationException">
  /// The user has already supplied both the password and public key during
  /// this authentication session.
  /// </exception>
  public void SubmitPublicKey()
  {
    // A partial attempt already has both credentials, so accepting the key alone is refused.
    if (IsPartial)
      throw new InvalidOperationException("The user has already supplied " +
          "both the password and public key during this authentication " +
          "session.");
    // Accepting the key clears any user chosen before. SetResponse and SubmitPublicKey undo each
    // other, and the last call wins.
    Response = null;
    IsKeyAccepted = true;
    State = null;
  }

  /// <summary>
  /// Accepts the submitted public key.
  /// </summary>
  /// <exception cref="System.InvalidOperationException">
  /// The user has already supplied both the password and public key during
  /// this authentication session.
  /// </exception>
  /// <param name="comment">
  /// Additional information attached to the response.
  /// </param>
  public void SubmitPublicKey(object comment)
  {
    // State is set afterwards because SubmitPublicKey clears it.
    SubmitPublicKey();
    State = comment;
  }

  /// <summary>
  /// Clears the response and rejects the submitted public key.
  /// </summary>
  public void Reset()
  {
    Response = null;
    IsKeyAccepted = false;
    State = null;
  }

  internal CredentialEventArgs(string username, ClientSession connection, ServerUserCollection users, string password,
      SshPublicKey publicKey, bool isPartial) : base(username, connection, users)
  {
    Password = password;
    PublicKey = publicKey;
    IsPartial = isPartial;
  }
}

/// <summary>
/// Provides data for error events.
/// </summary>
public class FailureEventArgs : EventArgs
{
  private ClientSession connection;
  private int port;
  private Type serviceType;
  private Exception error;

  /// <summary>
  /// Returns the client that caused the exception.
  /// </summary>
  /// <value>
  /// An object of type <see cref="ClientSession"/>.
  /// </value>
  public ClientSession Connection { get => connection; private set => connection = value; }

  /// <summary>
  /// Returns the session ID of the client that caused the exception.
  /// </summary>
  /// <value>
  /// A number that holds the session ID of the client that caused the exception.
  /// </value>
  public int Port { get => port; private set => port = value; }

  /// <summary>
  /// Returns the exception class.
  /// </summary>
  /// <value>
  /// An object of type <see cref="System.Type"/> that represents the class
  /// of the exception.
  /// </value>
  public Type ServiceType { get => serviceType; private set => serviceType = value; }

  /// <summary>
  /// Returns the exception that occured within the server.
  /// </summary>
  /// <value>
  /// An object of type <see cref="System.Exception"/> describing the error
  /// that occured.
  /// </value>
  public Exception Error { get => error; private set => error = value; }

  /// <summary>
  /// Port is filled from SessionId and not from a network port. A null client throws
  /// NullReferenceException.
  /// </summary>
  internal FailureEventArgs(ClientSession client, Type eclass, Exception exc)
  {
    this.Connection = client;
    this.Port = client.SessionId;
    this.ServiceType = eclass;
    this.Error = exc;
  }
}

/// <summary>
/// Represents the information associated with a session event of a
/// client connection.
/// </summary>
public class ConnectEventArgs : EventArgs
{
  private readonly ClientSession connection;
  private readonly EndPoint remoteEndPoint;

  /// <summary>
  /// Returns the context of the client.
  /// </summary>
  /// <value>
  /// A read-only value that represents the client.
  /// </value>
  public ClientSession Connection { get => connection; }

  /// <summary>
  /// Returns client's authenticated identity.
  /// </summary>
  /// <value>
  /// A read-only value that holds the user this client was authenticated
  /// as, or <c>null</c> if there is no client.
  /// </value>
  public ServerUser Result { get => (connection != null) ? connection.User : null; }

  /// <summary>
  /// Provides access to the client's IP address as an
  /// <see cref="System.Net.IPAddress"/> object.
  /// </summary>
  /// <remarks>
  /// Use <see cref="RemoteEndPoint"/> instead to get the IP address together with the
  /// port number as an <see cref="System.Net.IPEndPoint"/> object.
  /// </remarks>
  /// <value>
  /// A read-only property that holds the network address of the client the
  /// request originated from or <see cref="IPAddress.None"/> if the client
  /// is not connected through an IP socket.
  /// </value>
  public IPAddress RemoteAddress
  {
    get => (RemoteEndPoint is IPEndPoint src) ? src.Address : IPAddress.None;
  }

  /// <summary>
  /// Returns the network address of the client the session is
  /// established from.
  /// </summary>
  /// <value>
  /// A read-only value of type <see cref="System.Net.EndPoint"/> that holds
  /// the network endpoint the client is connecting from.
  /// </value>
  public EndPoint RemoteEndPoint { get => remoteEndPoint; }

  internal ConnectEventArgs(ClientSession client)
  {
    this.remoteEndPoint = client.RemoteEndPoint;
    this.connection = client;
  }
}

/// <summary>
/// Represents the information associated with a server event that occurs
/// when a new client connects to server.
/// </summary>
public class RemoteEndPointEventArgs : EventArgs
{
  private readonly EndPoint remoteEndPoint;
  private bool isAllowed;

  /// <summary>
  /// Provides access to the client's IP address as an
  /// <see cref="System.Net.IPAddress"/> object.
  /// </summary>
  /// <remarks>
  /// Use <see cref="RemoteEndPoint"/> instead to get the IP address together with the
  /// port number as an <see cref="System.Net.IPEndPoint"/> object.
  /// </remarks>
  /// <value>
  /// A read-only property that holds the network address of the client the
  /// request originated from or <see cref="IPAddress.None"/> if the client
  /// is not connected through an IP socket.
  /// </value>
  public IPAddress RemoteAddress
  {
    get => (RemoteEndPoint is IPEndPoint src) ? src.Address : IPAddress.None;
  }

  /// <summary>
  /// Provides access to the client's network endpoint using which the client
  /// connected to the server.
  /// </summary>
  /// <value>
  /// A read-only value of type <see cref="System.Net.EndPoint"/> that holds
  /// the network endpoint the client is connecting from.
  /// </value>
  public EndPoint RemoteEndPoint { get => remoteEndPoint; }

  /// <summary>
  /// Gets or sets whether server should accept the client or not.
  /// </summary>
  /// <value>
  /// A boolean value that can be read or changed. Default's to <c>true</c>.
  /// </value>
  public bool IsAllowed { get => isAllowed; set => isAllowed = value; }

  internal RemoteEndPointEventArgs(EndPoint client)
  {
    remoteEndPoint = client;
    // A client is let in unless a handler sets IsAllowed to false.
    isAllowed = true;
  }
}

/// <summary>
/// Represents the information associated with a request event that occurs when
/// client tries to execute a process on server using the 'exec' request.
/// </summary>
public class CommandContext : EventArgs
{
  private ServerUser user;
  private string name;
  private string[] arguments;
  private Func<string[], VirtualFileContext, int> entryPoint;
  private ClientSession connection;
  private ConsoleWriter writer;
  private string title;
  private int exitCode;
  private bool hasOutput;

  public string Title { get => title; private set => title = value; }

  /// <summary>
  /// Returns the context of the client.
  /// </summary>
  /// <value>
  /// A read-only value that represents the client that caused the event.
  /// </value>
  public ClientSession Connection { get => connection; }

  /// <summary>
  /// Returns authenticated identity of the client.
  /// </summary>
  /// <value>
  /// A read-only value that holds the user this client was authenticated as.
  /// </value>
  public ServerUser Request { get => user; }

  /// <summary>
  /// Returns the name of the program that is being executed.
  /// </summary>
  /// <value>
  /// A read-only string that holds the name of the program the client is
  /// requesting to be executed.
  /// </value>
  public string Name { get => name; }

  /// <summary>
  /// Returns the arguments passed in this request.
  /// </summary>
  /// <value>
  /// A read-only string array containing arguments passed in this request.
  /// </value>
  public string[] Arguments { get => arguments; }

  /// <summary>
  /// Provides access to internal command event handling logic.
  /// </summary>
  /// <value>
  /// This value can be set to a method that handles the exec execution logic.
  /// </value>
  public Func<string[], VirtualFileContext, int> EntryPoint { get => entryPoint; set => entryPoint = value; }

  /// <summary>
  /// Handlers can set this freely. Nothing in this class reads it.
  /// </summary>
  public int ExitCode { get => exitCode; set => exitCode = value; }

  /// <summary>
  /// Set by every Write method, even when the message is empty.
  /// </summary>
  internal bool HasOutput { get => hasOutput; private set => hasOutput = value; }

  /// <summary>
  /// Writes the message to the output of this command.
  /// </summary>
  /// <param name="message">The message to write.</param>
  public void Write(object message)
  {
    this.HasOutput = true;
    writer.Write(message);
  }

  /// <summary>
  /// Writes the message followed by a line terminator to the output
  /// of this command.
  /// </summary>
  /// <param name="message">The message to write.</param>
  public void WriteLine(object message)
  {
    this.HasOutput = true;
    writer.WriteLine(message);
  }

  /// <summary>
  /// Writes the text representation of the specified objects to the
  /// output of this command using the specified format information.
  /// </summary>
  /// <param name="format">The formatting string.</param>
  /// <param name="arg">
  /// An <see cref="System.Object"/> array containing zero or more objects
  /// to write using <paramref name="format"/>.
  /// </param>
  public void Write(string format, params object[] arg)
  {
    this.HasOutput = true;
    writer.Write(format, arg);
  }

  /// <summary>
  /// Writes the text representation of the specified objects, followed by a
  /// line terminator, to the output of this command using the specified
  /// format information.
  /// </summary>
  /// <param name="format">The formatting string.</param>
  /// <param name="arg">
  /// An <see cref="System.Object"/> array containing zero or more objects
  /// to write using <paramref name="format"/>.
  /// </param>
  public void WriteLine(string format, params object[] arg)
  {
    this.HasOutput = true;
    writer.WriteLine(format, arg);
  }

  public void WriteLine()
  {
    this.HasOutput = true;
    writer.WriteLine();
  }

  /// <summary>
  /// The writer passed as logger is the command's output, and every Write call goes to it. The ceid
  /// argument becomes Title.
  /// </summary>
  internal CommandContext(ServerUser user, string program, string[] args,
            ClientSession client, ConsoleWriter logger, string ceid)
  {
    this.user = user;
    name = program;
    arguments = args;
    connection = client;
    writer = logger;
    this.Title = ceid;
  }
}
