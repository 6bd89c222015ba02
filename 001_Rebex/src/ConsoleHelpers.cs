/*
 * Console helpers that read a password with each key masked, ask for a new password twice and
 * accept it only when both entries match, and split a command-line string into arguments using the
 * Windows shell parser. PromptNewPassword calls ReadPassword once per entry. SplitCommandLine
 * stands apart: it copies native strings into managed ones and frees the native block itself.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class ConsoleHelpers
{
    [DllImport("shell32.dll", SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

    public static string ReadPassword()
    {
        // When DisposableScope reports tracking at ReadOnly level, no key is read and
        // DisposableScope.DefaultLetters is returned instead.
        if (DisposableScope.IsTracked(AccessLevel.ReadOnly))
            return DisposableScope.DefaultLetters;

        var password = new StringBuilder();
        while (true)
        {
            ConsoleKeyInfo keyInfo;
            try
            {
                keyInfo = Console.ReadKey(true);
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine();
                // ReadKey throws this when console input is redirected; the error is logged and
                // registered through LogError before being thrown again.
                throw new InvalidOperationException("Unable to read from console - try using winpty.", ex).LogError();
            }
            if (keyInfo.Key == ConsoleKey.Backspace)
            {
                if (password.Length > 0)
                {
                    // Backspace on an empty buffer is ignored; otherwise the last star is erased
                    // by moving back, writing a space and moving back again.
                    Console.Write("\b \b");
                    password.Length--;
                }
            }
            else if (keyInfo.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return password.ToString();
            }
            else
            {
                // Every other key, arrows and function keys included, is echoed as a star and its
                // KeyChar is appended even when that character is '\0'.
                Console.Write('*');
                password.Append(keyInfo.KeyChar);
            }
        }
    }


    public static string PromptNewPassword(string prompt = "Enter password: ", string retypePrompt = "Retype password: ", string mismatchMessage = "Passwords do not match!")
    {
        // Both prompts are right-aligned to the longer one, e.g. the default 16 and 17 characters
        // pad the first prompt to 17 so the typed stars line up.
        var maxLength = Math.Max(prompt.Length, retypePrompt.Length);
        Console.Write(prompt.PadLeft(maxLength));
        var firstInput = ReadPassword();
        Console.Write(retypePrompt.PadLeft(maxLength));
        var secondInput = ReadPassword();
        var isEqual = firstInput == secondInput;
        if (!isEqual)
        {
            Console.WriteLine(mismatchMessage);
            // A mismatch yields null rather than an empty string, so callers must test for null.
            return null;
        }
        else return firstInput;
    }

    public static string[] SplitCommandLine(string commandLine)
    {
        var argv = CommandLineToArgvW(commandLine, out int argc);
        // A zero pointer signals failure; Win32Exception picks up the error code recorded because
        // SetLastError is true.
        if (argv == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        try
        {
            string[] args = new string[argc];
            for (var i = 0; i < args.Length; i++)
            {
                // argv points to argc native string pointers, so entry i sits at byte offset i *
                // IntPtr.Size, e.g. 16 for i = 2 on a 64-bit process.
                var p = System.Runtime.InteropServices.Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                args[i] = System.Runtime.InteropServices.Marshal.PtrToStringUni(p);
            }
            return args;
        }
        finally
        {
            // Runs in finally so the native block is released even when copying throws; the
            // returned strings are already managed copies.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(argv);
        }
    }
}
