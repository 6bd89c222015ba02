using Rebex.Security.Cryptography;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
    /// <summary>
    /// Users configuration.
    /// </summary>
    public class UsersSection
    {
        /// <summary>
        /// Default hashing algorithm for storing passwords.
        /// </summary>
        public const HashingAlgorithmId DefaultHashingAlgorithm = HashingAlgorithmId.SHA512;

        /// <summary>
        /// This field starts as the enum's zero value, not DefaultHashingAlgorithm, so the SHA512
        /// default depends on the value being supplied during loading.
        /// </summary>
        private HashingAlgorithmId _passwordHashAlgorithm;
        /// <summary>
        /// Zero until configured; no range is checked in this class.
        /// </summary>
        private int _passwordSaltSize;
        private bool _usernameCaseSensitive;
        private Regex _usernameRegex;

        /// <summary>
        /// Hashing algorithm that is used to hash passwords stored into the users database.
        /// Defaults to SHA512.
        /// </summary>
        public HashingAlgorithmId PasswordHashAlgorithm { get => _passwordHashAlgorithm; set => _passwordHashAlgorithm = value; }

        /// <summary>
        /// Salt size (in bytes) used for hashing passwords.
        /// </summary>
        public int PasswordSaltSize { get => _passwordSaltSize; set => _passwordSaltSize = value; }

        /// <summary>
        /// Whether username should be compared in case sensitive manner.
        /// </summary>
        [DefaultValue(true)] // Yaml deserializer does not recognize defaults from class initialization
        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public bool UsernameCaseSensitive { get => _usernameCaseSensitive; set => _usernameCaseSensitive = value; }

        /// <summary>
        /// Sets a regular expression for username pattern validation.
        /// NOTE: Either <see cref="UsernamePattern"/> or <see cref="UsernameRegex"/> may be set at same time.
        /// </summary>
        [JsonIgnore]
        public string UsernamePattern { get => UsernameRegex?.ToString(); set => UsernameRegex = new Regex(value); }

        /// <summary>
        /// Sets a regular expression for username pattern validation.
        /// NOTE: Either <see cref="UsernamePattern"/> or <see cref="UsernameRegex"/> may be set at same time.
        /// </summary>
        [YamlIgnore]
        public Regex UsernameRegex { get => _usernameRegex; set => _usernameRegex = value; }
    }
}
