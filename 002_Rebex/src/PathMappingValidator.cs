/*
 * Checks a path mapping. The virtual path must be non-empty and rooted with a slash, and its
 * segments may use word characters, tilde, dot or hyphen. The physical path must also be
 * non-empty.
 */
using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;
using System;
using System.Linq;

class PathMappingValidator : AbstractValidator<PathMapping>
{
	private const string msPathNotValid = "Please specify valid path, e.g. /dir1/dir2";

	public PathMappingValidator()
	{
		RuleFor(pm => pm.VirtualPath).NotEmpty()
			.Matches(@"(^\/$)|^(\/[\w\~\.-]+)+[\/]?$")
				.WithMessage(msPathNotValid);

		RuleFor(pm => pm.VirtualPath)
			.Custom((ee, ef) =>
			{
				if (ee == null)
				{
					return;
				}

				var s = ee.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				// Rejects segments made only of dots, such as '.' or '..', which the regex
				// accepts.
				if (s.Any(e => e != "" && e.Trim('.') == ""))
				{
					ef.AddFailure(msPathNotValid);
				}
			});

		RuleFor(pm => pm.PhysicalPath).NotEmpty();
	}
}
