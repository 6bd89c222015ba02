using System.Linq;
using FluentValidation;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.AdminWeb.Models.Configuration;
using Rebex.SftpServer.AdminWeb.Models.Configuration.Validators;
using Rebex.SftpServer.Config.RuntimeConfig;
using Xunit;

namespace Pritemex.Tests.Web
{
	public class AdminWebValidatorTests
	{
		[Fact]
		public void WebConfiguration_RefusesPortZeroAndNoBindings()
		{
			var validator = new WebConfigurationValidator();
			// A configuration left at its defaults passes. Only an explicit empty array counts as
			// no bindings.
			Assert.True(validator.Validate(new WebConfiguration()).IsValid);

			var portZero = validator.Validate(new WebConfiguration { Bindings = new[] { new Binding { Hostname = "127.0.0.1", Port = 0 } } });
			Assert.Contains(portZero.Errors, e => e.ErrorMessage.StartsWith("Port 0"));

			var none = validator.Validate(new WebConfiguration { Bindings = new Binding[0] });
			Assert.Contains(none.Errors, e => e.ErrorMessage == "Server has no HTTP/HTTPS bindings");
		}

		[Fact]
		public void UserEdit_ChecksNamePatternOnlyInNameRuleSet()
		{
			var config = new ServerConfiguration();
			config.Users.UsernameRegex = new System.Text.RegularExpressions.Regex("^[a-z]+$");
			var validator = new UserEditModelValidator(config);
			var model = new UserEditModel { Username = "Bad Name" };

			// The name pattern is checked only when the "name" rule set is included. An empty name
			// fails under the default rule set alone.
			Assert.True(validator.Validate(model).IsValid);
			Assert.False(validator.Validate(model, o => o.IncludeRuleSets("default", "name")).IsValid);
			Assert.False(validator.Validate(new UserEditModel { Username = "" }).IsValid);
		}

		[Fact]
		public void UserEdit_RefusesSameVirtualPathTwiceAndBadPaths()
		{
			var validator = new UserEditModelValidator(new ServerConfiguration());
			var twice = new UserEditModel
			{
				Username = "alice",
				Paths = new[] { new PathMapping("/data", "/tmp/a"), new PathMapping("/DATA", "/tmp/b") },
			};
			Assert.Contains(validator.Validate(twice).Errors, e => e.ErrorMessage == "Virtual path has already been defined");

			// A ".." segment is refused.
			var dots = new UserEditModel { Username = "alice", Paths = new[] { new PathMapping("/..", "/tmp/a") } };
			Assert.False(validator.Validate(dots).IsValid);
		}

		[Fact]
		public void AccountLockout_ResetPeriodMustCoverLockoutDuration()
		{
			var validator = new AccountLockoutPolicyModelValidator();
			// Equal periods pass. A reset period shorter than the lockout does not.
			Assert.True(validator.Validate(new AccountLockoutPolicyModel { LockoutDurationSeconds = 60, ResetCounterPeriodSeconds = 60 }).IsValid);
			Assert.Contains(validator.Validate(new AccountLockoutPolicyModel { LockoutDurationSeconds = 120, ResetCounterPeriodSeconds = 60 }).Errors,
				e => e.ErrorMessage == "Reset counter period must be same or greater than lockout duration.");
			Assert.False(validator.Validate(new AccountLockoutPolicyModel { Threshold = -1 }).IsValid);
		}

		[Fact]
		public void UsersSection_RefusesBadRegexAndSaltSize()
		{
			var validator = new UsersSectionModelValidator();
			// "([" does not compile as a regular expression.
			Assert.Contains(validator.Validate(new UsersSectionModel { UsernameRegex = "([" }).Errors, e => e.ErrorMessage == "Invalid regular expression");
			// A salt of 4 bytes is refused and 16 is accepted.
			Assert.False(validator.Validate(new UsersSectionModel { PasswordSaltSize = 4 }).IsValid);
			Assert.True(validator.Validate(new UsersSectionModel { UsernameRegex = "^[a-z]+$", PasswordSaltSize = 16 }).IsValid);
		}

		[Fact]
		public void IPFilter_RefusesUnparsableRange()
		{
			var validator = new IPFilterModelValidator();
			// Both CIDR and dash-separated ranges are accepted.
			Assert.True(validator.Validate(new IPFilterModel { Allow = new[] { "10.0.0.0/8", "192.168.1.1-192.168.1.9" }, Deny = new string[0] }).IsValid);
			// The error names the entry it could not parse.
			Assert.Contains(validator.Validate(new IPFilterModel { Allow = new string[0], Deny = new[] { "bogus" } }).Errors, e => e.ErrorMessage.Contains("bogus"));
		}

		[Fact]
		public void ServerConfiguration_RefusesOverlappingBindings()
		{
			var validator = new ServerConfigurationModelValidator();
			var model = new ServerConfigurationModel
			{
				AccountLockout = new AccountLockoutPolicyModel(),
				Bindings = new[] { new SftpBindingSectionModel { Address = "127.0.0.1", Port = 2222 }, new SftpBindingSectionModel { Address = "127.0.0.1", Port = 2222 } },
			};
			var result = validator.ValidateAsync(model).GetAwaiter().GetResult();
			Assert.Contains(result.Errors, e => e.ErrorMessage.Contains("overlaps"));

			// 70000 is above the highest TCP port, 65535.
			var badPort = new ServerConfigurationModel { AccountLockout = new AccountLockoutPolicyModel(), Bindings = new[] { new SftpBindingSectionModel { Address = "127.0.0.1", Port = 70000 } } };
			Assert.False(validator.ValidateAsync(badPort).GetAwaiter().GetResult().IsValid);
		}

		// A host name is resolved to its IPv4 addresses too, so it overlaps the same address given
		// as a literal.
		[Fact]
		public void ServerConfiguration_RefusesHostNameOverlappingAnAddress()
		{
			var model = new ServerConfigurationModel
			{
				AccountLockout = new AccountLockoutPolicyModel(),
				Bindings = new[] { new SftpBindingSectionModel { Address = "127.0.0.1", Port = 2222 }, new SftpBindingSectionModel { Address = "localhost", Port = 2222 } },
			};
			var result = new ServerConfigurationModelValidator().ValidateAsync(model).GetAwaiter().GetResult();
			Assert.Contains(result.Errors, e => e.ErrorMessage.Contains("overlaps"));
		}
	}
}
