/// <summary>
/// Builds one display string for a person from their first and last name, company and email,
/// skipping whichever parts are null.
/// </summary>
internal static class NameFormatting
{
	/// <summary>
	/// The company leads when present and the other parts go in parentheses, e.g. name "Ann Lee"
	/// with company "Acme" and no email gives "Acme (Ann Lee)". If all three are null, the result
	/// is null.
	/// </summary>
	public static string GetDisplayName(this IPersonIdentity person) =>
		(CombineNames(person.FirstName, person.LastName), person.CompanyName, person.Email) switch
		{
			({ } name, { } company, { } email) => company + " (" + name + ", " + email + ")",
			({ } name, { } company, null) => company + " (" + name + ")",
			({ } name, null, { } email) => name + " (" + email + ")",
			({ } name, null, null) => name,
			(null, { } company, { } email) => company + " (" + email + ")",
			(null, { } company, null) => company,
			(null, null, var email) => email
		};

	/// <summary>
	/// Only null drops a name; an empty string is still joined with the space. Two nulls return
	/// null.
	/// </summary>
	internal static string CombineNames(string firstName, string lastName) =>
		(firstName, lastName) switch
		{
			(_, null) => firstName,
			(null, _) => lastName,
			_ => firstName + " " + lastName
		};
}
