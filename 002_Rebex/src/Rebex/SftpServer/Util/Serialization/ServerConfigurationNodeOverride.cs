/*
 * Maps two legacy root-level configuration keys onto the users section while YAML is being read.
 * Override consumes the key's value from the parser and registers callbacks through Subscribe
 * instead of writing at once. LoadConfig later calls Broadcast with the finished configuration, so
 * these assignments land on the fully built object.
 */
using System;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.Security.Cryptography;
using YamlDotNet.Core;

namespace Rebex.SftpServer.Util.Serialization
{
	internal class ServerConfigurationNodeOverride : OverrideHandler<ServerConfigurationYaml>
	{
		public override bool Override(object obj, string name, IParser parser, Func<IParser, Type, object> nestedObjectDeserializer)
		{
			// Skip for nested object.
			if (!(obj is ServerConfigurationYaml))
				return false;

			switch (name)
			{
				// 1.0.5: "usernamePattern": informs user about the new "users" node
				case "usernamePattern":
					WarnDeprecatedKey(name, "users.usernamePattern", "1.0.5");

					var pattern = ReadNested<string>(parser, nestedObjectDeserializer);
					Subscribe(sc => (sc.Users ??= new UsersSectionYaml()).UsernamePattern = pattern);
					return true;

				// 1.0.5: "passwordPolicy": informs user about the new "users" node.
				case "passwordPolicy":
					WarnDeprecatedKey(name, "users.passwordHashAlgorithm, users.passwordSaltSize", "1.0.5");

					var pps = ReadNested<PasswordPolicySection>(parser, nestedObjectDeserializer);
					// Only values present in the YAML are forwarded, so an omitted field does not
					// overwrite users settings.
					if (pps.HashAlgorithm.HasValue)
						Subscribe(sc => (sc.Users ??= new UsersSectionYaml()).PasswordHashAlgorithm = pps.HashAlgorithm.Value);

					if (pps.SaltSize.HasValue)
						Subscribe(sc => (sc.Users ??= new UsersSectionYaml()).PasswordSaltSize = pps.SaltSize.Value);

					return true;
			}

			return false;
		}

		private class PasswordPolicySection
		{
			public HashingAlgorithmId? HashAlgorithm { get; set; }
			public int? SaltSize { get; set; }
		}
	}
}
