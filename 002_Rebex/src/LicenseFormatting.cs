/// <summary>
/// Builds a license's display name from its company name, full name and email, picking one of eight
/// layouts by which of the three are null. The full name comes from JoinNames: "First Last" when
/// both parts are set, otherwise whichever part is set, or null. Only null counts as missing. For
/// example, company "A", no names and email "e" gives "A (e)", and all three null gives null.
/// </summary>
internal static class LicenseFormatting
{
    public static string FormatDisplayName(this ILicense license)
    {
        var fullName = JoinNames(license.FirstName, license.LastName);
        var companyName = license.CompanyName;
        var email = license.Email;

        var t = (CompanyName: companyName, FullName: fullName, Email: email);

        switch (t)
        {
            case (null, null, null):
                return null;
            case (null, null, _):
                return t.Email;
            case (null, _, null):
                return t.FullName;
            case (null, _, _):
                return $"{t.FullName} ({t.Email})";
            case (_, null, null):
                return t.CompanyName;
            case (_, null, _):
                return $"{t.CompanyName} ({t.Email})";
            case (_, _, null):
                return $"{t.CompanyName} ({t.FullName})";
            default:
                return $"{t.CompanyName} ({t.FullName}, {t.Email})";
        }
    }

    internal static string JoinNames(string firstName, string lastName)
    {
        var t = (FirstName: firstName, LastName: lastName);

        string n = null;
        if (t.FirstName != null) n = t.FirstName;
        switch (n != null)
        {
            case true when t.LastName != null:
                return $"{t.FirstName} {t.LastName}";
            case true:
                return t.FirstName;
        }

        return t.LastName;
    }
}
