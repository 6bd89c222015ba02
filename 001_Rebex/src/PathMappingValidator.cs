/*
 * Checks a path mapping's virtual path format and requires a physical path.
 */
using System.Linq;
using FluentValidation;
using Rebex.SftpServer.Config.RuntimeConfig;

class PathMappingValidator : AbstractValidator<PathMapping>
{
    private const string PATH_FORMAT_ERROR = "Please specify valid path, e.g. /dir1/dir2";

    public PathMappingValidator()
    {
        // Accepts "/" alone or slash-led segments of word characters, tilde, dot or hyphen with an
        // optional trailing slash, e.g. "/dir1/dir2/".
        RuleFor(pm => pm.VirtualPath)
            .NotEmpty()
            .Matches(@"(^\/$)|^(\/[\w\~\.-]+)+[\/]?$")
                .WithMessage(PATH_FORMAT_ERROR);

        // Segments consisting of dots only (e.g. "/..") are not allowed.
        RuleFor(pm => pm.VirtualPath)
            .Custom((ph, pi) =>
            {
                var ppis = ph?.Split('/', System.StringSplitOptions.RemoveEmptyEntries);

                // The regex lets dots through, so "/a/.." is caught here; null or empty is left to
                // NotEmpty.
                if (!string.IsNullOrEmpty(ph) && ppis.Any(pji => pji.Trim('.') == string.Empty))
                {
                    pi.AddFailure(PATH_FORMAT_ERROR);
                }
            });


        RuleFor(pm => pm.PhysicalPath).NotEmpty();
    }
}
