using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig.Validators;
using Rebex.SftpServer.Util;
using Rebex.SftpServer.Util.Serialization;
using FluentValidation;

namespace Rebex.SftpServer.Config.YamlConfig
{
    /// <summary>
    /// YAML-based server configuration repository.
    /// Also supports live reload of configuration when file is changed on disk.
    /// </summary>
    public class YamlConfigurationRepository : IDisposable
    {
        private FileWatcher _watcher;
        private readonly bool _ensureExistsAndValid;

        //backing field of the current configuration
        private ServerConfigurationSnapshot _configuration;
        /// <summary>
        /// Gets the current configuration
        /// </summary>
        public ServerConfigurationSnapshot Configuration
        {
            get => _configuration;
            private set => _configuration = value;
        }
        private EventHandler<ServerConfigurationSnapshot> _configurationChanged;
        /// <summary>
        /// Occurs when the configuration has been validated and changed
        /// </summary>
        public event EventHandler<ServerConfigurationSnapshot> ConfigurationChanged
        {
            add
            {
                EventHandler<ServerConfigurationSnapshot> prev, curr;
                do
                {
                    prev = _configurationChanged;
                    curr = (EventHandler<ServerConfigurationSnapshot>) Delegate.Combine(prev, value);
                } while (Interlocked.CompareExchange(ref _configurationChanged, curr, prev) != prev);
            }
            remove
            {
                EventHandler<ServerConfigurationSnapshot> prev, curr;
                do
                {
                    prev = _configurationChanged;
                    curr = (EventHandler<ServerConfigurationSnapshot>)Delegate.Remove(prev, value);
                } while (Interlocked.CompareExchange(ref _configurationChanged, curr, prev) != prev);
            }
        }

        /// <summary>
        /// Initializes instance of <see cref="YamlConfigurationRepository"/>
        /// </summary>
        /// <param name="configLocation">Path to configuration file (may be empty or non-existent)</param>
        /// <param name="watchForChanges">When <c>true</c>, monitors
        /// the <paramref name="configLocation"/> file for changes and internally
        /// reloads the configuration when a change is detected</param>
        /// <param name="ensureExistsAndValid">
        /// If <c>true</c> and the configuration file does not exist or is invalid, an
        /// exception is thrown. Otherwise, the configuration will simply report invalid state.
        /// </param>
        public YamlConfigurationRepository(
            string configLocation,
            bool watchForChanges,
            bool ensureExistsAndValid)
        {
            // The watcher reports the file's content as a snapshot or its deletion; all
            // configuration state changes arrive through these two callbacks.
            _watcher = new FileWatcher(configLocation, watchForChanges, true, OnServerConfigurationChanged,
                OnServerConfigurationDeleted);
            _ensureExistsAndValid = ensureExistsAndValid;
        }

        private void OnServerConfigurationChanged(ByteBlocks snapshot)
        {
            ServerConfigurationYaml configurationYaml;

            try
            {
                configurationYaml = ParseServerConfiguration(snapshot.First);
            }
            catch (Exception ex)
            {
                // The snapshot is published before rethrowing, so Configuration reports the YAML
                // error even when the exception propagates.
                SetConfiguration(ServerConfigurationSnapshot.YamlError(snapshot.Length, ex));

                if (_ensureExistsAndValid)
                    throw;
                return;
            }

            try
            {
                var validator = new ServerConfigurationYamlValidator();
                validator.ValidateAndThrow(configurationYaml);
            }
            catch (Exception ex)
            {
                // Parsing succeeded here, so the parsed YAML travels with the validation error for
                // inspection.
                SetConfiguration(ServerConfigurationSnapshot.ValidationError(snapshot.Length, configurationYaml, ex));

                if (_ensureExistsAndValid)
                    throw;
                return;
            }

            // Conversion to the runtime configuration happens only after both parsing and
            // validation succeeded.
            var configuration = configurationYaml.ToConfiguration();
            SetConfiguration(ServerConfigurationSnapshot.Ok(snapshot.Length, configurationYaml, configuration));
        }

        private void OnServerConfigurationDeleted()
        {
            // Missing is published first, so subscribers see the deletion even when the exception
            // below is thrown.
            SetConfiguration(ServerConfigurationSnapshot.Missing);

            if (_ensureExistsAndValid)
                throw ExceptionFactory.Fail(
                    new FileNotFoundException("Configuration does not exist"),
                    "Configuration file {path:l} does not exist. If this is a new installation, use {cmd:l} to create one or copy {from:l} to {to:l}.",
                    AppPaths.ConfigFolderName + "/config.yaml",
                    "pritemex.exe install",
                    AppPaths.ConfigFolderName + "/config-default.yaml",
                    AppPaths.ConfigFolderName + "/config.yaml");
        }

        private void SetConfiguration(ServerConfigurationSnapshot snapshot)
        {
            Configuration = snapshot;
            // Subscribers run synchronously on the watcher's thread after Configuration has
            // already been updated.
            _configurationChanged?.Invoke(this, snapshot);
        }

        /// <summary>
        /// Writes through the watcher, which then picks up the change and raises
        /// ConfigurationChanged by its usual path.
        /// </summary>
        public async Task Save(ServerConfigurationYaml value)
        {
            var yamlText = YamlSerialization.SerializeYaml(value);
            var yamlBytes = Encoding.UTF8.GetBytes(yamlText);

            await _watcher.WriteFileAsync(yamlBytes).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies the default configuration to the configuration file, unless the file already exists
        /// and <paramref name="overwrite"/> is <c>false</c>. The returned task completes when the change is picked up.
        /// </summary>
        public Task Reset(bool overwrite)
        {
            if (!overwrite && File.Exists(AppPaths.ConfigPath))
                return Task.CompletedTask;

            // Starts waiting before the copy so the change the copy causes cannot be missed; the
            // wait is bounded at two seconds.
            var changed = _watcher.WaitForChangeAsync(TimeSpan.FromSeconds(2));

            // With overwrite false, a file created after the existence check makes this throw.
            File.Copy(AppPaths.DefaultConfigPath, AppPaths.ConfigPath, overwrite);

            return changed;
        }

        private static ServerConfigurationYaml ParseServerConfiguration(byte[] configuration)
        {
            using var stream = new MemoryStream(configuration);
            // Bytes are decoded as UTF-8; a leading byte order mark is still detected by
            // StreamReader.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var configurationText = reader.ReadToEnd();
            var configYaml = ParseServerConfiguration(configurationText);
            return configYaml;
        }

        /// <summary>
        /// Validation here is optional and off by default; the live reload path validates
        /// separately with its own validator.
        /// </summary>
        public static ServerConfigurationYaml ParseServerConfiguration(string configuration, bool validate = false)
        {
            return YamlSerialization.LoadConfig<ServerConfigurationYaml>(configuration,
                () => new ServerConfigurationNodeOverride(),
                validate ? new ServerConfigurationYamlValidator() : null,
                "config.yaml");
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
