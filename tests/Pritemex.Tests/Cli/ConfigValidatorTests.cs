using System.Linq;
using FluentValidation;
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Config.YamlConfig.Validators;
using Rebex.SftpServer.Util.Serialization;
using Xunit;

namespace Pritemex.Tests.Cli
{
	/// <summary>
	/// The rules that config.yaml must pass before the server starts (the validators that
	/// ServerConfigurationYamlValidator applies to each section).
	/// </summary>
	public class ConfigValidatorTests
	{
		[Fact]
		public void LockoutPolicy_ResetPeriodMustNotBeShorterThanLockoutDuration()
		{
			var validator = new AccountLockoutPolicyYamlValidator();

			// A reset period of 300 seconds is shorter than a 600-second lockout, so it is
			// refused.
			var shorter = validator.Validate(new AccountLockoutPolicyYaml { LockoutDurationSeconds = 600, ResetCounterPeriodSeconds = 300 });
			Assert.Contains(shorter.Errors, e => e.ErrorMessage == "Reset counter period must be same or greater than lockout duration.");

			// Only the duration given: the default reset period (15 minutes) is shorter than 20 minutes.
			Assert.False(validator.Validate(new AccountLockoutPolicyYaml { LockoutDurationSeconds = 1200 }).IsValid);

			// Equal values are allowed, and so is a policy with nothing set.
			Assert.True(validator.Validate(new AccountLockoutPolicyYaml { LockoutDurationSeconds = 300, ResetCounterPeriodSeconds = 300 }).IsValid);
			Assert.True(validator.Validate(new AccountLockoutPolicyYaml()).IsValid);
		}

		[Fact]
		public void LockoutPolicy_RefusesNegativeThresholdAndZeroDurations()
		{
			var validator = new AccountLockoutPolicyYamlValidator();

			Assert.False(validator.Validate(new AccountLockoutPolicyYaml { Threshold = -1 }).IsValid);
			// A duration or period of zero is refused, although a threshold of zero is allowed.
			Assert.False(validator.Validate(new AccountLockoutPolicyYaml { LockoutDurationSeconds = 0 }).IsValid);
			Assert.False(validator.Validate(new AccountLockoutPolicyYaml { ResetCounterPeriodSeconds = 0 }).IsValid);
			// Zero turns the lockout off and is allowed.
			Assert.True(validator.Validate(new AccountLockoutPolicyYaml { Threshold = 0 }).IsValid);
		}

		[Fact]
		public void Binding_PortMustBeInRangeAndAddressNotEmpty()
		{
			var validator = new SftpBindingsYamlValidator();

			// Ports run from 1 to 65535, so 0 and 65536 fall outside the range.
			Assert.False(validator.Validate(new SftpBindingSectionYaml { Port = 0 }).IsValid);
			Assert.False(validator.Validate(new SftpBindingSectionYaml { Port = 65536 }).IsValid);
			// An empty address is refused, while a section with nothing set passes.
			Assert.False(validator.Validate(new SftpBindingSectionYaml { Address = "" }).IsValid);
			Assert.True(validator.Validate(new SftpBindingSectionYaml { Address = "127.0.0.1", Port = 65535 }).IsValid);
			Assert.True(validator.Validate(new SftpBindingSectionYaml()).IsValid);
		}

		[Fact]
		public void Users_AllowOnlySha2PasswordHashesAndSaltOf8To256Bytes()
		{
			var validator = new UsersSectionYamlValidator();

			var sha1 = validator.Validate(new UsersSectionYaml { PasswordHashAlgorithm = HashingAlgorithmId.SHA1 });
			Assert.Contains(sha1.Errors, e => e.ErrorMessage == "Password hash algorithm must be SHA256, SHA384 or SHA512");
			Assert.True(validator.Validate(new UsersSectionYaml { PasswordHashAlgorithm = HashingAlgorithmId.SHA384 }).IsValid);

			// The salt size runs from 8 to 256 bytes inclusive, so 7 and 257 are refused.
			Assert.False(validator.Validate(new UsersSectionYaml { PasswordSaltSize = 7 }).IsValid);
			Assert.False(validator.Validate(new UsersSectionYaml { PasswordSaltSize = 257 }).IsValid);
			Assert.True(validator.Validate(new UsersSectionYaml { PasswordSaltSize = 8 }).IsValid);
		}

		[Fact]
		public void Logging_RefusesNegativeFileCountInEitherLog()
		{
			var validator = new LoggingSectionYamlValidator();

			// The server log and the access log are checked separately, and either one alone
			// fails.
			var server = validator.Validate(new LoggingSectionYaml { Server = new LoggingSectionYaml.LogSection { MaxFileCount = -1 } });
			var access = validator.Validate(new LoggingSectionYaml { Access = new LoggingSectionYaml.LogSection { MaxFileCount = -1 } });
			Assert.False(server.IsValid);
			Assert.False(access.IsValid);
			// A file count of zero is allowed.
			Assert.True(validator.Validate(new LoggingSectionYaml { Server = new LoggingSectionYaml.LogSection { MaxFileCount = 0 } }).IsValid);
		}

		[Fact]
		public void DeprecatedTopLevelUserKeys_AreMovedIntoTheUsersSection()
		{
			// The 1.0.4 layout: the keys stood at the top level of config.yaml.
			const string yaml = "usernamePattern: '^[a-z]+$'\npasswordPolicy:\n  hashAlgorithm: SHA256\n  saltSize: 16\n";

			var config = YamlSerialization.LoadConfig<ServerConfigurationYaml>(yaml, () => new ServerConfigurationNodeOverride(), null, "config.yaml");

			Assert.Equal("^[a-z]+$", config.Users.UsernamePattern);
			Assert.Equal(HashingAlgorithmId.SHA256, config.Users.PasswordHashAlgorithm);
			Assert.Equal(16, config.Users.PasswordSaltSize);
		}
	}
}
