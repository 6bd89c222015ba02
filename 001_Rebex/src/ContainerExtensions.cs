/*
 * Registers the application's services with a Castle Windsor container and adds shortcuts for
 * resolving from its kernel. Server configuration is built anew on each resolve from the YAML
 * repository's configuration, while the user store is one shared instance.
 */
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FluentValidation;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Config.YamlConfig.Validators;

internal static class ContainerExtensions
{
    public static IWindsorContainer RegisterServices(this IWindsorContainer container)
    {
        container.Register(
            Component.For<UserManager>().LifestyleTransient(),
            Component.For<ServerConfiguration>().UsingFactoryMethod(k => k.Resolve<YamlConfigurationRepository>().Configuration.ConfigOrFail()).LifestyleTransient(),
            Component.For<IUserStore, IUserLocator, ILoginHistoryStore>().UsingFactoryMethod(k => new LiteDBUserStore(ConfigPaths.UsersDatabasePath)).OnlyNewServices().LifestyleSingleton(),
            Component.For<ServiceInstaller>().Named("PritemexSftpServer").UsingFactoryMethod(() => new ServiceInstaller(ServiceDefinitions.SftpServiceDefinition)),
            Component.For<ServiceInstaller>().Named("PritemexWebAdministration").UsingFactoryMethod(() => new ServiceInstaller(ServiceDefinitions.WebServiceDefinition)),
            Component.For<AccessAuthorizer>().LifestyleSingleton(),
            Component.For<IValidator<Rebex.SftpServer.Users.User>>().ImplementedBy<UserValidator>().LifestyleTransient(),
            Component.For<LicenseLoader>().LifestyleSingleton(),
            Component.For<IValidator<ServerConfigurationYaml>>().ImplementedBy<ServerConfigurationYamlValidator>().LifestyleTransient(),
            Component.For<ServerConfigurationSnapshot>().UsingFactoryMethod(k => k.Resolve<YamlConfigurationRepository>().Configuration).OnlyNewServices().LifestyleTransient());

        return container;
    }

    public static TResolvable ResolveService<TResolvable>(this Castle.MicroKernel.IKernel kernel)
    {
        return kernel.Resolve<TResolvable>();
    }

    public static TResolvable ResolveNamedService<TResolvable>(this Castle.MicroKernel.IKernel kernel, string index)
    {
        return kernel.Resolve<TResolvable>(index);
    }
}
