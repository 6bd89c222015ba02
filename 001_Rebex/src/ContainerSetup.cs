/*
 * Registers the application's components in a Castle Windsor container. Factory methods are used
 * where a constructor needs named services or values read from the server configuration snapshot.
 * CreateContainer first applies ContainerExtensions.RegisterServices to a new container and then
 * the registrations below. The factories here resolve several services that this method never
 * registers itself, such as ServerConfigurationSnapshot, ILoginHistoryStore, IUserLocator and
 * LicenseLoader.
 */
using Castle.MicroKernel.ComponentActivator;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Users;

public static class ContainerSetup
{
    public static IWindsorContainer RegisterServices(this IWindsorContainer container)
    {
        // Factory lambdas run when a component is resolved, not when it is registered, so
        // configuration values are read at first resolution and a singleton keeps what it read
        // then.
        container.Register(
            Component.For<CliCommandRunner>(),
            Component.For<PritemexInstaller>().UsingFactoryMethod(kernel => new PritemexInstaller(ContainerExtensions.ResolveNamedService<ServiceInstaller>(kernel, "PritemexSftpServer"), ContainerExtensions.ResolveNamedService<ServiceInstaller>(kernel, "PritemexWebAdministration"), ContainerExtensions.ResolveService<CliCommandRunner>(kernel), ContainerExtensions.ResolveService<IUserStore>(kernel))),
            Component.For<ServiceUninstaller>().UsingFactoryMethod(kernel => new ServiceUninstaller(ContainerExtensions.ResolveNamedService<ServiceInstaller>(kernel, "PritemexSftpServer"), ContainerExtensions.ResolveNamedService<ServiceInstaller>(kernel, "PritemexWebAdministration"))),
            Component.For<PathMappingManager>(),
            Component.For<UserCommands>().LifestyleSingleton(),
            Component.For<AccountLockoutPolicy>()
                .UsingFactoryMethod(kernel => kernel.Resolve<ServerConfigurationSnapshot>().ConfigOrFail().AccountLockoutPolicy),
            Component.For<IUserAuthenticator>().ImplementedBy<Authenticator>().LifestyleSingleton(),
            Component.For<IAccountLockoutService>().UsingFactoryMethod(kernel =>
            {
                // Unlike the AccountLockoutPolicy factory above, which goes through ConfigOrFail,
                // this one falls back to AccountLockoutPolicy.Default when the snapshot's Config
                // is null, so the lockout service can still be built without a loaded
                // configuration.
                var serverConfig = kernel.Resolve<ServerConfigurationSnapshot>();
                var policy = serverConfig.Config?.AccountLockoutPolicy
                    ?? AccountLockoutPolicy.Default;
                return new AccountLockoutService(
                    kernel.Resolve<ILoginHistoryStore>(),
                    policy);
            }),
            Component.For<YamlConfigurationRepository>()
                .UsingFactoryMethod(kernel => new YamlConfigurationRepository(ConfigPaths.ConfigPath, false, true))
                .OnlyNewServices()
                .LifestyleSingleton(),
            Component.For<SftpServerHost>()
                .LifestyleSingleton(),
            Component.For<ServerHost>()
                .UsingFactoryMethod(kernel =>
                {
                    // No default is substituted here, so the minimum log level always comes from
                    // the configuration's Logging.Server.MinLevel.
                    var minLevel = kernel.Resolve<ServerConfigurationSnapshot>().ConfigOrFail().Logging.Server.MinLevel;
                    var serverHost = new ServerHost(kernel.Resolve<IUserLocator>(), kernel.Resolve<SftpServerHost>(), minLevel,
                        kernel.Resolve<LicenseLoader>());
                    return serverHost;
                })
                .LifestyleSingleton(),
            Component.For<IRequestHandler>()
                .UsingFactoryMethod(kernel =>
                {
                    // SshShell.Enabled picks the handler at resolution. When it is true, exec
                    // command aliases are loaded from ConfigPaths.AliasesPath; otherwise a plain
                    // UserEventHandler is returned.
                    bool isSshShellEnabled = ContainerExtensions.ResolveService<ServerConfiguration>(kernel).SshShell.Enabled;
                    IRequestHandler handler;
                    if (isSshShellEnabled)
                        handler = SftpExecCommandHandler.LoadFromAliasFile(ConfigPaths.AliasesPath);
                    else
                        handler = new UserEventHandler();
                    return handler;
                }));
        return container;
    }

    /// <summary>
    /// The extension registrations are applied first and the local ones second. The cast relies on
    /// ContainerExtensions.RegisterServices handing back a WindsorContainer, since the local
    /// RegisterServices returns the container it was given.
    /// </summary>
    public static WindsorContainer CreateContainer()
        => (WindsorContainer)RegisterServices(ContainerExtensions.RegisterServices(new WindsorContainer()));
}
