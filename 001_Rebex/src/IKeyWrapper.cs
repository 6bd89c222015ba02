/*
 * Wraps byte arrays and reports the AlgorithmIdentifier describing the wrapping.
 */
using Rebex.Security.Cryptography.Pkcs;

internal interface IKeyWrapper
{
    AlgorithmIdentifier Identifier { get; }

    byte[] Wrap(byte[] data);
}
