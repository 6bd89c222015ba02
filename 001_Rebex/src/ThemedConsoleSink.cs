/*
 * Routes Serilog events to one of two console sinks built by reflection from internal types of the
 * Serilog console assembly, choosing the sink by event level. The constructor looks up the
 * ConsoleSink and OutputTemplateRenderer types, makes one renderer per output template and wraps
 * each in its own sink. Emit then forwards every event to exactly one of the two.
 */
using System;
using System.Reflection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.SystemConsole.Themes;


/// <summary>
/// Console sink which writes warnings, errors and fatal events with their level
/// prefixed and all other events as plain messages.
/// </summary>
class ThemedConsoleSink : ILogEventSink
{
    private const string DEFAULT_OUTPUT_TEMPLATE = "{Message}{NewLine}{Exception}";
    private const string DEFAULT_ERROR_OUTPUT_TEMPLATE = "{Level:u} {Message}{NewLine}{Exception}";

    readonly ILogEventSink errSink;
    readonly ILogEventSink stdSink;

    public ThemedConsoleSink(ConsoleTheme? consoleTheme = null) {
        var asm = Assembly.GetAssembly(typeof(ConsoleLoggerConfigurationExtensions))!;
        var consoleSinkType = asm.GetType("Serilog.Sinks.SystemConsole.ConsoleSink");
        // Both lookups throw if the loaded assembly lacks these type names.
        if (consoleSinkType == null) throw new InvalidOperationException("Cannot load ConsoleSink");
        var outputTempType = asm.GetType("Serilog.Sinks.SystemConsole.Output.OutputTemplateRenderer")
                             ?? throw new InvalidOperationException("Cannot load OutputTemplateRenderer");
        // A redirected output or error stream turns theming off; otherwise the given theme is
        // used, or Literate by default.
        consoleTheme = Console.IsOutputRedirected || Console.IsErrorRedirected ? ConsoleTheme.None : consoleTheme ?? SystemConsoleTheme.Literate;
        
        var outTemp = (ITextFormatter)Activator.CreateInstance(outputTempType, consoleTheme, DEFAULT_OUTPUT_TEMPLATE, null)!;
        var outErrTemp = (ITextFormatter)Activator.CreateInstance(outputTempType, consoleTheme, DEFAULT_ERROR_OUTPUT_TEMPLATE, null)!;
        
        stdSink = (ILogEventSink)Activator.CreateInstance(consoleSinkType, consoleTheme, outTemp, null)!;
        errSink = (ILogEventSink)Activator.CreateInstance(consoleSinkType, consoleTheme, outErrTemp, null)!;
    }

    public void Emit(LogEvent logEvent)
    {
        switch(logEvent.Level) {
            // Warnings and above are written with the level prefix
            case LogEventLevel.Warning:
            case LogEventLevel.Error:
            case LogEventLevel.Fatal: {
                errSink.Emit(logEvent);
                return;
            }
        }
        
        // Verbose, Debug and Information fall through to the plain template.
        stdSink.Emit(logEvent);
    }
}
