/*
 * Holds the configuration sections of an SSH/SFTP server as plain mutable classes, each property
 * backed by a private field that is hidden from the debugger. SshSection carries algorithm lists
 * and two strings. The shell and tunnelling sections each carry an enabled flag, and tunnelling
 * also carries a list of bindings. UsersSection covers password hashing and username matching. Its
 * UsernamePattern and UsernameRegex properties share one field, and the ignore attributes let YAML
 * handle only the pattern string and JSON skip it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Rebex.Security.Cryptography;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
    public class SshSection
    {
        /// <summary>
        /// Each algorithm list defaults to the single entry "__INTERMEDIATE", and a setter replaces
        /// the whole array. Getters and setters pass the array reference itself, so a caller that
        /// edits an element changes this section's list.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] encryptionAlgorithms = new string[1]
        {
            "__INTERMEDIATE"
        };

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] hostKeyAlgorithms = new string[1]
        {
            "__INTERMEDIATE"
        };

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] kexAlgorithms = new string[1]
        {
            "__INTERMEDIATE"
        };

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string[] macAlgorithms = new string[1]
        {
            "__INTERMEDIATE"
        };

        /// <summary>
        /// shellHostName and softwareVersion start as null, and their setters accept any value
        /// without checking it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string shellHostName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string softwareVersion;

        public string SoftwareVersion
        {
            get
            {
                return softwareVersion;
            }
            set
            {
                softwareVersion = value;
            }
        }

        public string[] EncryptionAlgorithms
        {
            get
            {
                return encryptionAlgorithms;
            }
            set
            {
                encryptionAlgorithms = value;
            }
        }

        public string[] HostKeyAlgorithms
        {
            get
            {
                return hostKeyAlgorithms;
            }
            set
            {
                hostKeyAlgorithms = value;
            }
        }

        public string[] KexAlgorithms
        {
            get
            {
                return kexAlgorithms;
            }
            set
            {
                kexAlgorithms = value;
            }
        }

        public string[] MacAlgorithms
        {
            get
            {
                return macAlgorithms;
            }
            set
            {
                macAlgorithms = value;
            }
        }

        public string ShellHostName
        {
            get
            {
                return shellHostName;
            }
            set
            {
                shellHostName = value;
            }
        }
    }
    /// <summary>
    /// The shell flag starts false, so the shell is off unless the configuration sets it.
    /// </summary>
    public class SshShellSection
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool enabled;

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }
    }
    public class SshTunnellingSection
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool enabled;

        /// <summary>
        /// Starts as an empty array, so a fresh instance reports no bindings rather than null,
        /// although the setter still accepts null.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private BindingSection[] bindings = new BindingSection[0];

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }

        public BindingSection[] Bindings
        {
            get
            {
                return bindings;
            }
            set
            {
                bindings = value;
            }
        }
    }
    public class UsersSection
    {
        /// <summary>
        /// The passwordHashAlgorithm field below is not initialized from this constant and starts
        /// at the enum's default value.
        /// </summary>
        public const HashingAlgorithmId DefaultHashingAlgorithm = HashingAlgorithmId.SHA512;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Regex usernameRegex;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private HashingAlgorithmId passwordHashAlgorithm;

        /// <summary>
        /// The salt size starts at 0, and the setter applies no range check.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int passwordSaltSize;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool usernameCaseSensitive = true;

        public HashingAlgorithmId PasswordHashAlgorithm
        {
            get
            {
                return passwordHashAlgorithm;
            }
            set
            {
                passwordHashAlgorithm = value;
            }
        }

        public int PasswordSaltSize
        {
            get
            {
                return passwordSaltSize;
            }
            set
            {
                passwordSaltSize = value;
            }
        }

        /// <summary>
        /// DefaultValue(true) matches the field initializer. ScalarStyle.Plain makes YAML write the
        /// flag as an unquoted true or false.
        /// </summary>
        [DefaultValue(true)]
        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public bool UsernameCaseSensitive
        {
            get
            {
                return usernameCaseSensitive;
            }
            set
            {
                usernameCaseSensitive = value;
            }
        }

        /// <summary>
        /// The getter returns null when no regex is set. Otherwise it returns the source pattern,
        /// so setting "^[a-z]+$" reads back "^[a-z]+$". The setter builds a Regex with default
        /// options, so an invalid pattern or a null value throws. UsernameCaseSensitive is not
        /// folded into the regex here.
        /// </summary>
        [JsonIgnore]
        public string UsernamePattern
        {
            get
            {
                return UsernameRegex?.ToString();
            }
            set
            {
                UsernameRegex = new Regex(value);
            }
        }

        /// <summary>
        /// The setter accepts null, and doing so also makes UsernamePattern read as null.
        /// </summary>
        [YamlIgnore]
        public Regex UsernameRegex
        {
            get
            {
                return usernameRegex;
            }
            set
            {
                usernameRegex = value;
            }
        }
    }
}
