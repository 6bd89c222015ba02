/*
 * An AES algorithm in CBC mode, or in any mode a given descriptor names.
 */
using System.Security.Cryptography;

internal class CbcChainingMode : BCryptSymmetricAlgorithm {
    internal CbcChainingMode()
        : base(CngAlgorithm.Aes, CipherMode.CBC) {
    }
    internal CbcChainingMode(BCryptSymmetricAlgorithmDescriptor descriptor)
        : base(descriptor) {
    }
}
