/*
 * Forwards library log entries to Serilog, mapping each level to a Serilog call. Entries at level
 * value 0 are dropped. Error-level entries are checked against a short list of substrings so that
 * known outcomes can be silenced or logged as warnings.
 */
using Serilog;
using Rebex;
using System;
using System.Linq;

public class FilteredLogWriter : LogWriterBase
{
  /// <summary>
  /// Matching is a plain substring test against each entry, so "No common" matches any message
  /// containing that phrase.
  /// </summary>
  private static readonly string[] ExpectedMessages = new[] { "Authentication canceled", "No common" };
  /// <summary>
  /// Both arrays hold the same entries.
  /// </summary>
  private static readonly string[] ExpectedWarnings = ExpectedMessages;

  public static bool IsExpectedException(Exception exception)
  {
    return ExpectedMessages.Any(delegate(string text) { return exception.Message.Contains(text); });
  }

  public static bool IsExpectedMessage(string message)
  {
    return ExpectedMessages.Any(message.Contains);
  }

  public static bool IsExpectedWarning(string message)
  {
    return ExpectedWarnings.Any(message.Contains);
  }

  public static bool IsExpectedExceptionMessage(Exception exception)
  {
    return ExpectedWarnings.Any(exception.Message.Contains);
  }

  public override void WriteLogEntry(LogLevel level, Type objectType, int objectId, string area, string message)
  {
    switch (level)
    {
        case 0:
            return;
        case LogLevel.Verbose:
            Log.Debug("Verbose: {Message:l}", message);
            break;
        case LogLevel.Debug:
            // Unlike the other levels, this template has no `:l` format, so Serilog renders the
            // message as a quoted string.
            Log.Debug("{Message}", message);
            break;
        case LogLevel.Info:
            Log.Information("{Message:l}", message);
            break;
        case LogLevel.Error:
            // Because the warning list equals the message list, this check runs first and drops
            // every matching error.
            if (FilteredLogWriter.IsExpectedWarning(message))
                return;
            if (FilteredLogWriter.IsExpectedMessage(message))
                Log.Warning("{Message:l}", message);
            else
                Log.Error("{Message:l}", message);
            break;
        default:
            Log.Information("{Message:l}", message);
            break;
    }
  }
}
