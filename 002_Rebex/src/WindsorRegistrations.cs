/*
 * Populates the Castle Windsor container that serves the admin web app. The loaded
 * WebConfiguration is registered as a singleton instance, while validators and the authenticator
 * are created fresh on each resolve. A single LiteDBUserStore, opened on the users database path,
 * also serves IUserStore, IUserLocator and ILoginHistoryStore by resolving that same component.
 * OnlyNewServices keeps the store and YAML repository registrations from clashing with services
 * already registered for those types.
 */
using Castle.Windsor;
using Castle.MicroKernel;
using System;

using Rebex.SftpServer.Users;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.AdminWeb.Models.Configuration;
using Microsoft.AspNetCore.Identity;
using Rebex.SftpServer.AdminWeb.Authorization;
using Rebex.SftpServer.AdminWeb.Models.Configuration.Validators;

public static class WindsorRegistrations
{
    /// <summary>
    /// Extension method that Startup.ConfigureServices calls with the configuration it has just
    /// loaded, then passes the result on to ContainerExtensions.RegisterServices.
    /// </summary>
    public static IWindsorContainer RegisterComponents(this IWindsorContainer c, WebConfiguration wc)
    {
        // The configuration becomes a singleton instance below, so a null would be registered and
        // handed to every consumer.
        if (wc == null) throw new ArgumentNullException("wc");
        // We really want some kind of mediator or double-dispatch so code like this doesn't have to be written
        c.Register(Castle.MicroKernel.Registration.Component.For<WebConfiguration>().Instance(wc).LifestyleSingleton(),
            Castle.MicroKernel.Registration.Component.For<FluentValidation.IValidator<UserEditModel>>().ImplementedBy<UserEditModelValidator>().LifestyleTransient(),
            Castle.MicroKernel.Registration.Component.For<FluentValidation.IValidator<WebConfiguration>>().ImplementedBy<WebConfigurationValidator>().LifestyleTransient(),
            Castle.MicroKernel.Registration.Component.For<FluentValidation.IValidator<ServerConfigurationModel>>().ImplementedBy<ServerConfigurationModelValidator>().LifestyleTransient(),
            Castle.MicroKernel.Registration.Component.For<LiteDBUserStore>().UsingFactoryMethod(_ => new LiteDBUserStore(ConfigPaths.UsersDatabasePath)).LifestyleSingleton()
                .OnlyNewServices(),
            Castle.MicroKernel.Registration.Component.For<IUserStore, IUserLocator, ILoginHistoryStore>().UsingFactoryMethod(_ => _.Resolve<LiteDBUserStore>())
                .LifestyleSingleton().OnlyNewServices(),
            Castle.MicroKernel.Registration.Component.For<AccountLockoutPolicy>().UsingFactoryMethod(_ =>
            {
                // Transient lifestyle means the snapshot is read on each resolve, so the policy
                // follows the current server configuration.
                ServerConfigurationSnapshot snap = _.Resolve<ServerConfigurationSnapshot>();
                // With no configuration in the snapshot, AccountLockoutPolicy.Default is used.
                return snap.Config != null
                    ? snap.Config.AccountLockoutPolicy
                    : AccountLockoutPolicy.Default;
            }).LifestyleTransient(),
            Castle.MicroKernel.Registration.Component.For<IUserAuthenticator>().ImplementedBy<Authenticator>().LifestyleTransient(),
            Castle.MicroKernel.Registration.Component.For<IUserStore<User>, IUserRoleStore<User>>().ImplementedBy<UserStore>().LifestyleSingleton(),
            Castle.MicroKernel.Registration.Component.For<IRoleStore<Role>>().ImplementedBy<RoleStore>().LifestyleSingleton(),
            Castle.MicroKernel.Registration.Component.For<XsrfCookieFilter>().ImplementedBy<XsrfCookieFilter>().LifestyleSingleton(),
            Castle.MicroKernel.Registration.Component.For<YamlConfigurationRepository>()
                .UsingFactoryMethod<YamlConfigurationRepository>(
                    _ => new YamlConfigurationRepository(ConfigPaths.ConfigPath, true, false)).LifestyleSingleton()
                .OnlyNewServices()
        );
        // Returns the same container so the caller can chain further registrations.
        return c;
    }

}
