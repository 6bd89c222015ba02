/*
 * Holds one loaded configuration state together with a version number. The state is one of four: a
 * successful load (the YAML plus the runtime config), a parse failure, a validation failure, or
 * the shared Missing instance. The constructor is private, so instances come only from these
 * factories, and each factory rejects null inputs. ConfigOrFail is how callers get a usable
 * configuration; when no runtime config exists, it throws the stored exception instead.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
	/// <summary>
	/// Safely caches the active runtime configuration for the server, plus any YAML configuration exceptions.
	/// </summary>
	public class ServerConfigurationSnapshot
	{
		ServerConfigurationSnapshot() { }
		
		public static readonly ServerConfigurationSnapshot Missing = new ServerConfigurationSnapshot();

		public static ServerConfigurationSnapshot YamlError(int version, Exception yamlConfigLoadException)
		{
			var serverConfig = new ServerConfigurationSnapshot()
			{
				Version = version,
				YamlConfigLoadException = yamlConfigLoadException ?? throw new ArgumentNullException(nameof(yamlConfigLoadException)),
			};

			return serverConfig;
		}

		/// <summary>
		/// The parsed YAML is kept alongside the validation error, so IsMissing is false for this
		/// shape.
		/// </summary>
		public static ServerConfigurationSnapshot ValidationError(int version, ServerConfigurationYaml yaml, Exception yamlValidationError)
		{
			var serverConfig = new ServerConfigurationSnapshot()
			{
				Version = version,
				YamlConfig = yaml ?? throw new ArgumentNullException(nameof(yaml)),
				YamlConfigValidationException = yamlValidationError ?? throw new ArgumentNullException(nameof(yamlValidationError)),
			};
			return serverConfig;
		}

		public static ServerConfigurationSnapshot Ok(int version, ServerConfigurationYaml yaml, ServerConfiguration config)
		{
			var serverConfig = new ServerConfigurationSnapshot()
			{
				Version = version,
				YamlConfig = yaml ?? throw new ArgumentNullException(nameof(yaml)),
				Config = config ?? throw new ArgumentNullException(nameof(config)),
			};
			return serverConfig;
		}

		/// <summary>
		/// A validation failure still carries YamlConfig and a load failure carries its exception,
		/// so only the Missing instance has both values null.
		/// </summary>
		public bool IsMissing => YamlConfig == null && YamlConfigLoadException == null;

		public int Version { get; private set; }

		public ServerConfigurationYaml YamlConfig { get; private set; }

		public Exception YamlConfigLoadException { get; private set; }

		public Exception YamlConfigValidationException { get; private set; }

		public ServerConfiguration Config { get; private set; }

		public ServerConfiguration ConfigOrFail()
		{
			// Convenience method that causes certain errors to be rethrown when pulling configuration

			var config = Config;
			if (config == null)
			{
				Exception ex;

				// Load errors are checked before validation errors, though each factory sets at
				// most one of them; the stored exception object itself is thrown.
				if ((ex = YamlConfigLoadException) != null) throw ex;
				if ((ex = YamlConfigValidationException) != null) throw ex;
				if (IsMissing) ex = new InvalidOperationException("Configuration file is missing");
				else ex = new InvalidOperationException("This shouldn't happen");

				throw ex;
			}
			return config;
		}
	}
}
