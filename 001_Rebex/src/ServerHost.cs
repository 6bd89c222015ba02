/*
 * Creates, starts and shuts down a FileServer. The constructor checks and stores the user locator
 * and configurator, then registers plugins. StartAsync builds the server with a log writer whose
 * level is mapped from the Serilog level, awaits the configurator's setup, and then starts the
 * server. Dispose acts only on a started server: it clears the running flag, removes each
 * session's mounts, stops the server and unbinds it. Before StartAsync, Server is null and Dispose
 * does nothing.
 */
using Rebex;
using Rebex.SftpServer;
using Rebex.SftpServer.Users;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

public class ServerHost : IDisposable
{
    private readonly SftpServerHost _serverConfigurator;
    private readonly LogEventLevel _serverLogEventLevel;
    
    /// <summary>
    /// These attributes hide the backing fields from debugger variable views, so only the
    /// properties appear there.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private FileServer __server;
    
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IUserLocator __userManager;

    public ServerHost(IUserLocator userManager, SftpServerHost serverConfigurator, LogEventLevel level, LicenseLoader licenseLoader)
    {
        if (userManager == null)
        {
            throw new ArgumentNullException("userManager");
        }
        __userManager = userManager;
        if (serverConfigurator == null)
        {
            throw new ArgumentNullException("serverConfigurator");
        }
        _serverConfigurator = serverConfigurator;
        _serverLogEventLevel = level;

        // Plugin registration runs on every construction, before any server exists.
        PluginRegistration.RegisterPlugins();
    }

    public FileServer Server { get { return __server; } private set { __server = value; } }

    public IUserLocator UserLocator { get { return __userManager; } }
    
    public void Dispose()
    {
        // A null Server, which occurs before StartAsync or after an earlier Dispose, makes Dispose
        // a no-op.
        if (Server != null)
        {
            if (Server.IsStarted)
            {
                // The flag is cleared and mounts are removed while the sessions are still listed.
                // Only after that is the server stopped and unbound.
                Server.Settings2.IsServerRunning = false;
                UnmountSessions(Server.Sessions);
                Server.Stop();
                Server.UnbindAll();
            }

            Server = null;
        }
    }

    /// <summary>
    /// Создает и запускает новый S/FTP-сервер.
    /// </summary>
    /// <returns>Работающий S/FTP-сервер.</returns>
    public async Task<IDisposable> StartAsync()
    {
        // An empty user store produces only a warning, and startup continues.
        if (UserLocator.CountUsers() == 0)
        {
            Log.Warning("No user set up in user database.");
        }

        Server = new FileServer { LogWriter = new FilteredLogWriter { Level = ToRebexLogLevel(_serverLogEventLevel) } };
        Log.Information("Server component version {Version}", Server.GetType().Assembly.FullName);
        // The configurator must finish its setup before Start is called.
        await _serverConfigurator.StartAsync(Server).ConfigureAwait(false);
        Server.Start();
        Log.Information("Server started.");
        // The caller receives this host as IDisposable and disposes it to shut the server down.
        return this;
    }

    private void UnmountSessions(IEnumerable<ClientSession> sessions)
    {
        UserMountRoot mountRoot = null;
        foreach (ClientSession session in sessions)
        {
            // Only sessions whose User is a UserMountRoot have mounts to remove; other sessions
            // are skipped.
            mountRoot = session.User as UserMountRoot;
            if (mountRoot != null)
            {
                mountRoot.UnmountAll();
            }
        }
    }
    
    /// <summary>
    /// The mapping is Information to Info, Debug to Debug, and Verbose to LogLevel's default value.
    /// Warning, Error, Fatal and any other level fall through to Error.
    /// </summary>
    private static LogLevel ToRebexLogLevel(LogEventLevel logEventLevel)
    {
        switch (logEventLevel)
        {
            case LogEventLevel.Verbose:
                return default(LogLevel);
            case LogEventLevel.Information:
                return LogLevel.Info;
            case LogEventLevel.Debug:
                return LogLevel.Debug;
            default:
                return LogLevel.Error;
        }
    }
}
