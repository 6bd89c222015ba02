/*
 * Entry point for the console and service modes. It builds a bootstrap logger from the raw
 * arguments, registers plugins, creates the container and parses the verb. For the run verb it
 * validates the license and swaps in a server logger built from ServerConfiguration. The verb then
 * runs either under a Win32 service host or in the console until Ctrl+C. Every caught failure is
 * logged and yields exit code -1, and the finally block always flushes the log.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.ComponentActivator;
using DasMulli.Win32.ServiceUtils;
using FluentValidation;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.ConsoleApp.Cli;
using Serilog;
using Serilog.Events;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

internal class Program
{
    static int Main(string[] args)
    {
        // These flags are read before full verb parsing so that a logger exists for errors raised
        // while plugins and the container are being set up.
        bool isVerbose = VerbParser.IsVerbose(args);
        bool runsAsService = VerbParser.RunsAsService(args);
        var log = LoggingSetup.BuildDefaultLogger(isVerbose, runsAsService);
        Log.Logger = log;

        // This is declared outside the try so the finally block can read it. It stays false unless
        // the console branch is reached, so early failures never wait for a key.
        bool waitForKeyExit = false;

        PluginRegistration.RegisterPlugins();

        int exitCode;
        try
        {
            var kernel = ContainerSetup.CreateContainer().Kernel;

            var app = new CliCommandRunner(kernel);

            var runverb = VerbParser.Parse<VerbOptionsBase>(CliCommandRunner.CliOptionTypes, args, Path.Combine("pritemex", "_"));

            // Returning from inside the try still runs the finally block, so the log is flushed.
            if (runverb == null)
            {
                return -1;
            }

            if (runverb is RunCliOptions)
            {
                var licenseLoader = ContainerExtensions.ResolveService<LicenseLoader>(kernel);
                licenseLoader.ValidateLicense();

                var config = ContainerExtensions.ResolveService<ServerConfiguration>(kernel);

                // The verbose override has to be applied before CreateServerLogger reads
                // config.Logging, or it would have no effect.
                if (isVerbose)
                {
                    config.Logging.Server.MinLevel = LogEventLevel.Verbose;
                }

                Log.Logger = LoggingSetup.CreateServerLogger(config.Logging);
            }

            if (runverb.RunAsService)
            {
                // The verb is passed as a lambda, so execution is left to the service wrapper
                // instead of running here.
                var service = new WindowsServiceHost(() => app.Execute(runverb));
                var serviceHost = new Win32ServiceHost(service);
                serviceHost.Run();
            }
            else
            {
                waitForKeyExit = runverb.WaitForKeyPressUponExit;

                IDisposable disposable = app.Execute(runverb);
                RunConsoleApplication(disposable);
            }
            exitCode = 0;
        }
        catch (ComponentActivatorException ex)
        {
            // Each step matches the exact type only. For example, a ComponentActivatorException
            // wrapping a plain Exception, which wraps a TargetInvocationException around X, yields
            // X. Any mismatch yields null, and ex itself is logged.
            var underlyingError
                = FindInnerException<TargetInvocationException>(
                    FindInnerException<Exception>(
                        FindInnerException<ComponentActivatorException>(ex)));

            Log.Error(underlyingError ?? ex, $"An exception happenned during initialization of required services");
            exitCode = -1;
        }
        catch (ValidationException valerr)
        {
            // Only exceptions that UnregisterTarget reports as not already unwrapped are logged,
            // which avoids duplicate entries.
            bool alreadyunwrap = ExceptionTracker.UnregisterTarget(valerr, true);
            if (alreadyunwrap == false)
            {
                Log.Error("{ValidationError:l}", valerr.Message);
            }
            exitCode = -1;
        }
        catch (Exception ex)
        {
            bool alreadyunwrap = ExceptionTracker.UnregisterTarget(ex, true);
            if (alreadyunwrap == false)
                Log.Error(ex, ex.Message);
            exitCode = -1;
        }
        finally
        {
            Log.CloseAndFlush();
            if (waitForKeyExit)
            {
                Console.WriteLine("Press any key to close this window");
                Console.ReadKey(true);
            }
        }

        return exitCode;
    }

    private static void RunConsoleApplication(IDisposable disp = null)
    {
        // A null disposable means there is nothing to keep alive, so the method returns at once
        // without waiting.
        if (disp == null)
            return;
        Console.WriteLine("Press Ctrl+C to exit...");
        var cancelKeyPressed = new ManualResetEvent(false);
        Console.CancelKeyPress += OnCancelKeyPress;
        cancelKeyPressed.WaitOne();

        // Errors thrown by Dispose are swallowed, so shutdown still returns normally and Main
        // exits with 0.
        try
        {
            disp.Dispose();
        }
        catch { }

        void OnCancelKeyPress(object sender, ConsoleCancelEventArgs args)
        {
            // Setting Cancel stops Ctrl+C from ending the process. Instead it releases the wait so
            // the disposable is disposed.
            args.Cancel = true;
            cancelKeyPressed.Set();
        }
    }

    internal static Exception FindInnerException<T>(Exception ex)
    {
        // This compares exact types rather than using "is", so subclasses of T do not match and
        // return null.
        if (ex != null && ex.GetType() == typeof(T))
        {
            return ex.InnerException;
        }

        return null;
    }
}
