using System;

/// <summary>
/// Parameters of a multi-step authentication process, as defined by RFC 4252, section 5.2.
/// These parameters specify which authentication methods are to be tried after
/// the primary authentication process finishes successfully.
/// </summary>
internal class AuthenticationRequirement
{
	/// <summary>
	/// Left null by the constructor for additional methods, so a requirement holds either a
	/// provider or a list of methods, never both.
	/// </summary>
	private AuthResult provider;
	/// <summary>
	/// Defaults to false, which means single-step authentication.
	/// </summary>
	private bool hasAdditionalMethods;
	/// <summary>
	/// Null unless HasAdditionalMethods is true.
	/// </summary>
	private string[] additionalMethods;

	/// <summary>
	/// Gets the primary authentication method.
	/// </summary>
	public AuthResult Provider
	{
		get { return this.provider; }
		private set { this.provider = value; }
	}

	/// <summary>
	/// Gets whether the authentication process is multi-step (RFC 4252, section 5.2).
	/// </summary>
	public bool HasAdditionalMethods
	{
		get { return this.hasAdditionalMethods; }
		private set { this.hasAdditionalMethods = value; }
	}

	/// <summary>
	/// Gets a list of additional authentication methods.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This parameter is only relevant during multi-step authentication process,
	/// i.e. <see cref="HasAdditionalMethods" /> is true.
	/// </para>
	/// </remarks>
	public string[] AdditionalMethods
	{
		get { return this.additionalMethods; }
		private set { this.additionalMethods = value; }
	}

	/// <summary>
	/// Creates a new instance of the <b>AuthenticationRequirement</b> class,
	/// regular authentication is required (given since there are no additional
	/// authentication methods).
	/// </summary>
	/// <param name="provider">
	/// Primary authentication method.
	/// </param>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="provider" /> is null.
	/// </exception>
	public AuthenticationRequirement(
		AuthResult provider
		)
	{
		// A missing provider is refused here, so in this form Provider is never null.
		if (provider == null)
			throw new ArgumentNullException("provider");

		this.Provider = provider;
	}

	/// <summary>
	/// Creates a new instance of the <b>AuthenticationRequirement</b> class,
	/// multi-step authentication is required (given by the presence of additional
	/// authentication methods).
	/// </summary>
	/// <param name="additionalAuthenticationMethods">
	/// Names of additional authentication methods.
	/// </param>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="additionalAuthenticationMethods" /> is null.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="additionalAuthenticationMethods" /> contains no elements.
	/// </exception>
	public AuthenticationRequirement(
		string[] additionalAuthenticationMethods
		)
	{
		if (additionalAuthenticationMethods == null)
			throw new ArgumentNullException("additionalAuthenticationMethods");
		// An empty list is refused, so whenever HasAdditionalMethods is true at least one method
		// is listed.
		if (additionalAuthenticationMethods.Length == 0)
			throw new ArgumentException("No additional authentication method specified.");

		// The array is stored as given, not copied, so later changes by the caller show through.
		this.AdditionalMethods = additionalAuthenticationMethods;
		this.HasAdditionalMethods = true;
	}
}
