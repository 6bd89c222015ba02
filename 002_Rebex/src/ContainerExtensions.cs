/*
 * Registers the server's components with a Castle Windsor container and adds thin kernel wrappers
 * for resolving them by type or by name.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Config.YamlConfig.Validators;
using Rebex.SftpServer.Users;

internal static class ContainerExtensions
{
    public static IWindsorContainer RegisterServices(this IWindsorContainer container)
    {
        // The transient configuration factories read YamlConfigurationRepository on every resolve,
        // so ConfigOrFail is called again each time a ServerConfiguration is requested. One
        // LiteDBUserStore singleton backs IUserStore, IUserLocator and ILoginHistoryStore, and
        // OnlyNewServices skips any of those already registered. The two ServiceInstaller
        // registrations share a type and differ only by name, which ResolveNamedService needs;
        // they take Windsor's default singleton lifestyle.
        container.Register(Component.For<UserManager>().LifestyleTransient(), Component.For<ServerConfiguration>().UsingFactoryMethod((IKernel kernel) => kernel.Resolve<YamlConfigurationRepository>().Configuration.ConfigOrFail()).LifestyleTransient(), Component.For<IUserStore, IUserLocator, ILoginHistoryStore>().UsingFactoryMethod((IKernel kernel) => new LiteDBUserStore(AppPaths.UsersDatabasePath)).OnlyNewServices().LifestyleSingleton(), Component.For<ServiceInstaller>().Named("PritemexSftpServer").UsingFactoryMethod(() => new ServiceInstaller(ServiceDefinitions.SftpServerDefinition)), Component.For<ServiceInstaller>().Named("PritemexWebAdministration").UsingFactoryMethod(() => new ServiceInstaller(ServiceDefinitions.WebAdminDefinition)), Component.For<FileAccessPolicy>().LifestyleSingleton(), Component.For<IValidator<User>>().ImplementedBy<UserValidator>().LifestyleTransient(), Component.For<LicenseManager>().LifestyleSingleton(), Component.For<IValidator<ServerConfigurationYaml>>().ImplementedBy<ServerConfigurationYamlValidator>().LifestyleTransient(), Component.For<ServerConfigurationSnapshot>().UsingFactoryMethod((IKernel kernel) => kernel.Resolve<YamlConfigurationRepository>().Configuration).OnlyNewServices().LifestyleTransient());
        return container;
    }

    public static T ResolveService<T>(this IKernel kernel)
    {
        return kernel.Resolve<T>();
    }

    public static T ResolveNamedService<T>(this IKernel kernel, string name)
    {
        return kernel.Resolve<T>(name);
    }
}
