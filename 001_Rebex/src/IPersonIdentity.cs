/// <summary>
/// The person (and company) a licence is issued to.
/// </summary>
internal interface IPersonIdentity
{
	string FirstName { get; }

	string LastName { get; }

	string CompanyName { get; }

	string Email { get; }
}
