/*
 * Holds the default hashing algorithm as a cast numeric identifier.
 */
using Rebex.Security.Cryptography;

static class HashDefaults
{
    public const HashingAlgorithmId DefaultHashAlgorithm = (HashingAlgorithmId)9;
}
