/*
 * Console prompts and status-line helpers built on System.Console. The prompt methods read keys or
 * lines and echo the chosen answer in yellow. Every Run* method goes through RunWithProgress,
 * which prints a dot-padded label, optionally animates a spinner on a background task, runs the
 * action and then writes a bracketed status back at a saved cursor spot. Colour and cursor changes
 * are wrapped in RunWithCancelHandler, so the earlier colour or cursor position is put back after
 * the action and also on Ctrl+C. RunAtCursor locks Console.Out so that spinner frames and the
 * final status don't interleave with other output.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class ConsoleHelper
{
    private const ConsoleColor WhiteBrightForegroundColor = ConsoleColor.White;
    private const ConsoleColor WarningForegroundColor = ConsoleColor.Yellow;

    /// <summary>
    /// Despite the name, the getter reads the current cursor position, and the setter moves the
    /// cursor there.
    /// </summary>
    private static (int CursorLeft, int CursorTop) PreviousCursorPosition
    {
        get => (Console.CursorLeft, Console.CursorTop);
        set
        {
            (int CursorLeft, int CursorTop) p = value;
            Console.CursorLeft = p.CursorLeft;
            Console.CursorTop = p.CursorTop;
        }
    }

    /// <summary>
    /// Marks the status column 10 columns before the right edge. For example, a width of 80 gives
    /// 70, so labels are padded to 69 characters plus a space.
    /// </summary>
    private static int ColumnPos => Console.WindowWidth - 10;

    public static bool ConfirmPrompt(string message, bool? defaultValue = null)
    {
        // The uppercase letter marks the default: true shows "(Y/n)", false shows "(y/N)" and null
        // shows "(y/n)".
        string yesKey = defaultValue.HasValue && defaultValue.Value ? "Y" : "y",
            noKey = defaultValue.HasValue && !defaultValue.Value ? "N" : "n";

        WriteColored(WhiteBrightForegroundColor, message + " (" + yesKey + "/" + noKey + ")? ");

        while (true)
        {
            ConsoleKey key = Console.ReadKey(true).Key;

            // Enter is accepted only when a default exists. Otherwise it is ignored, like every
            // key other than Y or N.
            if (key == ConsoleKey.Enter)
            {
                if (defaultValue.HasValue)
                {
                    WriteLineColored(WarningForegroundColor, defaultValue.Value ? "Yes" : "No");
                    return defaultValue.Value;
                }

                continue;
            }

            if (key == ConsoleKey.N)
            {
                WriteLineColored(WarningForegroundColor, "No");
                return false;
            }

            if (key == ConsoleKey.Y)
            {
                WriteLineColored(WarningForegroundColor, "Yes");
                return true;
            }
        }
    }

    public static string PromptSecret(string message)
    {
        WriteColored(WhiteBrightForegroundColor, message);
        Console.Write(' ');
        return ReadMasked('*');
    }

    public static string PromptWithDefault(string message, string defaultValue = null)
    {
        string suffix = defaultValue != null ? "(default: " + defaultValue + "): " : ": ";

        WriteColored(WhiteBrightForegroundColor, message + " " + suffix);

        (int CursorLeft, int CursorTop) pos = PreviousCursorPosition;
        string input = Console.ReadLine();

        if (string.IsNullOrWhiteSpace(input) && defaultValue != null)
        {
            // Pressing Enter has already moved the cursor to the next line, so jumping back to the
            // spot saved right after the prompt prints the default on the prompt line. Without a
            // default, empty or whitespace input is returned as typed.
            PreviousCursorPosition = pos;
            WriteLineColored(WarningForegroundColor, defaultValue);
            return defaultValue;
        }

        return input;
    }

    public static void RunWithSpinner(string message, Action action)
    {
        // Passes suppressSpinner as true, so no spinner is drawn. The status is always OK unless
        // the action throws.
        RunWithProgress(message, () =>
        {
            action();
            return 0;
        }, _ => (ConsoleColor.Green, "OK"), true);
    }

    public static void RunWithStatus(string message, Action action)
    {
        RunValidated(message, () =>
        {
            action();
            return 0;
        });
    }

    public static T RunValidated<T>(string message, Func<T> action, Predicate<T> predicate = null)
    {
        // A null predicate counts any returned value as OK. Exceptions still show [FAILED] and
        // propagate.
        return RunWithProgress(message, action, result =>
            predicate == null || predicate(result)
                ? (ConsoleColor.Green, "OK")
                : (ConsoleColor.Red, "FAILED"));
    }

    public static T RunWithFormatter<T>(string message, Func<T> action, Func<T, (ConsoleColor, string)> formatter)
    {
        return RunWithProgress(message, action, formatter);
    }

    private static T RunWithProgress<T>(string message, Func<T> action, Func<T, (ConsoleColor, string)> formatter, bool suppressSpinner = false)
    {
        var originalForegroundColor = Console.ForegroundColor;
        Console.CursorVisible = false;
        Console.Write((message + " ").PadRight(ColumnPos - 1, '.') + " ");

        // The position saved here, just after the padded label, is where the spinner frames and
        // the final status are drawn.
        var activityTask = new CancellationTokenSource();
        (int CursorLeft, int CursorTop) previousCursorPosition = PreviousCursorPosition;

        try
        {
            if (!suppressSpinner)
            {
                _ = ShowSpinnerAsync(activityTask.Token, previousCursorPosition);
            }

            T result;
            try
            {
                // Moves later output below the label line, while the spinner and status still go
                // back to the saved spot.
                Console.WriteLine();
                result = action();
            }
            finally
            {
                // Stops the spinner whether the action returns or throws.
                activityTask.Cancel();
            }

            (ConsoleColor color, string text) = formatter(result);
            // Any exception from the action or the formatter reaches the catch below.
            RunAtCursor(previousCursorPosition, () => WriteColored(color, "[" + text + "]"));

            return result;
        }
        catch
        {
            // The colour is set here because Console.Write does not colour its own output. The
            // finally block restores the colour and cursor visibility on both paths.
            Console.ForegroundColor = ConsoleColor.Red;
            RunAtCursor(previousCursorPosition, () => Console.Write("[FAILED]"));
            throw;
        }
        finally
        {
            Console.ForegroundColor = originalForegroundColor;
            Console.CursorVisible = true;
        }
    }

    /// <summary>
    /// With no args, the message is written literally, so braces are not read as format
    /// placeholders.
    /// </summary>
    public static void WriteColored(this ConsoleColor color, string message, params object[] args)
    {
        RunInColor(color, () => { if (args == null || args.Length == 0) Console.Write(message); else Console.Write(message, args); });
    }

    public static void WriteLineColored(this ConsoleColor color, string message, params object[] args)
    {
        RunInColor(color, () => { if (args == null || args.Length == 0) Console.WriteLine(message); else Console.WriteLine(message, args); });
    }

    private static string ReadMasked(char mask)
    {
        var input = new StringBuilder();

        while (true)
        {
            ConsoleKeyInfo cki = Console.ReadKey(true);
            ConsoleKey key = cki.Key;

            switch (key)
            {
                case ConsoleKey.Enter:
                    Console.WriteLine();
                    return input.ToString();
                case ConsoleKey.Backspace:
                case ConsoleKey.LeftArrow:
                    if (input.Length > 0)
                    {
                        // Erases the last mask character by stepping back, overwriting it with a
                        // space and stepping back again.
                        input.Length--;
                        Console.CursorLeft--;
                        Console.Write(' ');
                        Console.CursorLeft--;
                    }

                    break;
                default:
                {
                    // Keys with no character, such as function keys, report '\0' and are ignored.
                    if (cki.KeyChar != '\0')
                    {
                        input.Append(cki.KeyChar);
                        Console.Write(mask);
                    }

                    break;
                }
            }
        }
    }

    private static async Task ShowSpinnerAsync(CancellationToken cancellationToken,
        (int CursorLeft, int CursorTop) previousCursorPosition)
    {
        var spinnerIndex = 0;
        Console.Write("|/-\\"[0]);

        while (!cancellationToken.IsCancellationRequested)
        {
            RunAtCursor(previousCursorPosition, () => Console.Write("|/-\\"[spinnerIndex]));

            // Cycles through the four frames: after index 3, (3 + 1) % 4 wraps back to 0.
            spinnerIndex = (spinnerIndex + 1) % "|/-\\".Length;

            // Passing the token ends the delay at once on cancellation instead of after up to 100
            // ms.
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }

    public static void RunWithCancelHandler(Action onCancel, Action action)
    {
        // The handler leaves e.Cancel false, so Ctrl+C still ends the process after restoring.
        // onCancel can run twice, once from the handler and once from finally, so it must be
        // harmless to repeat.
        ConsoleCancelEventHandler handler = (sender, e) => onCancel();

        Console.CancelKeyPress += handler;
        try
        {
            action();
        }
        finally
        {
            Console.CancelKeyPress -= handler;
            onCancel();
        }
    }

    public static void RunInColor(ConsoleColor color, Action action)
    {
        var foregroundColor = Console.ForegroundColor;

        // Restores the colour captured before the change.
        RunWithCancelHandler(() => Console.ForegroundColor = foregroundColor, () =>
        {
            Console.ForegroundColor = color;
            action();
        });
    }

    private static void RunAtCursor((int CursorLeft, int CursorTop) position, Action action)
    {
        // Console.Out's writes lock on the writer itself, so holding it keeps other threads' output
        // from landing between the save, the draw and the restore.
        lock (Console.Out)
        {
            (int CursorLeft, int CursorTop) savedPosition = PreviousCursorPosition;

            // Returns the cursor to where it was before drawing, so the main output continues in
            // place.
            RunWithCancelHandler(() => PreviousCursorPosition = savedPosition, () =>
            {
                PreviousCursorPosition = position;
                action();
            });
        }
    }
}
