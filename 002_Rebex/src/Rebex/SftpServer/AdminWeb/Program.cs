using System;
using System.IO;
using Castle.Windsor;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Rebex.SftpServer.AdminWeb.Authorization;
using Rebex.SftpServer.AdminWeb.Cli;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.Cli;
using Serilog;
using System.ComponentModel.DataAnnotations;

namespace Rebex.SftpServer.AdminWeb
{
    public class Program
    {
        public static void Main(string[] args)
        {
            bool isVerbose = Rebex.SftpServer.Cli.VerbParser.IsVerbose(args);
            bool isService = Rebex.SftpServer.Cli.VerbParser.RunsAsService(args);
            // A logger exists before the configuration loads so startup failures are still
            // recorded; it is swapped out below.
            Log.Logger = LoggingSetup.BuildDefaultLogger(isVerbose, isService);

            bool waitForKeyPress = false;

            PluginRegistration.RegisterPlugins();
            try
            {
                WebConfiguration cfg = WebConfiguration.LoadOrDefault(null);
                // Once the configuration is read, logging moves to the console; only the run verb
                // switches to the web logger built from the loaded logging settings.
                Log.Logger = LoggingSetup.BuildSinkLogger(isVerbose);

                WaVerbHandler handler = new WaVerbHandler(cfg);
                VerbOptionsBase parsedVerb;
                
                // Returns null when the arguments do not form a supported verb.
                parsedVerb = Rebex.SftpServer.Cli.VerbParser.Parse<VerbOptionsBase>(WaVerbHandler.SupportedVerbs, args, Path.Combine("buruwa", "_"));
                
                if (parsedVerb == null)
                { Environment.Exit(-1); throw new NotSupportedException(); }
                
                waitForKeyPress = parsedVerb.WaitForKeyPressUponExit;
                if (parsedVerb is RunCliOptions)
                    Log.Logger = LoggingSetup.CreateWebLogger(isVerbose, cfg.Logging);
                handler.HandleVerb(parsedVerb);
            }
            catch (YamlDotNet.Core.YamlException ex)
            {
#pragma warning disable 0168
                // Validation failures raised while reading YAML arrive wrapped, so the inner
                // message is logged with the position taken from the YAML exception.
                if (ex.InnerException is ValidationException validationException) // config errors from YAML
                    Log.Error("Configuration error at line {Line}, column {Column}: " + validationException.ValidationResult.ErrorMessage, ex.Start.Line, ex.Start.Column);
                else
                    Log.Error("Configuration error: " + ex.Message);
#pragma warning restore 0168
            }
            catch (Exception ex)
            {
#pragma warning disable 0168
                if (!ExceptionTracker.UnregisterTarget(ex, true))
                    Log.Error(ex, "Server could not be started due to invalid configuration");
#pragma warning restore 0168
            }
            finally
            {
                // Flushed before any key wait so buffered log lines are written even if the window
                // is closed instead of a key pressed.
                Log.CloseAndFlush();
                if (waitForKeyPress)
                {
                    Console.WriteLine("Press any key to close this window");
                    Console.ReadKey(true);
                }
            }

            return;
        }
    }

    public class Startup
    {
        public const string XsrfHeaderTokenName = "X-XSRF-TOKEN"; // Name of token in token pair used by Antiforgery
        public const string SpaSourcePath = "ClientApp";

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Loaded again here because hosting calls this method separately from Main's copy.
            WebConfiguration wc = WebConfiguration.LoadOrDefault(null);

            services.AddControllers();

            services.AddIdentity<Rebex.SftpServer.Users.User, Role>();

            services.AddAntiforgery(options => {
                options.HeaderName = XsrfHeaderTokenName;
                // The cookie is marked secure only when the request itself came over HTTPS.
                options.Cookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest; // we should have HTTPS; if we don't, connection would fail unless user disabled all ssl checks
            });

            services.AddMvc(options =>
            {
                // If we want everything to be authorized by default (this SHOULD be default, methinks), we have to define a policy
                // and set a global filter

                Microsoft.AspNetCore.Authorization.AuthorizationPolicy policy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .RequireRole("webadmin")
                    .Build();
                options.Filters.Add(new Microsoft.AspNetCore.Mvc.Authorization.AuthorizeFilter(policy));
                // Endpoint routing is off for MVC filters set up this way.
                options.EnableEndpointRouting = false;

                // If we want AntiForgery stuff to work with Angular (that consumes this API) (passing it as X-XSRF-TOKEN), we have to add our custom filter
                // that adds a cookie with said token.

                /*
                    How it works:
                    1. A request is made.
                    2. crsf token is generated. 
                    3. Request wouldn't be verifiable because it's not in the POST.
                    4. A filter intercepts this operation and sets a cookie.
                    5. A header must be set whenever an Angular request is made (automatic but needs to be set up).
                    6. Crsf check passes.
                */

                options.Filters.AddService(typeof(XsrfCookieFilter));
            }).AddFluentValidation()
            .AddJsonOptions(options =>
            {
                System.Collections.Generic.IList<System.Text.Json.Serialization.JsonConverter> converters = options.JsonSerializerOptions.Converters;
                converters.Add(new EnumValueJsonConverter());
                converters.Add(new DurationJsonConverter());
                converters.Add(new VersionJsonConverter());
                converters.Add(new DateJsonConverter());
                // Custom converters come first; System.Text.Json uses the first converter that
                // handles a type, so the generic enum converter only covers enums the earlier ones
                // skip.
                converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            });
            // Ensures that security settings are configured
            services.ConfigureApplicationCookie(opts =>
            {
                // The sign-in cookie lifetime follows the configured session timeout.
                opts.ExpireTimeSpan = wc.Experimental.SessionTimeout;
                Serilog.Log.Logger.Information("Session timeout is set to {Timeout}", opts.ExpireTimeSpan);
            });

            // setup spa components
            services.AddSpaStaticFiles(configuration =>
            {
                configuration.RootPath = SpaSourcePath + "/build";
            });

            WindsorContainer container = new WindsorContainer();
            services.AddSingleton<Castle.Windsor.IWindsorContainer>(container);
            // The null check comes after wc was already used in the cookie options lambda, which
            // runs later when options are built.
            ContainerExtensions.RegisterServices(container.RegisterComponents(wc ?? throw new ArgumentNullException(nameof(wc))));
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, Microsoft.AspNetCore.Antiforgery.IAntiforgery antiforgery)
        {

            // Stays false, so the development server branch below is not reached.
            bool isDev = false;
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            app.UseStaticFiles();

            app.UseSpaStaticFiles();
            app.UseRouting();
            app.UseAuthentication();
            // Authentication must run before authorization so the role check sees the signed-in
            // user.
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });


            // Placed last so requests no controller handled fall through to the single-page app.
            app.UseSpa(spa =>
            {
                // To learn more about options for serving an Angular SPA from ASP.NET Core,
                // see https://go.microsoft.com/fwlink/?linkid=864501

                spa.Options.SourcePath = SpaSourcePath;

                if (isDev)
                {
                    spa.UseReactDevelopmentServer(npmScript: "start");
                }
            });


            // Resolving the repository here creates the singleton at startup instead of on first
            // use.
            app.ApplicationServices.GetService<Rebex.SftpServer.Config.YamlConfig.YamlConfigurationRepository>();
        }
    }
}
