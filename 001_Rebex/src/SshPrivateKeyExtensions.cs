/*
 * Formats a key as its fingerprint followed by its size and algorithm in parentheses.
 */
using Rebex.Net;

internal static class SshPrivateKeyExtensions
{
    public static string ToDisplayString(this SshPrivateKey key)
    {
        return $"{key.Fingerprint} ({key.KeySize}-bit {key.KeyAlgorithmId})";
    }
}
