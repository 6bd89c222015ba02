/*
 * Rejects RSA parameters that lack an exponent or modulus by throwing CryptographicException;
 * other fields go unchecked.
 */
using System.Security.Cryptography;

internal class RsaParameterValidator
{
    public const string InvalidRsaParametersMessage = "Invalid rsa parameters.";

    public static void ValidateRsaParameters(ref RSAParameters parameters)
    {
        if (parameters.Exponent == null || parameters.Modulus == null)
            throw new CryptographicException(InvalidRsaParametersMessage);
    }
}
