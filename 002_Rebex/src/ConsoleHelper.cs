/*
 * Console prompts and status lines: yes/no questions answered with one key press, masked secret
 * entry, text input that falls back to a default, and a runner that prints a dotted title line,
 * runs work below it, then writes a colored tag back at the end of that title line. The public
 * Run/Execute methods all lead into RunWithStatus, which can start an unawaited spinner task that
 * redraws one character at the tag position until the work ends. The spinner and the final tag are
 * both drawn through RunAtPosition, which moves to a saved spot, draws and moves back while
 * holding the Console.Out lock, so the spinner's draws don't interleave with the work's own
 * output. Color changes go through RunInColor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal static partial class ConsoleHelper
{
    /// <summary>
    /// Reads and writes both cursor coordinates as one tuple, so a position can be saved and
    /// restored in one statement.
    /// </summary>
    private static (Int32 Left, Int32 Top) CursorPosition { get => (Console.CursorLeft, Console.CursorTop); set { (Console.CursorLeft, Console.CursorTop) = value; } }

    /// <summary>
    /// Column where the status tag starts; with an 80-column window the title is padded to column
    /// 70.
    /// </summary>
    private static Int32 StatusWidth => Console.WindowWidth - 10;

    private const ConsoleColor PromptColor = ConsoleColor.White;
    private const ConsoleColor AnswerColor = ConsoleColor.Yellow;

    public static Boolean PromptConfirm(string question, Boolean? defaultAnswer = null)
    {
        // The capital letter marks the default: true gives "(Y/n)", false gives "(y/N)", and null
        // gives "(y/n)".
        var usual = defaultAnswer is not null && defaultAnswer.Value ? "Y" : "y";
        var opposit = (defaultAnswer is {} orly && !orly) ? "N" : "n";

        WriteColored(PromptColor, $"{question} ({usual}/{opposit})? ");

        ConsoleKey op;
        ConsoleKeyInfo ki;
        Boolean result;
        // Keys other than Y, N or Enter are ignored without echo, and Enter only counts when a
        // default exists.
        while (true)
        {
            ki = Console.ReadKey(true);
            var key = op = ki.Key;
            if (key == ConsoleKey.Y) { WriteLineColored(AnswerColor, $"Yes"); result = true; }
            else if (key == ConsoleKey.N) { WriteLineColored(AnswerColor, $"No");  result = false; }
            else if (key == ConsoleKey.Enter && defaultAnswer is not null) { WriteLineColored(AnswerColor, ((defaultAnswer.Value) ? "Yes" : "No") ); result = defaultAnswer.Value; }
            else continue;
            break;
        }

        return result;
    }

    public static string PromptSecret(string prompt)
    {
        WriteColored(PromptColor, prompt);
        Console.Write(' ');
        var result = ReadMasked('*');
        return result;
    }

    public static string PromptWithDefault(String prompt, String? defaultValue = default)
    {
        // The default is shown in the prompt only when one was given.
        var di = defaultValue is {} bit ? $"(default: {defaultValue}): " : ": ";
        WriteColored(PromptColor, $"{prompt} {di}");

        // This remembers where the typed answer starts, so a blank answer can be replaced on
        // screen by the default.
        var (left, top) = (CursorPosition);

        var line = Console.ReadLine();

        if (string.IsNullOrWhiteSpace(line) && defaultValue is not null)
        {
            // Returning to the answer's start overwrites the empty input with the default, printed
            // in the answer color.
            CursorPosition = ( left, top );
            WriteLineColored(AnswerColor, defaultValue);
            return defaultValue;
        }

        // Without a default, blank or whitespace input is returned as typed.
        return line;
    }

    public static void RunWithStatusAction(string title, Action action)
    {
        // The spinner is turned off, and the tag is always a green OK once the action returns; an
        // exception still gives [FAILED].
        RunWithStatus(title, () => { action(); return 0; }, (a) => (ConsoleColor.Green, "OK"), true);
    }

    public static void ExecuteWithStatus(string title, Action action)
    {
        RunWithCheck(title, () => { action(); return 0; });
    }
    
    public static T RunWithCheck<T>(string title, Func<T> work, Predicate<T>? check = null)
    {
        // A failed check only changes the tag to a red FAILED; the result is still returned and
        // nothing is thrown.
        return RunWithStatus(title, work, (a) => (check is not null && !check(a)) ? (ConsoleColor.Red, "FAILED") : (ConsoleColor.Green, "OK"));
    }

    public static T RunWithResult<T>(string title, Func<T> work, Func<T, (ConsoleColor Color, string Text)> describe)
    {
        return RunWithStatus(title, work, describe);
    }

    private static T RunWithStatus<T>(string title, Func<T> work, Func<T, (ConsoleColor Color, string Text)> describe, Boolean noSpinner = false)
    {
        var current = Console.ForegroundColor;
        var cst = new CancellationTokenSource();

        Console.CursorVisible = false;
        // The title is padded with dots to StatusWidth - 1 characters plus a space, so p lands at
        // the tag column.
        Console.Write($"{title} ".PadRight(StatusWidth - 1, '.')+" ");
        var p = CursorPosition;
        try
        {
            // The spinner task is not awaited; it runs alongside the work until the token is
            // cancelled.
            if (!noSpinner) SpinAsync(cst.Token, p);
            T result;
            try
            {
                // Moving to the next line keeps the work's output below the title, leaving p free
                // for the spinner and tag.
                Console.WriteLine();
                result = work();
            }
            finally
            {
                // Cancelling in finally stops the spinner whether the work returns or throws,
                // before the tag is drawn at the same spot.
                cst.Cancel();
            }
            var (col, txt) = describe.Invoke(result);
            RunAtPosition(p, () => { WriteColored(col, "[" + txt + "]"); });
            return result;
        }
        catch
        {
            // Exceptions from work or describe reach here: a red [FAILED] is drawn at p and the
            // exception is rethrown.
            Console.ForegroundColor = ConsoleColor.Red;
            RunAtPosition(p, () => { Console.Write("[FAILED]"); });
            throw;
        }
        finally
        {
            Console.ForegroundColor = current;
            Console.CursorVisible = true;
        }
    }

    public static void WriteColored(this ConsoleColor color, String format, params Object?[] args)
    {
        // With no args, the text is written literally, so braces in it are not parsed as format
        // items.
        RunInColor(color, () => { if (args.Length == 0) Console.Write(format); else Console.Write(format, args); });
    }

    public static void WriteLineColored(this ConsoleColor color, String format, params Object?[] args)
    {
        RunInColor(color, () => { if (args.Length == 0) Console.WriteLine(format); else Console.WriteLine(format, args); });
    }

    private static String ReadMasked(char mask)
    {
        var buffer = new System.Text.StringBuilder();
        String result;
        do
        {
            var ki = Console.ReadKey(true);
            switch (ki.Key)
            {
                case ConsoleKey.Enter: 
                    Console.WriteLine(); 
                    result = buffer.ToString();
                    return result;
                default:
                    // Keys without a character, such as function keys, give '\0' and are ignored;
                    // any other character is stored and echoed as the mask.
                    if (ki.KeyChar != '\0')
                    {
                        Console.Write(mask);
                        buffer.Append(ki.KeyChar);
                    }
                    break;
                case ConsoleKey.Backspace:
                case ConsoleKey.LeftArrow:
                    // An empty buffer ignores the key; otherwise the last character is dropped and
                    // its mask is blanked by stepping back, writing a space and stepping back
                    // again.
                    if (buffer.Length > 0)
                    {
                        buffer.Length--;
                        Console.CursorLeft--;
                        Console.Write(' ');
                        Console.CursorLeft--;
                    }
                    break;
            }
        } while (true);
    }

    private static Task SpinAsync(CancellationToken token, (Int32 Left, Int32 Top) position)
    {
        async Task On(CancellationToken cst, (Int32 Left, Int32 Top) p)
        {
            var dots = "|/-\\";
            var t = 0;
            // This first frame runs at the current cursor, which is still p because the async
            // method runs synchronously up to its first await.
            Console.Write(dots[t]);
            while (!cst.IsCancellationRequested)
            {
                // The delay starts before drawing, so a frame is drawn about every 100 ms,
                // whatever the drawing takes; t cycles 0,1,2,3,0.
                var task = Task.Delay(100, cst).ConfigureAwait(false);
                RunAtPosition(p, () => { Console.Write(dots[t]); });
                t = (t + 1) % dots.Length;
                await task;
            }
        }

        return On(token, position);
    }

    public static void RunInColor(ConsoleColor color, Action action)
    {
        var current = Console.ForegroundColor;
        jlp(() => { Console.ForegroundColor = current; }, () => { Console.ForegroundColor = color; action(); });
    }

    private static void RunAtPosition((Int32 Left, Int32 Top) position, Action action)
    {
        // Console.Out's writes lock on the writer itself, so holding it keeps other threads' output
        // from landing between the save, the draw and the restore.
        lock (Console.Out)
        {
            // The cursor the caller was using is saved so that, once drawing at the target
            // position is done, the first lambda can put it back and normal output continues where
            // it stopped.
            var saved = CursorPosition;
            jlp(() => { CursorPosition = saved; }, () => { CursorPosition = position; action(); });
        }
    }
}
