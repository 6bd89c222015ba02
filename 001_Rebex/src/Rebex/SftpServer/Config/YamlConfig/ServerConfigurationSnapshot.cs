/*
 * Records the outcome of one configuration load, tagged with a version number: a load failure, a
 * validation failure or a successful conversion. Properties can be set only through the factory
 * methods, and Missing stands for the case with neither YAML nor a load error. ConfigOrFail gives
 * callers a single way to get the runtime configuration and rethrows the stored failure when there
 * is none.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
    /// <summary>
    /// Snapshot of the applied server configuration. Contains all versions of the configuration - from the YAML file, loaded from the YAML
    /// file, processed and validated.
    /// </summary>
    public class ServerConfigurationSnapshot
    {
        /// <summary>
        /// A special snapshot representing a missing/unparseable configuration
        /// </summary>
        public static readonly ServerConfigurationSnapshot Missing = new ServerConfigurationSnapshot();

        /// <summary>
        /// The constructor is private, so every instance is either Missing or comes from a factory,
        /// which keeps the combinations of set properties consistent.
        /// </summary>
        private ServerConfigurationSnapshot() { }

        /// <summary>
        /// For a load failure no YAML object exists, so only the version and the exception are
        /// kept. A null exception throws at once.
        /// </summary>
        public static ServerConfigurationSnapshot YamlError(int version, Exception yamlConfigLoadException)
            => new ServerConfigurationSnapshot
            {
                Version = version,
                YamlConfigLoadException = yamlConfigLoadException ?? throw new ArgumentNullException(nameof(yamlConfigLoadException)),
            };

        public static ServerConfigurationSnapshot ValidationError(int version, ServerConfigurationYaml yaml, Exception yamlValidationError)
            => new ServerConfigurationSnapshot
            {
                Version = version,
                YamlConfig = yaml ?? throw new ArgumentNullException(nameof(yaml)),
                YamlConfigValidationException = yamlValidationError ?? throw new ArgumentNullException(nameof(yamlValidationError)),
            };

        public static ServerConfigurationSnapshot Ok(int version, ServerConfigurationYaml yaml, ServerConfiguration config)
            => new ServerConfigurationSnapshot
            {
                Version = version,
                YamlConfig = yaml ?? throw new ArgumentNullException(nameof(yaml)),
                Config = config ?? throw new ArgumentNullException(nameof(config)),
            };

        /// <summary>
        /// Missing counts as missing, and so does any instance without YAML or a load exception. A
        /// load failure does not count, because its exception is set. Validation-error and Ok
        /// snapshots both carry YamlConfig, so they are not missing either.
        /// </summary>
        public bool IsMissing => YamlConfig == null && YamlConfigLoadException == null;

        public int Version { get; private set; }

        public ServerConfigurationYaml YamlConfig { get; private set; }

        public Exception YamlConfigLoadException { get; private set; }

        public Exception YamlConfigValidationException { get; private set; }

        public ServerConfiguration Config { get; private set; }

        public ServerConfiguration ConfigOrFail()
        {
            // Throws the stored exception object itself, checking the load error before the
            // validation error. With neither, a missing snapshot gets a descriptive error instead.
            return Config ?? throw (
                YamlConfigLoadException ??
                YamlConfigValidationException ??
                (IsMissing ? new InvalidOperationException("Configuration file is missing") : new InvalidOperationException("This shouldn't happen"))
            );
        }
    }
}
