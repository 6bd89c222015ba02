using System;
using System.Linq;
using Castle.Core;
using Castle.MicroKernel;
using Castle.Windsor;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Rebex.SftpServer.AdminWeb.Cli;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.Cli;
using Serilog;

namespace Rebex.SftpServer.AdminWeb
{
	/// <summary>
	/// Carries out the verbs of the web administration: "run" hosts the web application on the
	/// configured bindings, the "svc" verbs install, start, stop and uninstall its service.
	/// </summary>
	internal class WaVerbHandler
	{
		public static readonly Type[] SupportedVerbs =
		{
			typeof(RunCliOptions),
			typeof(SvcInstallCliOptions),
			typeof(SvcStartCliOptions),
			typeof(SvcStopCliOptions),
			typeof(SvcUninstallCliOptions),
		};

		private readonly WebConfiguration _cfg;

		public WaVerbHandler(WebConfiguration cfg)
		{
			_cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
		}

		public void HandleVerb(VerbOptionsBase verb)
		{
			switch (verb)
			{
				case RunCliOptions _:
					using (var host = BuildHost())
						host.Run();
					break;
				case SvcInstallCliOptions o:
					GetServiceInstaller().Install(o);
					break;
				case SvcStartCliOptions _:
					GetServiceInstaller().StartService();
					break;
				case SvcStopCliOptions _:
					GetServiceInstaller().StopService();
					break;
				case SvcUninstallCliOptions _:
					GetServiceInstaller().Uninstall();
					break;
				default:
					throw new NotSupportedException();
			}
		}

		private static ServiceInstaller GetServiceInstaller()
		{
			var container = ContainerExtensions.RegisterServices(new WindsorContainer());
			return container.Kernel.ResolveNamedService<ServiceInstaller>("PritemexWebAdministration");
		}

		/// <summary>
		/// Builds the web host listening on every end point of the configured bindings, with the
		/// application set up by <see cref="Startup"/>.
		/// </summary>
		public IHost BuildHost()
		{
			var bindings = _cfg.Bindings.SelectMany(b => b.GetEndpointCertificatePairs()).ToList();

			// The host logs through the program's logger, whose "Microsoft" level is the configured
			// ASP.NET level.
			return Host.CreateDefaultBuilder()
				.UseContentRoot(AppContext.BaseDirectory)
				.UseSerilog()
				.ConfigureWebHostDefaults(web => web
					.UseContentRoot(AppContext.BaseDirectory)
					.UseKestrel(kestrel =>
					{
						foreach (var (endpoint, certificate) in bindings)
						{
							Log.Information("Listening on {Scheme:l}://{Endpoint:l}", certificate == null ? "http" : "https", endpoint);
							kestrel.Listen(endpoint, listen =>
							{
								if (certificate != null)
									listen.UseHttps(certificate.ToX509Certificate2());
							});
						}
					})
					.UseStartup<Startup>()
					.ConfigureServices(AddContainerServices))
				.Build();
		}

		/// <summary>
		/// The components Startup registers in its Windsor container are made available to the
		/// controllers: each service the container has and the host has not is resolved from the
		/// container.
		/// </summary>
		private static void AddContainerServices(IServiceCollection services)
		{
			var container = (IWindsorContainer)services.Single(s => s.ServiceType == typeof(IWindsorContainer)).ImplementationInstance;

			services.AddSingleton<XsrfCookieFilter>();

			// A singleton of the container (its default lifestyle) stays one here, so the host does not
			// dispose it at the end of a request.
			var handlers = container.Kernel.GetAssignableHandlers(typeof(object));
			foreach (var handler in handlers)
			{
				foreach (var type in handler.ComponentModel.Services.Where(t => !services.Any(s => s.ServiceType == t)).ToArray())
				{
					if (handler.ComponentModel.LifestyleType == LifestyleType.Singleton || handler.ComponentModel.LifestyleType == LifestyleType.Undefined)
						services.AddSingleton(type, _ => container.Resolve(type));
					else
						services.AddTransient(type, _ => container.Resolve(type));
				}
			}
		}
	}
}
