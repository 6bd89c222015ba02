/*
 * Renders an SSH private key as its fingerprint, bit size and algorithm.
 */
using Rebex.Net;

static class KeyFormatting
{
    public static string ToDisplayText( this SshPrivateKey key ) => $"{key.Fingerprint} ({key.KeySize}-bit {key.KeyAlgorithmId})";
}
