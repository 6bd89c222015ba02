/*
 * Holds one of two authentication setups: a provider, or a non-empty array of additional method
 * names. Whichever constructor is used leaves the other property null, and UseAdditionalMethods is
 * true only after the second constructor.
 */
using System;

/// <summary>
/// Options of the user authentication.
/// </summary>
class AuthenticationOptions
{
    public AuthToken Provider { get; private set; }

    public bool UseAdditionalMethods { get; private set; }

    public string[] AdditionalAuthenticationMethods { get; private set; }

    public AuthenticationOptions(AuthToken provider)
    {
        if (provider == null)
            throw new ArgumentNullException("provider");

        Provider = provider;
    }

    public AuthenticationOptions(string[] additionalAuthenticationMethods)
    {
        if (additionalAuthenticationMethods == null)
            throw new ArgumentNullException("additionalAuthenticationMethods");

        // An empty array is rejected, so when UseAdditionalMethods is true there is always at
        // least one method name.
        if (additionalAuthenticationMethods.Length == 0)
            throw new ArgumentException("No additional authentication method specified.");

        AdditionalAuthenticationMethods = additionalAuthenticationMethods;
        UseAdditionalMethods = true;
    }
}
