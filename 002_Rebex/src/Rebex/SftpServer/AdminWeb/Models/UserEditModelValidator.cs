/*
 * Validates user edits: a username, an optional configured name pattern, unique non-null path
 * mappings and non-null public keys.
 */
using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;
using System;
using System.Linq;

namespace Rebex.SftpServer.AdminWeb.Models {
	public class UserEditModelValidator : AbstractValidator<UserEditModel> {
		public UserEditModelValidator(ServerConfiguration serverConfiguration) {
			RuleFor(u => u.Username).NotEmpty();

			RuleSet("name", () => {
				// Added only if a pattern is configured when the validator is built, and placed in
				// the "name" rule set, which runs only when requested.
				if (serverConfiguration.Users.UsernameRegex != null)
					RuleFor(u => u.Username).Matches(serverConfiguration.Users.UsernameRegex);
			});

			RuleForEach(u => u.Paths).NotNull().
					Must((u, pm) => !u.Paths.Any(pmx => pmx != pm && string.Equals(pmx.VirtualPath, pm.VirtualPath, StringComparison.InvariantCultureIgnoreCase))).
						WithMessage("Virtual path has already been defined").SetValidator(new PathMappingValidator());

			RuleForEach(u => u.PublicKeys).NotNull();
		}
	}
}
