/*
 * Implements the add, list, delete and update user commands of a command-line tool by applying
 * parsed option objects to a UserManager. AddUser builds a new User and UpdateUser fetches an
 * existing one. Each applies the password, role, path-mapping and public key options, then passes
 * the user back with Add or Update. Key files are read through LoadPublicKeys, which logs every
 * failing file and then throws. ListUsers pairs each user with the login history store and uses
 * the lockout policy to colour locked-out accounts. Inconsistent authentication settings only
 * produce warnings and do not stop a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Users;
using Serilog;

/// <summary>
/// CLI commands implementations.
/// </summary>
public class UserCommands
{
    private readonly UserManager _userManager;
    /// <summary>
    /// Used only by ListUsers, together with a user's login history, to decide whether that user is
    /// currently locked out.
    /// </summary>
    private readonly AccountLockoutPolicy _accountLockoutPolicy;
    private readonly ILoginHistoryStore _loginHistoryStore;

    /// <summary>
    /// Every dependency is required; a null argument throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    public UserCommands(UserManager userManager, AccountLockoutPolicy alp, ILoginHistoryStore lhStore)
    {
        _accountLockoutPolicy = alp ?? throw new ArgumentNullException(nameof(alp));
        _loginHistoryStore = lhStore ?? throw new ArgumentNullException(nameof(lhStore));
        _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
    }

    /// <summary>
    /// Adds user to the list of users.
    /// </summary>
    /// <param name="commandLine"></param>
    public void AddUser(UserAddCliOptions commandLine)
    {
        User user = new User(commandLine.Username);


        string? password = commandLine.Password;
        // The prompt runs only when neither key paths nor a password were given. The loop repeats
        // until a non-blank password is entered, so the user is never created with no credential
        // option at all.
        if ((commandLine.Keys == null || !commandLine.Keys.Any()) && password == null)
        {
            while (string.IsNullOrWhiteSpace(password))
                password = ConsoleHelpers.PromptNewPassword("Enter password: ", "Retype password: ", "Passwords do not match!");
        }

        if (password != null)
        {
            // A password that conflicts with the chosen authentication mode is still stored; the
            // mismatch is only logged as a warning.
            if (commandLine.PasswordAuth == AuthenticationMode.Disabled)
                Log.Warning("Password will be set but password authentication is disabled.");
            _userManager.SetUserPassword(user, password);
        }
        else if (commandLine.PasswordAuth == AuthenticationMode.Required)
            Log.Warning("Password is not set but password authentication is required");

        // Null key paths become an empty array, so the Length check below is safe. A key file that
        // fails to load throws here, before _userManager.Add runs, so no user is added.
        user.Keys = commandLine.Keys != null ? LoadPublicKeys(commandLine.Keys).ToArray() : Array.Empty<PublicKeySection>();

        if (user.Keys.Length > 0)
        {
            if (commandLine.KeyAuth == AuthenticationMode.Disabled)
                Log.Warning("Key(s) will be set but key authentication is disabled");
        }
        else if (commandLine.KeyAuth == AuthenticationMode.Required)
            Log.Warning("No keys will be set but key authentication is required");

        // An unspecified mode defaults to Enabled. The warnings above compare the raw option, so
        // leaving a mode unset never triggers them.
        user.PasswordAuth = commandLine.PasswordAuth ?? AuthenticationMode.Enabled;
        user.PublicKeyAuth = commandLine.KeyAuth ?? AuthenticationMode.Enabled;

        bool webadmin = commandLine.WebAdmin;
        if (webadmin)
            user.Roles.Add("webadmin");

        if (commandLine.RootDirectory != null)
        {
            // The virtual root "/" maps to the given directory. An explicit SetFileAccess wins;
            // otherwise ReadOnly selects Read and anything else selects All.
            var mapping = new PathMapping("/", commandLine.RootDirectory, commandLine.SetFileAccess ?? (commandLine.ReadOnly ? FileAccessRights.Read : FileAccessRights.All));
            ConfigPaths.WarnIfFolderAccessInsufficient(mapping.PhysicalPath, mapping.FileAccess);
            user.PathMappings.Add(mapping);
        }
        else
        {
            // With no root directory, no mapping is added. The {Command} placeholder in this
            // warning is filled with "path".
            Log.Warning("No root directory selected - user will be able to log in using SFTP or SCP but will only see an empty folder. Consider adding directories using {Command} command.", "path");
        }

        // The user is added only after it is fully built.
        _userManager.Add(user);
    }

    /// <summary>
    /// Lists users in configured in the server.
    /// </summary>
    public void ListUsers(UserListCliOptions commandLine)
    {
        IReadOnlyCollection<User> users = _userManager.AllUsers();
        IReadOnlyCollection<UserLoginHistory> loginHistories = _loginHistoryStore.GetAll();

        // Returning early also avoids Max below, which throws InvalidOperationException on an
        // empty sequence.
        if (users.Count == 0)
            return;

        // The longest name sets the column width. For example, with "al" and "bobby" the width is
        // 5, so "al" is padded to "al   " and the mappings line up.
        int maxNameLength = users.Max(u => u.Username.Length);

        foreach (User user in users)
        {
            // History is matched to the user ignoring case. A user with no history is treated as
            // not locked out.
            UserLoginHistory? loginHistory = loginHistories.FirstOrDefault(l => string.Equals(l.Username, user.Username, StringComparison.InvariantCultureIgnoreCase));
            bool isLockedOut = loginHistory?.IsLockedOut(_accountLockoutPolicy) ?? false;
            // Non-verbose output shows only the name, in red when the account is locked out.
            if (!commandLine.Verbose)
            {
                ConsoleHelper.WriteLineColored(isLockedOut ? ConsoleColor.Red : ConsoleColor.White, $" {user.Username}");
                continue;
            }
            else
            {
                // Red for a locked-out account takes precedence over yellow for a webadmin. Admins
                // are also marked with a leading "*" below.
                ConsoleColor userColor = isLockedOut ? ConsoleColor.Red : (user.Roles.Contains("webadmin") ? ConsoleColor.Yellow : ConsoleColor.White);
                bool isAdmin = user.Roles.Contains("webadmin");

                string name = user.Username.PadRight(maxNameLength);
                if (!isAdmin)
                    ConsoleHelper.WriteColored(userColor, $"  {name}  ");
                else
                    ConsoleHelper.WriteColored(userColor, $"* {name}  ");

                // All of the user's mappings go on the same line, separated by commas, and the
                // line ends after the last one.
                for (int i = 0; i < user.PathMappings.Count; i++)
                {
                    if (i > 0)
                        Console.Write(", ");
                    PrintPathMapping(user.PathMappings[i]);
                }
                Console.WriteLine();
            }
        }
    }

    /// <summary>
    /// Custom command to delete user.
    /// </summary>
    /// <param name="commandLine"></param>
    public void DeleteUser(UserDeleteCliOptions commandLine)
    {
        // An unknown username is not treated as an error; it is only logged at Information level.
        bool removed = _userManager.TryRemove(commandLine.Username);
        if (removed)
        {
            Log.Information("Removed user {Username}.", commandLine.Username);
        }
        else
        {
            Log.Information("User {Username} was not found.", commandLine.Username);
        }
    }

    /// <summary>
    /// A filter component selects a key if it is "*" (every key), a case-sensitive prefix of the
    /// fingerprint string, or the algorithm name ignoring case.
    /// </summary>
    bool KeyComponentsMatch(PublicKeySection key, string component)
    {
        if (component == "*")
            return true;
        if (key.FingerprintString.StartsWith(component))
            return true;
        if (String.Equals(key.Algorithm, component, StringComparison.InvariantCultureIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// Parses the specified public key files to PublicKeySection instances.
    /// </summary>
    ICollection<PublicKeySection> LoadPublicKeys(IEnumerable<string> keysPaths)
    {
        // Each path is attempted before failing, so every bad file gets logged. A single file can
        // contribute several keys.
        List<PublicKeySection> keys = new List<PublicKeySection>();
        List<Exception> exceptions = new List<Exception>();

        //parse keys
        foreach (string path in keysPaths)
        {
            try
            {
                keys.AddRange(PublicKeySection.LoadFromFile(path));
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
        }

        //something wrong? throw an exception
        if (exceptions.Count > 0)
        {
            foreach (var ex in exceptions)
            {
                Log.Error(ex.Message);
            }
            // Only the first exception is rethrown; the others appear only in the log.
            throw ExceptionTracker.Register(exceptions[0]);
        }

        return keys;
    }

    /// <summary>
    /// Updates user.
    /// </summary>
    public void UpdateUser(UserUpdateCliOptions commandLine)
    {
        //update user
        if (_userManager.TryGet(commandLine.Username, out User user))
        {
            // The username is prepended as the first structured argument so that it fills
            // {Username}. The caller's arguments follow in order, e.g. LogChange("adding role
            // {Role:l}", "webadmin") logs with [username, "webadmin"].
            void LogChange(string change, params object[] args)
            {
                object[] allArgs = new object[args.Length + 1];
                Array.Copy(args, 0, allArgs, 1, args.Length);
                allArgs[0] = commandLine.Username;
                Log.Information("Updating user {Username:l}: " + change, allArgs);
            }

            // Puts the key description template inside the change text and supplies size,
            // algorithm and fingerprint in that placeholder order.
            void LogKeyChange(PublicKeySection key, Func<string, string> formatChange)
            {
                string change = formatChange("{KeySize}-bit {KeyAlg:l} ({KeyFingerprint:l})");
                LogChange(change, key.Size, key.Algorithm, key.FingerprintString);
            }

            // If removal and prompting are both requested, removal runs first and the prompted
            // result decides the final state. The else-if below ignores an explicit Password
            // whenever prompting is requested.
            if (commandLine.RemovePassword)
            {
                LogChange("disabling password authentication");
                user.RemovePassword();
            }
            if (commandLine.PromptForPassword)
            {
                // The entered password is trimmed. A blank entry removes the password instead of
                // storing an empty one.
                string password = ConsoleHelpers.PromptNewPassword("Enter password: ", "Retype password: ", "Passwords do not match!").Trim();
                if (string.IsNullOrWhiteSpace(password))
                {
                    LogChange("disabling password authentication");
                    user.RemovePassword();
                }
                else
                {
                    _userManager.SetUserPassword(user, password);
                    LogChange("changing password");
                }
            }
            else if (commandLine.Password != null)
            {
                _userManager.SetUserPassword(user, commandLine.Password);
                LogChange("changing password");
            }

            //update auth. methods
            if (commandLine.PasswordAuth != null)
            {
                user.PasswordAuth = commandLine.PasswordAuth.Value;
            }

            if (commandLine.WebAdmin)
            {
                if (!user.Roles.Contains("webadmin"))
                {
                    user.Roles.Add("webadmin");
                    LogChange("adding role {Role:l}", "webadmin");
                }
            }

            // If both WebAdmin and NoAdmin are given, the role is added above and then removed
            // here, so the user ends up without it.
            if (commandLine.NoAdmin)
            {
                if (user.Roles.Contains("webadmin"))
                {
                    LogChange("removing role {Role:l}", "webadmin");
                    user.Roles.Remove("webadmin");
                }
            }

            //remove keys
            if (commandLine.RemoveKeys != null && commandLine.RemoveKeys.Any())
            {
                // Keys are changed in a fixed order: removal first, then replacement with SetKeys,
                // then AddKeys.
                PublicKeySection[] keysToRemove = user.Keys.Where(k => commandLine.RemoveKeys.Any(component => KeyComponentsMatch(k, component))).ToArray();
                foreach (var key in keysToRemove)
                {
                    LogKeyChange(key, literal => $"removing public key {literal}");
                }
                user.Keys = user.Keys.Except(keysToRemove).ToArray();
            }

            //set keys (replace all keys with the ones given)
            if (commandLine.SetKeys != null && commandLine.SetKeys.Any())
            {
                var newKeys = LoadPublicKeys(commandLine.SetKeys);

                // Keys are compared by public key with IsSame. For example, existing {A,B} and new
                // {B,C} give unchanged {B}, removed {A}, added {C} and a result of {B,C}.
                var unchangedKeys = user.Keys.Where(k => newKeys.Any(e => e.PublicKey.IsSame(k.PublicKey))).ToArray();
                var removedKeys = user.Keys.Except(unchangedKeys).ToArray();
                var addedKeys = newKeys.Where(k => !unchangedKeys.Any(e => e.PublicKey.IsSame(k.PublicKey))).ToArray();

                foreach(var key in unchangedKeys)
                {
                    LogKeyChange(key, literal => $"key {literal} already exists");
                }

                foreach(var key in removedKeys)
                {
                    LogKeyChange(key, literal => $"removing key {literal}");
                }

                foreach (var key in addedKeys)
                {
                    LogKeyChange(key, literal => $"adding key {literal}");
                }

                user.Keys = user.Keys.Except(removedKeys).Concat(addedKeys).ToArray();
            }

            //add new keys (if not already present)
            if (commandLine.AddKeys != null && commandLine.AddKeys.Any())
            {
                var newKeys = LoadPublicKeys(commandLine.AddKeys);
                // Only keys not already on the user are appended. Keys already present are logged
                // as existing and left unchanged.
                var added = newKeys.Where(k => !user.Keys.Any(e => e.PublicKey.IsSame(k.PublicKey))).ToArray();
                var unchanged = newKeys.Except(added);
                foreach (var key in added)
                {
                    LogKeyChange(key, literal => $"adding key {literal}");
                }
                foreach (var key in unchanged)
                {
                    LogKeyChange(key, literal => $"key {literal} already exists");
                }
                user.Keys = user.Keys.Concat(added).ToArray();
            }


            //update key auth. methods
            if (commandLine.KeyAuth != null)
            {
                user.PublicKeyAuth = commandLine.KeyAuth.Value;
            }

            // Reached only if no step threw; a failing key file ends the command before this
            // point.
            _userManager.Update(user);
        }
        else
        {
            // An unknown username ends the command with KeyNotFoundException, passed through
            // ExceptionTracker.LogErrorMessage.
            throw ExceptionTracker.LogErrorMessage(new KeyNotFoundException($"User {commandLine.Username} cannot be found."));
        }
    }

    /// <summary>
    /// Writes "virtual =&gt; physical" without a newline, so the caller ends the line.
    /// </summary>
    internal static void PrintPathMapping(PathMapping mapping)
    {
        ConsoleHelper.WriteColored(ConsoleColor.Cyan, mapping.VirtualPath);
        Console.Write(" => ");
        ConsoleHelper.WriteColored(ConsoleColor.White, mapping.PhysicalPath);
    }
}
