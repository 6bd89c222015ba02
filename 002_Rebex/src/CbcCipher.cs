using System.Security.Cryptography;

/// <summary>
/// The parameterless form fixes AES with CBC chaining. The other form takes a descriptor the caller
/// has already chosen.
/// </summary>
internal class CbcCipher : BCryptSymmetricAlgorithm {
    internal CbcCipher()
        : base(BCryptAlgorithmName.Aes, CipherMode.CBC) {
    }
    internal CbcCipher(BCryptAlgorithmDescriptor descriptor)
        : base(descriptor) {
    }
}
