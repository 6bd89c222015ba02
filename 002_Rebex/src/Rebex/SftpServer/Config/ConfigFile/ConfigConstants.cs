/*
 * Holds the defaults and validation rules used when reading the configuration file: password
 * hashing, the SFTP binding, algorithm lists, the username pattern, log levels, the SSH software
 * version check and account lockout. The reference-type defaults are single shared static
 * instances, so every reader gets the same object.
 */
using System.Net;
using System.Text.RegularExpressions;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.Security.Cryptography;
using Serilog.Events;
using System;

namespace Rebex.SftpServer.Config.ConfigFile
{
    internal static class ConfigConstants
    {
        // Password hashing configuration
        public const HashingAlgorithmId DefaultHashingAlgorithm = HashingAlgorithmId.SHA512;
        public const string AllowedPasswordHashAlgorithmErrorMessage = "Password hash algorithm must be SHA256, SHA384 or SHA512";
        /// <summary>
        /// Only the three SHA-2 variants pass; the default SHA512 is one of them, so the default
        /// always validates.
        /// </summary>
        public static bool IsAllowedPasswordHashAlgorithm(HashingAlgorithmId a) => a == HashingAlgorithmId.SHA256 || a == HashingAlgorithmId.SHA384 || a == HashingAlgorithmId.SHA512;

        // Translated config structure
        public static readonly IPAddress DefaultSshIPAddress = IPAddress.Any;
        public static readonly int? DefaultLogMaxFileCount = null;
        /// <summary>
        /// Listens on port 22 on every IPv4 address, since IPAddress.Any is 0.0.0.0.
        /// </summary>
        public static readonly SftpBindingSection DefaultSftpBinding = new SftpBindingSection(new IPEndPoint(DefaultSshIPAddress, 22), true, true);
        /// <summary>
        /// Each algorithm list holds a single token rather than individual algorithm names.
        /// </summary>
        public static readonly string[] DefaultEncryptionAlgsNonExpanded = new[] { "__INTERMEDIATE" };
        public static readonly string[] DefaultHostKeyAlgsNonExpanded = new[] { "__INTERMEDIATE" };
        public static readonly string[] DefaultKexAlgsNonExpanded = new[] { "__INTERMEDIATE" };
        public static readonly string[] DefaultMacAlgsNonExpanded = new[] { "__INTERMEDIATE" };

        // Default usernames
        public const string UsernameRegexStringDefault = @"^[a-zA-Z0-9_\@\-\.]{1,128}$";

        // Logging config
        public const LogEventLevel ServerMinLogLevelDefault = LogEventLevel.Warning;
        public const LogEventLevel AccessMinLogLevelDefault = LogEventLevel.Information;

        // SSH
        public const string SshSoftwareVersionRegexString = @"^[\w\.]*$";
        /// <summary>
        /// With ECMAScript, \w means only [a-zA-Z0-9_], so "1.0_beta" passes but "1.0-beta" fails.
        /// </summary>
        public static readonly Regex SshSoftwareVersionRegex = new Regex(SshSoftwareVersionRegexString, RegexOptions.Compiled | RegexOptions.ECMAScript);
        public const string SshSoftwareVersionRegexExplained = "Custom software version must contain only alphanumeric characters, underscores (_) or periods (.)";
        public static readonly IPEndPoint DefaultSshTunnelingEndpoint = new IPEndPoint(IPAddress.Any, 22);

        /// <summary>
        /// Defaults: both periods are 15 minutes and the nullable threshold is 10.
        /// </summary>
        public static readonly TimeSpan DefaultAccountLockoutDuration = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan DefaultAccountResetCounterPeriod = TimeSpan.FromMinutes(15);
        public static readonly int? DefaultAccountLockoutThreshold = 10;
    }
}
